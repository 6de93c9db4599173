/*
 * Holds a DSA private value with its prime, subprime and generator for
 * DsaKeyFactory.CreatePrivateKey, which reads them through the four accessors. No argument is
 * checked, so null values are stored and fail later, when the key built from them is encoded or
 * compared.
 */
namespace Asn1Codec 
{
    internal sealed class DsaPrivateKeySpec : DsaParameterSet
    {
        private BigNumber privateValue = null;
        
        private BigNumber prime = null;
        
        private BigNumber subprime = null;
        
        private BigNumber generator = null;
        
        public DsaPrivateKeySpec(BigNumber privateValue, BigNumber prime, BigNumber subprime, BigNumber generator)
        {
            this.privateValue = privateValue;
            this.prime = prime;
            this.subprime = subprime;
            this.generator = generator;
        }
        
        public BigNumber PrivateValue()
        {
            return privateValue;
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
