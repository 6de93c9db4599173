/*
 * Turns RSA key specs into key objects: a public key holding modulus and public exponent, a
 * private key holding modulus and private exponent, or a CRT private key holding all eight values.
 * CreatePrivateKey picks the CRT form whenever the spec is an RsaPrivateCrtKeySpec. The public and
 * CRT keys encode themselves as ASN.1 through BerStream under the rsaEncryption OID with a NULL
 * parameter. Each key compares equal to any object implementing the same interface with matching
 * values.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class RsaKeyFactory : AlgorithmKeyFactory
    {
        internal RsaKeyFactory() : base(null)
        {
        }
        
        internal RsaKeyFactory(string algorithm) : base(algorithm)
        {
        }
        
        /// <summary>
        /// Only an RsaPublicKeySpec passes; a null spec or a DSA spec throws.
        /// </summary>
        public override IPublicKey CreatePublicKey(DsaParameterSet keySpec)
        {
            if (!(keySpec is RsaPublicKeySpec))
            {
                throw new Exception("KeySpec must be an RSA public key spec.");
            }
            
            return new RsaKeyFactory.RsaPublicKey((RsaPublicKeySpec) keySpec);
        }
        
        /// <summary>
        /// The CRT test comes after the base-type test because RsaPrivateCrtKeySpec derives from
        /// RsaPrivateKeySpec: a CRT spec passes both tests, and without the second one it would
        /// become a plain RsaPrivateKey and lose its extra values.
        /// </summary>
        public override IPrivateKey CreatePrivateKey(DsaParameterSet keySpec)
        {
            bool check = keySpec is RsaPrivateKeySpec;
            if (!check)
            {
                throw new Exception("KeySpec must be an RSA public key spec.");
            }
            
            check = !(keySpec is RsaPrivateCrtKeySpec);
            if (!check)
            {
                return new RsaKeyFactory.RsaPrivateCrtKey((RsaPrivateCrtKeySpec) keySpec);
            }
            else
            {
                return new RsaKeyFactory.RsaPrivateKey((RsaPrivateKeySpec) keySpec);
            }
        }
        
        /// <summary>
        /// GetResult returns the modulus and PublicExponent the public exponent; Equals reads both
        /// through IStateSource.
        /// </summary>
        private sealed class RsaPublicKey : IStateSource, IPublicKey, IBytesSource, IResultSource
        {
            private BigNumber modulus = null;
            
            private BigNumber publicExponent = null;
            internal RsaPublicKey(RsaPublicKeySpec spec)
            {
                modulus = spec.Modulus();
                publicExponent = spec.Exponent();
            }
            public BigNumber GetResult()
            {
                return modulus;
            }
            
            public BigNumber PublicExponent()
            {
                return publicExponent;
            }
            
            public byte[] GetBytes()
            {
                BerStream stream = new BerStream();
                // rsaEncryption OID followed by an ASN.1 NULL as its parameters field.
                stream.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                stream.WriteNull();
                byte[] algorithmId = stream.GetEncoded();
                stream = new BerStream();
                // Modulus then exponent as INTEGERs (tag 2), the RSAPublicKey field order; this
                // sequence becomes the BIT STRING content.
                stream.WriteBytesWithTag(modulus.F(), 2);
                stream.WriteBytesWithTag(publicExponent.F(), 2);
                stream.UseSequenceTag();
                byte[] keyData = stream.GetEncoded();
                // Prepends one byte, set to 0 below, as the BIT STRING unused-bits count, e.g. 270
                // bytes of key data give a 271-byte bit string.
                byte[] bitString = new byte[keyData.Length + 1];
                System.Array.Copy(keyData, 0, bitString, 1, keyData.Length);
                bitString[0] = 0;
                stream = new BerStream();
                // Algorithm identifier (tag 48) followed by the BIT STRING (tag 3) gives the
                // SubjectPublicKeyInfo field order.
                stream.WriteBytesWithTag(algorithmId, 48);
                stream.WriteBytesWithTag(bitString, 3);
                stream.UseSequenceTag();
                return stream.GetEncoded();
            }
            
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            
            /// <summary>
            /// Matches any IStateSource with equal modulus and public exponent, including other
            /// implementations.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IStateSource))
                {
                    return false;
                }
                else
                {
                    IStateSource other = (IStateSource) obj;
                    return other.GetResult().Equals(modulus) && other.PublicExponent().Equals(publicExponent);
                }
            }
        }
        
        /// <summary>
        /// Keeps only the modulus and private exponent; GetResult returns the modulus and GetFolder
        /// the exponent.
        /// </summary>
        private sealed class RsaPrivateKey : IFolderSource, IPrivateKey, IBytesSource, IResultSource
        {
            private BigNumber modulus = null;
            
            private BigNumber privateExponent = null;
            internal RsaPrivateKey(RsaPrivateKeySpec spec)
            {
                modulus = spec.Modulus();
                privateExponent = spec.PrivateExponent();
            }
            public BigNumber GetResult()
            {
                return modulus;
            }
            
            public BigNumber GetFolder()
            {
                return privateExponent;
            }
            
            public byte[] GetBytes()
            {
                return null;
            }
            
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            
            /// <summary>
            /// Matches any IFolderSource with equal modulus and private exponent; since the CRT key
            /// also implements IFolderSource, a CRT key holding the same two values is equal when
            /// compared from this side.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IFolderSource))
                {
                    return false;
                }
                else
                {
                    IFolderSource other = (IFolderSource) obj;
                    return other.GetResult().Equals(modulus) && other.GetFolder().Equals(privateExponent);
                }
            }
        }
        
        /// <summary>
        /// Holds all eight CRT values; the IMessageSource getters return publicExponent, primeP,
        /// primeQ, primeExponentP, primeExponentQ and crtCoefficient, and Equals depends on that
        /// mapping.
        /// </summary>
        private sealed class RsaPrivateCrtKey : IMessageSource, IFolderSource, IPrivateKey, IBytesSource, IResultSource
        {
            private BigNumber modulus = null;
            
            private BigNumber privateExponent = null;
            
            private BigNumber publicExponent = null;
            
            private BigNumber primeP = null;
            
            private BigNumber primeQ = null;
            
            private BigNumber primeExponentP = null;
            
            private BigNumber primeExponentQ = null;
            
            private BigNumber crtCoefficient = null;
            
            internal RsaPrivateCrtKey(RsaPrivateCrtKeySpec spec)
            {
                modulus = spec.Modulus();
                privateExponent = spec.PrivateExponent();
                publicExponent = spec.PublicExponent();
                this.primeP = spec.PrimeP();
                primeQ = spec.PrimeQ();
                primeExponentP = spec.PrimeExponentP();
                this.primeExponentQ = spec.PrimeExponentQ();
                crtCoefficient = spec.CrtCoefficient();
            }
            
            public BigNumber GetSubjectHandle()
            {
                return publicExponent;
            }
            
            public BigNumber GetBodyHandle()
            {
                return this.primeP;
            }
            
            public BigNumber GetToHandle()
            {
                return primeQ;
            }
            
            public BigNumber GetCcHandle()
            {
                return primeExponentP;
            }
            
            public BigNumber GetBccHandle()
            {
                return this.primeExponentQ;
            }
            
            public BigNumber GetAttachmentsHandle()
            {
                return crtCoefficient;
            }
            
            public BigNumber GetFolder()
            {
                return privateExponent;
            }
            
            public BigNumber GetResult()
            {
                return modulus;
            }
            
            /// <summary>
            /// Two nested encodings: the inner sequence lists version 0 then the eight values, and
            /// the outer one wraps it as version 0, algorithm identifier and OCTET STRING.
            /// </summary>
            public byte[] GetBytes()
            {
                BerStream stream = new BerStream();
                stream.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                stream.WriteNull();
                byte[] algorithmId = stream.GetEncoded();
                stream = new BerStream();
                // Order is the RSAPrivateKey field order n, e, d, p, q, dP, dQ, qInv; reordering
                // these writes changes the meaning of every later field for a reader.
                stream.WriteInteger(0);
                stream.WriteBytesWithTag(modulus.F(), 2);
                stream.WriteBytesWithTag(publicExponent.F(), 2);
                stream.WriteBytesWithTag(privateExponent.F(), 2);
                stream.WriteBytesWithTag(this.primeP.F(), 2);
                stream.WriteBytesWithTag(primeQ.F(), 2);
                stream.WriteBytesWithTag(primeExponentP.F(), 2);
                stream.WriteBytesWithTag(this.primeExponentQ.F(), 2);
                stream.WriteBytesWithTag(crtCoefficient.F(), 2);
                stream.UseSequenceTag();
                byte[] keyData = stream.GetEncoded();
                stream = new BerStream();
                // Outer version 0, algorithm identifier, then the key bytes in an OCTET STRING
                // (tag 4), the PKCS#8 PrivateKeyInfo field order.
                stream.WriteInteger(0);
                stream.WriteBytesWithTag(algorithmId, 48);
                stream.WriteBytesWithTag(keyData, 4);
                stream.UseSequenceTag();
                return stream.GetEncoded();
            }
            
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            
            /// <summary>
            /// Compares all eight values through IMessageSource, so only another IMessageSource can
            /// be equal; a plain RsaPrivateKey with the same modulus and exponent is not.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IMessageSource))
                {
                    return false;
                }
                else
                {
                    IMessageSource other = (IMessageSource) obj;
                    return other.GetResult().Equals(modulus) && other.GetSubjectHandle().Equals(publicExponent) && other.GetFolder().Equals(privateExponent) && other.GetBodyHandle().Equals(this.primeP) && other.GetToHandle().Equals(primeQ) && other.GetCcHandle().Equals(primeExponentP) && other.GetBccHandle().Equals(this.primeExponentQ) && other.GetAttachmentsHandle().Equals(crtCoefficient);
                }
            }
        }
    }
}
