/*
 * Holds an RSA modulus and private exponent without checks; it is not sealed, so
 * RsaPrivateCrtKeySpec can extend it with the CRT values.
 */
namespace Asn1Codec 
{
    internal class RsaPrivateKeySpec : DsaParameterSet
    {
        private BigNumber modulus = null;
        
        private BigNumber privateExponent = null;
        
        public RsaPrivateKeySpec(BigNumber modulus, BigNumber privateExponent)
        {
            this.modulus = modulus;
            this.privateExponent = privateExponent;
        }
        
        public BigNumber Modulus()
        {
            return modulus;
        }
        
        public BigNumber PrivateExponent()
        {
            return privateExponent;
        }
    }
}
