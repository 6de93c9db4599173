/*
 * Turns DSA key specs into key objects that keep the public or private value together with the
 * domain prime, subprime and generator, and that encode themselves as ASN.1 bytes through
 * BerStream. Both creation methods check the spec's type and throw otherwise. Each GetBytes
 * encodes the three domain values as INTEGERs, nests them with the DSA algorithm OID into an
 * algorithm identifier, then pairs that with the key value: a BIT STRING for the public key, a
 * version 0 and an OCTET STRING for the private key. Equality compares the domain values and the
 * key value through interfaces, not the concrete class.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class DsaKeyFactory : AlgorithmKeyFactory
    {
        internal DsaKeyFactory() : base(null)
        {
        }
        
        internal DsaKeyFactory(string algorithm) : base(algorithm)
        {
        }
        
        /// <summary>
        /// Only a DsaPublicKeySpec is accepted; a null spec or an RSA spec fails the is test and
        /// throws.
        /// </summary>
        public override IPublicKey CreatePublicKey(DsaParameterSet keySpec)
        {
            if (!(keySpec is DsaPublicKeySpec))
            {
                throw new Exception("KeySpec must be a DSA public key spec.");
            }
            
            return new DsaKeyFactory.DsaPublicKey((DsaPublicKeySpec) keySpec);
        }
        
        /// <summary>
        /// Only a DsaPrivateKeySpec is accepted; null or any other spec throws.
        /// </summary>
        public override IPrivateKey CreatePrivateKey(DsaParameterSet keySpec)
        {
            if (!(keySpec is DsaPrivateKeySpec))
            {
                throw new Exception("KeySpec must be a DSA public key spec.");
            }
            
            return new DsaKeyFactory.DsaPrivateKey((DsaPrivateKeySpec) keySpec);
        }
        
        /// <summary>
        /// GetHandleA, B and C return prime, subprime and generator in that order, and GetBytes and
        /// Equals rely on that order.
        /// </summary>
        private sealed class DsaDomainParameters : IHandleSource
        {
            private BigNumber prime = null;
            
            private BigNumber subprime = null;
            
            private BigNumber generator = null;
            internal DsaDomainParameters(BigNumber prime, BigNumber subprime, BigNumber generator)
            {
                this.prime = prime;
                this.subprime = subprime;
                this.generator = generator;
            }
            public BigNumber GetHandleA()
            {
                return prime;
            }
            
            public BigNumber GetHandleB()
            {
                return subprime;
            }
            
            public BigNumber GetHandleC()
            {
                return this.generator;
            }
        }
        
        private sealed class DsaPublicKey : IItemSource, IHeaderSource, IPublicKey, IBytesSource
        {
            private BigNumber publicValue = null;
            
            private IHandleSource parameters = null;
            
            /// <summary>
            /// Keeps the public value and builds its own domain parameter holder from the spec's
            /// prime, subprime and generator.
            /// </summary>
            internal DsaPublicKey(DsaPublicKeySpec spec)
            {
                publicValue = spec.PublicValue();
                parameters = new DsaKeyFactory.DsaDomainParameters(spec.Prime(), spec.Subprime(), spec.Generator());
            }
            
            public BigNumber GetItem()
            {
                return publicValue;
            }
            
            public IHandleSource GetHeaders()
            {
                return parameters;
            }
            
            /// <summary>
            /// Builds the encoding in three BerStream passes, each started fresh so that one pass's
            /// output becomes the content of a tag in the next.
            /// </summary>
            public byte[] GetBytes()
            {
                BerStream stream = new BerStream();
                // Tag 2 is the ASN.1 INTEGER tag; prime, subprime, generator is the field order of
                // the DSA parameters structure.
                stream.WriteBytesWithTag(parameters.GetHandleA().F(), 2);
                stream.WriteBytesWithTag(parameters.GetHandleB().F(), 2);
                stream.WriteBytesWithTag(parameters.GetHandleC().F(), 2);
                byte[] parameterData = stream.GetEncoded();
                stream = new BerStream();
                // DSA algorithm OID; together with the parameters under tag 48 (SEQUENCE) it forms
                // the algorithm identifier.
                stream.WriteObjectIdentifier("1.2.840.10040.4.1");
                stream.WriteBytesWithTag(parameterData, 48);
                byte[] algorithmId = stream.GetEncoded();
                stream = new BerStream();
                stream.WriteBytesWithTag(publicValue.F(), 2);
                byte[] valueData = stream.GetEncoded();
                // One byte longer than the encoded INTEGER; the extra first byte stays 0 because
                // new arrays are zero-filled, and it serves as the BIT STRING unused-bits count.
                byte[] bitString = new byte[valueData.Length + 1];
                System.Array.Copy(valueData, 0, bitString, 1, valueData.Length);
                valueData[0] = 0;
                stream = new BerStream();
                stream.WriteBytesWithTag(algorithmId, 48);
                // Tag 3 is BIT STRING; algorithm identifier followed by the bit string is the
                // field order of a SubjectPublicKeyInfo.
                stream.WriteBytesWithTag(bitString, 3);
                stream.UseSequenceTag();
                return stream.GetEncoded();
            }
            
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            
            /// <summary>
            /// Accepts any IItemSource, not only this class, comparing prime, subprime and
            /// generator pairwise and then the public value, so another implementation holding
            /// equal values counts as equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IItemSource))
                {
                    return false;
                }
                else
                {
                    IItemSource other = (IItemSource) obj;
                    IHandleSource otherParameters = other.GetHeaders();
                    return otherParameters.GetHandleA().Equals(parameters.GetHandleA()) && otherParameters.GetHandleB().Equals(parameters.GetHandleB()) && otherParameters.GetHandleC().Equals(parameters.GetHandleC()) && other.GetItem().Equals(publicValue);
                }
            }
        }
        
        private sealed class DsaPrivateKey : IBodySource, IHeaderSource, IPrivateKey, IBytesSource
        {
            private BigNumber privateValue = null;
            
            private IHandleSource parameters = null;
            
            internal DsaPrivateKey(DsaPrivateKeySpec spec)
            {
                this.privateValue = spec.PrivateValue();
                parameters = new DsaKeyFactory.DsaDomainParameters(spec.Prime(), spec.Subprime(), spec.Generator());
            }
            
            public BigNumber GetBody()
            {
                return this.privateValue;
            }
            
            public IHandleSource GetHeaders()
            {
                return parameters;
            }
            
            /// <summary>
            /// Same parameter and identifier passes as the public key; the private value INTEGER
            /// then goes into an OCTET STRING (tag 4) after version INTEGER 0, the PKCS#8
            /// PrivateKeyInfo field order.
            /// </summary>
            public byte[] GetBytes()
            {
                BerStream stream = new BerStream();
                stream.WriteBytesWithTag(parameters.GetHandleA().F(), 2);
                stream.WriteBytesWithTag(parameters.GetHandleB().F(), 2);
                stream.WriteBytesWithTag(parameters.GetHandleC().F(), 2);
                byte[] parameterData = stream.GetEncoded();
                stream = new BerStream();
                stream.WriteObjectIdentifier("1.2.840.10040.4.1");
                stream.WriteBytesWithTag(parameterData, 48);
                byte[] algorithmId = stream.GetEncoded();
                stream = new BerStream();
                stream.WriteBytesWithTag(this.privateValue.F(), 2);
                byte[] valueData = stream.GetEncoded();
                stream = new BerStream();
                stream.WriteInteger(0);
                stream.WriteBytesWithTag(algorithmId, 48);
                stream.WriteBytesWithTag(valueData, 4);
                stream.UseSequenceTag();
                return stream.GetEncoded();
            }
            
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            
            /// <summary>
            /// Matches any IBodySource with equal prime, subprime, generator and private value.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IBodySource))
                {
                    return false;
                }
                else
                {
                    IBodySource other = (IBodySource) obj;
                    IHandleSource otherParameters = other.GetHeaders();
                    return otherParameters.GetHandleA().Equals(parameters.GetHandleA()) && otherParameters.GetHandleB().Equals(parameters.GetHandleB()) && otherParameters.GetHandleC().Equals(parameters.GetHandleC()) && other.GetBody().Equals(this.privateValue);
                }
            }
        }
    }
}
