/*
 * Chooses a key factory by algorithm name and declares the two creation methods every factory
 * implements. The name given to the chosen factory is stored in Algorithm by the base constructor.
 */
namespace Asn1Codec 
{
    using System;

    internal abstract class AlgorithmKeyFactory
    {
        protected string Algorithm = null;
        
        protected AlgorithmKeyFactory(string algorithm)
        {
            this.Algorithm = algorithm;
        }
        
        /// <summary>
        /// Passes a null name, so the returned factory's Algorithm stays null.
        /// </summary>
        public static AlgorithmKeyFactory ForAlgorithm(string algorithm)
        {
            return ForAlgorithmAndParam(algorithm, null);
        }
        
        /// <summary>
        /// Names match exactly and case-sensitively: "RSA" gives RsaKeyFactory, "DSA" gives
        /// DsaKeyFactory, and "rsa" or any other name throws. A null algorithm throws
        /// NullReferenceException from the Equals call.
        /// </summary>
        public static AlgorithmKeyFactory ForAlgorithmAndParam(string algorithm, string name)
        {
            bool mismatch = !algorithm.Equals("RSA");
            if (!mismatch)
            {
                return new RsaKeyFactory(name);
            }
            else
            {
                mismatch = !algorithm.Equals("DSA");
                if (!mismatch)
                {
                    return new DsaKeyFactory(name);
                }
                else
                {
                    throw new Exception("Unknown private key algorithm: " + algorithm);
                }
            }
        }
        
        public abstract IPublicKey CreatePublicKey(DsaParameterSet keySpec);
        
        public abstract IPrivateKey CreatePrivateKey(DsaParameterSet keySpec);
    }
}
