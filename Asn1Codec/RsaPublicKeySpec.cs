/*
 * Holds an RSA modulus and public exponent without checks for RsaKeyFactory.CreatePublicKey, which
 * reads them through Modulus and Exponent.
 */
namespace Asn1Codec 
{
    internal sealed class RsaPublicKeySpec : DsaParameterSet
    {
        private BigNumber modulus = null;
        
        private BigNumber exponent = null;
        
        public RsaPublicKeySpec(BigNumber modulus, BigNumber exponent)
        {
            this.modulus = modulus;
            this.exponent = exponent;
        }
        
        public BigNumber Modulus()
        {
            return modulus;
        }
        
        public BigNumber Exponent()
        {
            return exponent;
        }
    }
}
