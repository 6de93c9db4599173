/*
 * Holds a DSA public value with its prime, subprime and generator for
 * DsaKeyFactory.CreatePublicKey, which reads them through the four accessors. No argument is
 * checked, so null values are stored and fail later, when the key built from them is encoded or
 * compared.
 */
namespace Asn1Codec 
{
    internal sealed class DsaPublicKeySpec : DsaParameterSet
    {
        private BigNumber publicValue = null;
        
        private BigNumber prime = null;
        
        private BigNumber subprime = null;
        
        private BigNumber generator = null;
        
        public DsaPublicKeySpec(BigNumber publicValue, BigNumber prime, BigNumber subprime, BigNumber generator)
        {
            this.publicValue = publicValue;
            this.prime = prime;
            this.subprime = subprime;
            this.generator = generator;
        }
        
        public BigNumber PublicValue()
        {
            return publicValue;
        }
        
        public BigNumber Prime()
        {
            return prime;
        }
        
        public BigNumber Subprime()
        {
            return subprime;
        }
        
        public BigNumber Generator()
        {
            return generator;
        }
    }
}
