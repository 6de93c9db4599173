/*
 * Five CryptoProvider subclasses turn an algorithm name into a new algorithm object and report
 * which names they offer. Most Create methods lowercase the name and test it against a fixed
 * sequence of names. The first match returns a fresh instance; if nothing matches, a
 * CryptographicException quoting the caller's name is thrown. The default provider builds classes
 * such as Sha256Hasher and AesCore, and the FIPS provider uses System.Security.Cryptography
 * classes with some gated by platform. The platform and CNG providers cover only a few names, and
 * the reflected provider forwards each call by reflection to another provider object named by its
 * type.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Reflection;

using Asn1Codec;
namespace Asn1Codec {
    /// <summary>
    /// Creates managed implementations for a wide range of names, matching the lowercased input
    /// exactly. Its lists are filled once in the constructor and, in several places, do not match
    /// what the Create methods accept. For example, "sha-1", "sha3-256" and "blake2b" can be
    /// created but are not listed, while "aesgcm" is listed and also accepted.
    /// </summary>
    internal sealed class DefaultCryptoProvider : CryptoProvider {
        public override string GetProviderName() {
            return DefaultProviderName;
        }
        /// <summary>
        /// GetProviderName reads this field on every call, so assigning it changes the name that
        /// every instance reports.
        /// </summary>
        public static string DefaultProviderName = "Northwind Default Crypto Provider";
        /// <summary>
        /// These lists are returned by reference from the List methods, so anything a caller adds
        /// or removes is seen by later calls on the same instance.
        /// </summary>
        private IList asymmetricAlgorithms = new ArrayList();
        private IList hashAlgorithms = new ArrayList();
        private IList keyedHashAlgorithms = new ArrayList();
        private IList randomNumberGenerators = new ArrayList();
        private IList symmetricAlgorithms = new ArrayList();
        /// <summary>
        /// Spelling variants such as "sha256" and "sha-256", or "3des" and "tripledes", are listed
        /// separately so a caller searching the list finds either form.
        /// </summary>
        public DefaultCryptoProvider () {
            asymmetricAlgorithms.Add("rsa");
            asymmetricAlgorithms.Add("dsa");
            asymmetricAlgorithms.Add("elgamal");
            asymmetricAlgorithms.Add("ecdsa");
            asymmetricAlgorithms.Add("eddsa");
            hashAlgorithms.Add("sha1");
            hashAlgorithms.Add("sha256");
            hashAlgorithms.Add("sha-256");
            hashAlgorithms.Add("sha384");
            hashAlgorithms.Add("sha-384");
            hashAlgorithms.Add("sha512");
            hashAlgorithms.Add("sha-512");
            hashAlgorithms.Add("sha224");
            hashAlgorithms.Add("sha-224");
            hashAlgorithms.Add("md2");
            hashAlgorithms.Add("md4");
            hashAlgorithms.Add("md5");
            hashAlgorithms.Add("md5sha1");
            keyedHashAlgorithms.Add("hmacsha1");
            keyedHashAlgorithms.Add("hmacsha256");
            keyedHashAlgorithms.Add("hmacmd5");
            keyedHashAlgorithms.Add("hmacsha224");
            keyedHashAlgorithms.Add("hmacsha384");
            keyedHashAlgorithms.Add("hmacsha512");
            keyedHashAlgorithms.Add("hmacripemd160");
            randomNumberGenerators.Add("rng");
            randomNumberGenerators.Add("rc4");
            randomNumberGenerators.Add("hash_drbg");
            symmetricAlgorithms.Add("aes");
            symmetricAlgorithms.Add("aesgcm");
            symmetricAlgorithms.Add("3des");
            symmetricAlgorithms.Add("tripledes");
            symmetricAlgorithms.Add("des");
            symmetricAlgorithms.Add("cast5");
            symmetricAlgorithms.Add("cast128");
            symmetricAlgorithms.Add("blowfish");
            symmetricAlgorithms.Add("arcfour");
            symmetricAlgorithms.Add("chacha20-poly1305");
            symmetricAlgorithms.Add("aes-ccm");
            symmetricAlgorithms.Add("rc2");
        }
        public override IList ListAsymmetricAlgorithms() {
            return asymmetricAlgorithms;
        }
        public override IList ListHashAlgorithms() {
            return hashAlgorithms;
        }
        /// <summary>
        /// The HMAC list is the plain hash list, matching CreateHmacAlgorithm below, which
        /// delegates to CreateHashAlgorithm.
        /// </summary>
        public override IList ListHmacAlgorithms() {
            return ListHashAlgorithms();
        }
        public override IList ListKeyedHashAlgorithms() {
            return keyedHashAlgorithms;
        }
        public override IList ListRandomNumberGenerators() {
            return randomNumberGenerators;
        }
        public override IList ListSymmetricAlgorithms() {
            return symmetricAlgorithms;
        }
        /// <summary>
        /// The name is lowercased with the invariant culture, so the result does not depend on the
        /// thread's culture. For example, "RSA" becomes "rsa" and yields an ExtendedRsaProvider.
        /// </summary>
        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            bool c = !(b.Equals("rsa"));
            if (!(c)) {
                return new ExtendedRsaProvider();
            } else {
                c = !(b.Equals("dsa"));
                if (!(c)) {
                    return new DsaSignatureProvider();
                } else {
                    c = !(b.Equals("elgamal"));
                    if (!(c)) {
                        return new ElGamalCipher();
                    } else {
                        // Five names, only two of which are in the list, share one EcKeyAlgorithm.
                        // It is given false for SetUsePlatformApi, where the FIPS provider passes
                        // true.
                        c = !(b.Equals("ecc") || b.Equals("ecdsa") || b.Equals("ecdh") || b.Equals("ecies") || b.Equals("eddsa"));
                        if (!(c)) {
                            EcKeyAlgorithm d = new EcKeyAlgorithm();
                            d.SetUsePlatformApi(false);
                            return d;
                        } else throw new CryptographicException("Could not create asymmetric algorithm: \"" + a + "\" not supported.");
                    }
                }
            }
        }
        /// <summary>
        /// Each branch compares the lowercased name with one or more exact spellings, and the first
        /// match wins. For example, "SHA-512/256" becomes "sha-512/256", misses every earlier test,
        /// and returns a Sha512Trunc256. Names not tested here, such as "sha3-224" with different
        /// punctuation like "sha3 224", fall through to the final throw.
        /// </summary>
        public override HashAlgorithm CreateHashAlgorithm(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            bool c = !(b.Equals("sha1") || b.Equals("sha-1"));
            if (!(c)) {
                return new Sha1Hasher();
            } else {
                c = !(b.Equals("md2"));
                if (!(c)) {
                    return new Md2Hash();
                } else {
                    c = !(b.Equals("md4"));
                    if (!(c)) {
                        return new Md4Hash();
                    } else {
                        c = !(b.Equals("md5"));
                        if (!(c)) {
                            return new Md5Hash();
                        } else {
                            c = !(b.Equals("md5sha1"));
                            if (!(c)) {
                                return new Md5Sha1Hash();
                            } else {
                                c = !(b.Equals("sha224") || b.Equals("sha-224"));
                                if (!(c)) {
                                    return new Sha224Hasher();
                                } else {
                                    c = !(b.Equals("sha256") || b.Equals("sha-256"));
                                    if (!(c)) {
                                        return new Sha256Hasher();
                                    } else {
                                        c = !(b.Equals("sha384") || b.Equals("sha-384"));
                                        if (!(c)) {
                                            return new Sha384Hasher();
                                        } else {
                                            c = !(b.Equals("sha512") || b.Equals("sha-512"));
                                            if (!(c)) {
                                                return new Sha512Hasher();
                                            } else {
                                                c = !(b.Equals("sha512/224") || b.Equals("sha-512/224"));
                                                if (!(c)) {
                                                    return new Sha512Trunc224();
                                                } else {
                                                    c = !(b.Equals("sha512/256") || b.Equals("sha-512/256"));
                                                    if (!(c)) {
                                                        return new Sha512Trunc256();
                                                    } else {
                                                        c = !(b.Equals("ripemd160") || b.Equals("ripemd-160") || b.Equals("md160"));
                                                        if (!(c)) {
                                                            return new Ripemd160Hasher();
                                                        } else {
                                                            // Both "sha3_224" and "sha3-224" are accepted, with
                                                            // underscore or hyphen.
                                                            c = !(b.Equals("sha3_224") || b.Equals("sha3-224"));
                                                            if (!(c)) {
                                                                return new Keccak224();
                                                            } else {
                                                                c = !(b.Equals("sha3_256") || b.Equals("sha3-256"));
                                                                if (!(c)) {
                                                                    return new Keccak256();
                                                                } else {
                                                                    c = !(b.Equals("sha3_384") || b.Equals("sha3-384"));
                                                                    if (!(c)) {
                                                                        return new Keccak384();
                                                                    } else {
                                                                        // The 512-bit SHA-3 names return KeccakBase itself
                                                                        // rather than a size-named subclass like the three
                                                                        // branches above.
                                                                        c = !(b.Equals("sha3_512") || b.Equals("sha3-512"));
                                                                        if (!(c)) {
                                                                            return new KeccakBase();
                                                                        } else {
                                                                            c = !(b.Equals("shake256"));
                                                                            if (!(c)) {
                                                                                return new Shake256();
                                                                            } else {
                                                                                c = !(b.Equals("shake128"));
                                                                                if (!(c)) {
                                                                                    return new Shake128();
                                                                                } else {
                                                                                    c = !(b.Equals("blake2b"));
                                                                                    if (!(c)) {
                                                                                        return new Blake2bAlgorithm();
                                                                                    } else throw new CryptographicException("Could not create hash algorithm: \"" + a + "\" not supported.");
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// HMAC hashing uses the same name table as plain hashing here, so any name
        /// CreateHashAlgorithm rejects is rejected with its message.
        /// </summary>
        public override HashAlgorithm CreateHmacAlgorithm(string a) {
            return CreateHashAlgorithm(a);
        }
        /// <summary>
        /// All hyphens are removed before lowercasing, so "HMAC-SHA256" and "hmac-sha-256" both
        /// become "hmacsha256". Because the parameter is reassigned, the exception message shows
        /// the name without hyphens rather than the caller's original text.
        /// </summary>
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string a) {
            a = a.Replace("-", "");
            string b = a.ToLower(CultureInfo.InvariantCulture);
            bool c = !(b.Equals("hmacsha1"));
            if (!(c)) {
                return new HmacSHA1();
            } else {
                c = !(b.Equals("hmacmd5"));
                if (!(c)) {
                    return new HmacMD5();
                } else {
                    c = !(b.Equals("hmacsha256"));
                    if (!(c)) {
                        return new HmacSHA256();
                    } else {
                        c = !(b.Equals("hmacsha224"));
                        if (!(c)) {
                            return new HmacSHA224();
                        } else {
                            c = !(b.Equals("hmacsha384"));
                            if (!(c)) {
                                return new HmacSHA384();
                            } else {
                                c = !(b.Equals("hmacsha512"));
                                if (!(c)) {
                                    return new HmacSHA512();
                                } else {
                                    c = !(b.Equals("hmacripemd160"));
                                    if (!(c)) {
                                        return new HmacRIPEMD160();
                                    } else throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported.");
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Three names map to generator types; for example "RNG" becomes "rng" and returns a new
        /// RNGCryptoServiceProvider.
        /// </summary>
        public override RandomNumberGenerator CreateRandomNumberGenerator(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            bool c = !(b.Equals("rng"));
            if (!(c)) {
                return new RNGCryptoServiceProvider();
            } else {
                c = !(b.Equals("rc4"));
                if (!(c)) {
                    return new Rc4KeyStream();
                } else {
                    c = !(b.Equals("hash_drbg"));
                    if (!(c)) {
                        return new HashDrbgGenerator();
                    } else throw new CryptographicException("Could not create random number generator: \"" + a + "\" not supported.");
                }
            }
        }
        /// <summary>
        /// The order of tests matters only where names overlap in spirit, not in spelling. "des"
        /// and "3des" are separate exact matches, so "3des" never reaches the DesAlgorithm branch.
        /// </summary>
        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string a) {
            string b = a.ToLower(CultureInfo.InvariantCulture);
            bool c = !(b.Equals("aes"));
            if (!(c)) {
                return new AesCore();
            } else {
                c = !(b.Equals("3des") || b.Equals("tripledes"));
                if (!(c)) {
                    return new DesCore();
                } else {
                    c = !(b.Equals("des"));
                    if (!(c)) {
                        return new DesAlgorithm();
                    } else {
                        c = !(b.Equals("rc2"));
                        if (!(c)) {
                            return new Rc2Algorithm();
                        } else {
                            c = !(b.Equals("cast5") || b.Equals("cast128"));
                            if (!(c)) {
                                return new FeistelBlockCipher();
                            } else {
                                c = !(b.Equals("blowfish"));
                                if (!(c)) {
                                    return new BlowfishCore();
                                } else {
                                    c = !(b.Equals("twofish"));
                                    if (!(c)) {
                                        return new TwofishAlgorithm();
                                    } else {
                                        c = !(b.Equals("idea"));
                                        if (!(c)) {
                                            return new IdeaCore();
                                        } else {
                                            // Both "rc4" and "arcfour" give an Rc4XorHelper here.
                                            // "rc4" in CreateRandomNumberGenerator gives an
                                            // Rc4KeyStream instead.
                                            c = !(b.Equals("rc4") || b.Equals("arcfour"));
                                            if (!(c)) {
                                                return new Rc4XorHelper();
                                            } else {
                                                // "tea" returns XteaCore, while "xtea" and
                                                // "blocktea" return XteaAlgorithm in the next
                                                // branch.
                                                c = !(b.Equals("tea"));
                                                if (!(c)) {
                                                    return new XteaCore();
                                                } else {
                                                    c = !(b.Equals("xtea") || b.Equals("blocktea"));
                                                    if (!(c)) {
                                                        return new XteaAlgorithm();
                                                    } else {
                                                        c = !(b.Equals("xxtea") || b.Equals("correctedblocktea"));
                                                        if (!(c)) {
                                                            return new XxteaAlgorithm();
                                                        } else {
                                                            c = !(b.Equals("rijndael"));
                                                            if (!(c)) {
                                                                return new BlockCipherCore();
                                                            } else {
                                                                // Both the hyphenated and unhyphenated spellings are
                                                                // accepted for GCM, while CCM is matched only as
                                                                // "aes-ccm".
                                                                c = !(b.Equals("aes-gcm") || b.Equals("aesgcm"));
                                                                if (!(c)) {
                                                                    return new GcmEngine();
                                                                } else {
                                                                    c = !(b.Equals("aes-ccm"));
                                                                    if (!(c)) {
                                                                        return new GcmProcessor();
                                                                    } else {
                                                                        c = !(b.Equals("chacha20"));
                                                                        if (!(c)) {
                                                                            return new ChaCha20Algorithm();
                                                                        } else {
                                                                            c = !(b.Equals("chacha20-poly1305"));
                                                                            if (!(c)) {
                                                                                return new ChaCha20Poly1305Algorithm();
                                                                            } else {
                                                                                c = !(b.Equals("salsa20"));
                                                                                if (!(c)) {
                                                                                    return new WideBlockCipher();
                                                                                } else throw new CryptographicException("Could not create symmetric algorithm: \"" + a + "\" not supported.");
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

namespace Asn1Codec {
    /// <summary>
    /// Restricts names to a smaller set and builds System.Security.Cryptography classes or types
    /// loaded by name. Some entries depend on whether those types load and on the Windows version.
    /// Hash names rejected for FIPS get a distinct error message, while HMAC creation still allows
    /// md5 and md5sha1.
    /// </summary>
    internal sealed class FipsCryptoProvider : CryptoProvider {
        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null when the assembly or type
        /// cannot be loaded. These four fields are therefore null on runtimes without those
        /// classes, and the constructor and Create methods check or use them.
        /// </summary>
        protected static readonly Type AesProviderType = Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        protected static readonly Type Sha256ProviderType = Type.GetType("System.Security.Cryptography.SHA256CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        protected static readonly Type Sha384ProviderType = Type.GetType("System.Security.Cryptography.SHA384CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        protected static readonly Type Sha512ProviderType = Type.GetType("System.Security.Cryptography.SHA512CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        private ArrayList asymmetricAlgorithms = new ArrayList();
        private ArrayList hashAlgorithms = new ArrayList();
        /// <summary>
        /// Holds the HMAC name list: every plain hash name plus "md5" and "md5sha1", filled at the
        /// end of the constructor.
        /// </summary>
        private ArrayList tlsHashAlgorithms = new ArrayList();
        private ArrayList keyedHashAlgorithms = new ArrayList();
        private ArrayList randomNumberGenerators = new ArrayList();
        private ArrayList symmetricAlgorithms = new ArrayList();
        /// <summary>
        /// The hash list is filled before tlsHashAlgorithms copies it, so the copy receives all
        /// seven hash names.
        /// </summary>
        public FipsCryptoProvider () {
            asymmetricAlgorithms.Add("rsa");
            asymmetricAlgorithms.Add("dsa");
            asymmetricAlgorithms.Add("ecdsa");
            hashAlgorithms.Add("sha1");
            hashAlgorithms.Add("sha256");
            hashAlgorithms.Add("sha-256");
            hashAlgorithms.Add("sha384");
            hashAlgorithms.Add("sha-384");
            hashAlgorithms.Add("sha512");
            hashAlgorithms.Add("sha-512");
            keyedHashAlgorithms.Add("hmacsha1");
            keyedHashAlgorithms.Add("hmacsha256");
            keyedHashAlgorithms.Add("hmacsha384");
            keyedHashAlgorithms.Add("hmacsha512");
            randomNumberGenerators.Add("rng");
            // "aes" is listed only when the AES provider type loaded, the same condition
            // CreateSymmetricAlgorithm checks before building it.
            if (!(AesProviderType == null)) {
                symmetricAlgorithms.Add("aes");
            }
            symmetricAlgorithms.Add("3des");
            symmetricAlgorithms.Add("tripledes");
            if (SecurityProviderBase.IsWindowsPlatform()) {
                // Major version above 5 with a non-CE platform selects Windows releases from major
                // version 6 onward. For example, 5.1 fails this test and 6.1 passes. The same test
                // gates the CNG HMAC classes in CreateKeyedHashAlgorithm.
                bool cv = Environment.OSVersion.Version.Major > 5 && !(Environment.OSVersion.Platform == PlatformID.WinCE);
                if (cv) {
                    symmetricAlgorithms.Add("aes-gcm");
                }
            }
            // AddRange copies the entries present at this moment, so later changes to
            // hashAlgorithms are not reflected in tlsHashAlgorithms.
            tlsHashAlgorithms.AddRange(hashAlgorithms);
            tlsHashAlgorithms.Add("md5");
            tlsHashAlgorithms.Add("md5sha1");
        }
        public override string GetProviderName() {
            return "Northwind Default FIPS-Compliant Crypto Provider";
        }
        public override IList ListAsymmetricAlgorithms() {
            return asymmetricAlgorithms;
        }
        public override IList ListHashAlgorithms() {
            return hashAlgorithms;
        }
        /// <summary>
        /// Reports the extended list so callers see "md5" and "md5sha1", which CreateHmacAlgorithm
        /// accepts but CreateHashAlgorithm rejects.
        /// </summary>
        public override IList ListHmacAlgorithms() {
            return tlsHashAlgorithms;
        }
        public override IList ListKeyedHashAlgorithms() {
            return keyedHashAlgorithms;
        }
        public override IList ListRandomNumberGenerators() {
            return randomNumberGenerators;
        }
        public override IList ListSymmetricAlgorithms() {
            return symmetricAlgorithms;
        }
        /// <summary>
        /// RSA and DSA use the platform service-provider classes. EC names build an EcKeyAlgorithm
        /// with SetUsePlatformApi(true).
        /// </summary>
        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("rsa"));
            if (!(c)) {
                return new RSACryptoServiceProvider();
            } else {
                c = !(b.Equals("dsa"));
                if (!(c)) {
                    return new DSACryptoServiceProvider();
                } else {
                    // EndsWith matches "ecdsa" and any longer name ending with those five letters.
                    // "ecdh" must match exactly.
                    c = !(b.EndsWith("ecdsa", StringComparison.Ordinal) || b.Equals("ecdh"));
                    if (!(c)) {
                        EcKeyAlgorithm d = new EcKeyAlgorithm();
                        d.SetUsePlatformApi(true);
                        return d;
                    } else throw new CryptographicException("Could not create asymmetric algorithm: \"" + a + "\" not supported.");
                }
            }
        }
        /// <summary>
        /// SHA-1 is created directly. The SHA-2 sizes are created through Activator from the types
        /// loaded at class initialization, so no compile-time reference to those classes is needed.
        /// </summary>
        public override HashAlgorithm CreateHashAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("sha1"));
            if (!(c)) {
                return new SHA1CryptoServiceProvider();
            } else {
                c = !(b.Equals("sha256") || b.Equals("sha-256"));
                if (!(c)) {
                    return (HashAlgorithm)Activator.CreateInstance(Sha256ProviderType);
                } else {
                    c = !(b.Equals("sha384") || b.Equals("sha-384"));
                    if (!(c)) {
                        return (HashAlgorithm)Activator.CreateInstance(Sha384ProviderType);
                    } else {
                        c = !(b.Equals("sha512") || b.Equals("sha-512"));
                        if (!(c)) {
                            return (HashAlgorithm)Activator.CreateInstance(Sha512ProviderType);
                        } else {
                            // "md5" and "md2" get a message naming FIPS compliance mode. Any other
                            // unmatched name gets the generic unsupported message on the next
                            // line.
                            c = !(b.Equals("md5") || b.Equals("md2"));
                            if (!(c)) {
                                throw new CryptographicException("Hash algorithm \"" + a + "\" is not supported in FIPS compliance mode.");
                            }
                            throw new CryptographicException("Could not create hash algorithm: \"" + a + "\" not supported.");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Before falling back to the strict hash table, "md5" and "md5sha1" are built from the
        /// managed Md5Hash and Md5Sha1Hash. This is why ListHmacAlgorithms includes them. Every
        /// other name, including "md2", goes through CreateHashAlgorithm and its FIPS rejection.
        /// </summary>
        public override HashAlgorithm CreateHmacAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("md5"));
            if (!(c)) {
                return new Md5Hash();
            } else {
                c = !(b.Equals("md5sha1"));
                if (!(c)) {
                    return new Md5Sha1Hash();
                } else {
                    return CreateHashAlgorithm(a);
                }
            }
        }
        /// <summary>
        /// "hmacsha1" is available everywhere. The SHA-2 keyed hashes are returned only on Windows
        /// with major version above 5 and not CE. On other platforms, or for any other name,
        /// control reaches the single throw at the end. Unlike the default provider, hyphens are
        /// not removed, so "hmac-sha256" is rejected.
        /// </summary>
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string a) {
            string b = a.ToLower();
            bool c;
            bool d = !(b.Equals("hmacsha1"));
            if (!(d)) {
                return new HMACSHA1();
            } else {
                d = !(SecurityProviderBase.IsWindowsPlatform());
                if (!(d)) {
                    // Same version test as in the constructor. For example, on version 6.1
                    // "hmacsha384" returns a CngHmacSha384, while on 5.1 it falls through to the
                    // throw.
                    c = Environment.OSVersion.Version.Major > 5 && !(Environment.OSVersion.Platform == PlatformID.WinCE);
                    d = !(c);
                    if (!(d)) {
                        d = !(b.Equals("hmacsha256"));
                        if (!(d)) {
                            return new CngHmacSha256();
                        }
                        d = !(b.Equals("hmacsha384"));
                        if (!(d)) {
                            return new CngHmacSha384();
                        }
                        d = !(b.Equals("hmacsha512"));
                        if (!(d)) {
                            return new CngHmacSha512();
                        }
                    }
                }
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported.");
            }
        }
        /// <summary>
        /// Only the single name "rng" is accepted, matching the one-entry list.
        /// </summary>
        public override RandomNumberGenerator CreateRandomNumberGenerator(string a) {
            string b = a.ToLower();
            if (b.Equals("rng")) {
                return new RNGCryptoServiceProvider();
            } else throw new CryptographicException("Could not create random number generator: \"" + a + "\" not supported.");
        }
        /// <summary>
        /// The AES branch is taken only when the name is "aes" and the AES type loaded. If the type
        /// is null, "aes" continues to the 3DES and GCM tests and ends at the generic unsupported
        /// exception.
        /// </summary>
        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("aes")) || (AesProviderType == null);
            if (!(c)) {
                return (SymmetricAlgorithm)Activator.CreateInstance(AesProviderType);
            } else {
                c = !(b.Equals("3des") || b.Equals("tripledes"));
                if (!(c)) {
                    return new TripleDESCryptoServiceProvider();
                } else {
                    // GCM is matched with TextUtil.EqualsIgnoreCase on the original argument
                    // rather than on the lowercased copy used above.
                    c = !(TextUtil.EqualsIgnoreCase(a, "aes-gcm"));
                    if (!(c)) {
                        return new AesGcmAlgorithm();
                    } else throw new CryptographicException("Could not create symmetric algorithm: \"" + a + "\" not supported.");
                }
            }
        }
    }
}

namespace Asn1Codec {
    /// <summary>
    /// Offers only AES, preferring the AES service-provider type and falling back to
    /// RijndaelManaged set up for AES-sized blocks. It also offers a few hashes through platform
    /// classes. Asymmetric, random and keyed-hash creation always throw, and every list except the
    /// symmetric one stays empty.
    /// </summary>
    internal sealed class PlatformCryptoProvider : CryptoProvider {
        private static readonly Type AesProviderType = System.Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        /// <summary>
        /// Both types are resolved once, when the class is initialized. Either is null when it
        /// cannot be loaded, and the constructor and CreateSymmetricAlgorithm choose between them.
        /// </summary>
        private static readonly Type RijndaelType = System.Type.GetType("System.Security.Cryptography.RijndaelManaged, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        protected static readonly Type Sha256ProviderType = Type.GetType("System.Security.Cryptography.SHA256CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        protected static readonly Type Sha384ProviderType = Type.GetType("System.Security.Cryptography.SHA384CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        protected static readonly Type Sha512ProviderType = Type.GetType("System.Security.Cryptography.SHA512CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        private ArrayList asymmetricAlgorithms = new ArrayList();
        private ArrayList hashAlgorithms = new ArrayList();
        private ArrayList tlsHashAlgorithms = new ArrayList();
        private ArrayList keyedHashAlgorithms = new ArrayList();
        private ArrayList randomNumberGenerators = new ArrayList();
        private ArrayList symmetricAlgorithms = new ArrayList();
        /// <summary>
        /// "aes" is listed when at least one of the two AES-capable types loaded, the same
        /// condition under which CreateSymmetricAlgorithm can return an instance.
        /// </summary>
        public PlatformCryptoProvider () {
            if (!(AesProviderType == null && RijndaelType == null)) {
                symmetricAlgorithms.Add("aes");
            }
        }
        public override IList ListAsymmetricAlgorithms() {
            return asymmetricAlgorithms;
        }
        public override IList ListHashAlgorithms() {
            return hashAlgorithms;
        }
        public override IList ListHmacAlgorithms() {
            return tlsHashAlgorithms;
        }
        public override IList ListKeyedHashAlgorithms() {
            return keyedHashAlgorithms;
        }
        public override IList ListRandomNumberGenerators() {
            return randomNumberGenerators;
        }
        public override IList ListSymmetricAlgorithms() {
            return symmetricAlgorithms;
        }
        public override string GetProviderName() {
            return "Northwind Default Platform Crypto Provider";
        }
        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string a) {
            throw new CryptographicException("Could not create asymmetric algorithm: \"" + a + "\" not supported.");
        }
        public override RandomNumberGenerator CreateRandomNumberGenerator(string a) {
            throw new CryptographicException("Could not create random number generator: \"" + a + "\" not supported.");
        }
        /// <summary>
        /// For "aes", the AES provider type is tried first and RijndaelManaged second. A name other
        /// than "aes", or "aes" with neither type loaded, reaches the throw after the if block.
        /// </summary>
        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("aes"));
            if (!(c)) {
                c = AesProviderType == null;
                if (!(c)) {
                    return (SymmetricAlgorithm)Activator.CreateInstance(AesProviderType);
                }
                c = RijndaelType == null;
                if (!(c)) {
                    SymmetricAlgorithm d = (SymmetricAlgorithm)Activator.CreateInstance(RijndaelType);
                    // Rijndael allows block sizes other than 128 bits. Fixing the block size and
                    // the feedback size at 128 gives it the AES block size and full-block feedback
                    // for CFB mode.
                    d.BlockSize = 128;
                    d.FeedbackSize = 128;
                    return d;
                }
            }
            throw new CryptographicException("Could not create symmetric algorithm: \"" + a + "\" not supported.");
        }
        public override HashAlgorithm CreateHmacAlgorithm(string a) {
            return CreateHashAlgorithm(a);
        }
        /// <summary>
        /// Same SHA table as the FIPS provider, except that "md5" is allowed here through
        /// MD5CryptoServiceProvider. None of these names appear in the empty hash lists.
        /// </summary>
        public override HashAlgorithm CreateHashAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("sha1"));
            if (!(c)) {
                return new SHA1CryptoServiceProvider();
            } else {
                c = !(b.Equals("sha256") || b.Equals("sha-256"));
                if (!(c)) {
                    return (HashAlgorithm)Activator.CreateInstance(Sha256ProviderType);
                } else {
                    c = !(b.Equals("sha384") || b.Equals("sha-384"));
                    if (!(c)) {
                        return (HashAlgorithm)Activator.CreateInstance(Sha384ProviderType);
                    } else {
                        c = !(b.Equals("sha512") || b.Equals("sha-512"));
                        if (!(c)) {
                            return (HashAlgorithm)Activator.CreateInstance(Sha512ProviderType);
                        } else {
                            c = !(b.Equals("md5"));
                            if (!(c)) {
                                return new MD5CryptoServiceProvider();
                            } else throw new CryptographicException("Could not create hash algorithm: \"" + a + "\" not supported.");
                        }
                    }
                }
            }
        }
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string a) {
            throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported.");
        }
    }
}

namespace Asn1Codec {
    /// <summary>
    /// Supports only symmetric creation, mapping "aes" to AesCbcAlgorithm and "aes-gcm" to
    /// AesGcmAlgorithm. Every hash, HMAC, keyed-hash, asymmetric and random request throws. The
    /// only listed name is "aes".
    /// </summary>
    internal sealed class CngCryptoProvider : CryptoProvider {
        internal static byte[] SharedBytes;
        private ArrayList asymmetricAlgorithms = new ArrayList();
        private ArrayList hashAlgorithms = new ArrayList();
        private ArrayList tlsHashAlgorithms = new ArrayList();
        private ArrayList keyedHashAlgorithms = new ArrayList();
        private ArrayList randomNumberGenerators = new ArrayList();
        private ArrayList symmetricAlgorithms = new ArrayList();
        public CngCryptoProvider () {
            symmetricAlgorithms.Add("aes");
        }
        public override IList ListAsymmetricAlgorithms() {
            return asymmetricAlgorithms;
        }
        public override IList ListHashAlgorithms() {
            return hashAlgorithms;
        }
        public override IList ListHmacAlgorithms() {
            return tlsHashAlgorithms;
        }
        public override IList ListKeyedHashAlgorithms() {
            return keyedHashAlgorithms;
        }
        public override IList ListRandomNumberGenerators() {
            return randomNumberGenerators;
        }
        public override IList ListSymmetricAlgorithms() {
            return symmetricAlgorithms;
        }
        public override string GetProviderName() {
            return "Northwind Default CNG Crypto Provider";
        }
        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string a) {
            throw new CryptographicException("Could not create asymmetric algorithm: \"" + a + "\" not supported.");
        }
        public override RandomNumberGenerator CreateRandomNumberGenerator(string a) {
            throw new CryptographicException("Could not create random number generator: \"" + a + "\" not supported.");
        }
        /// <summary>
        /// "aes" is compared after lowercasing, while "aes-gcm" is compared case-insensitively on
        /// the original argument. Any other name throws.
        /// </summary>
        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string a) {
            string b = a.ToLower();
            bool c = !(b.Equals("aes"));
            if (!(c)) {
                return new AesCbcAlgorithm();
            } else {
                c = !(TextUtil.EqualsIgnoreCase(a, "aes-gcm"));
                if (!(c)) {
                    return new AesGcmAlgorithm();
                } else throw new CryptographicException("Could not create symmetric algorithm: \"" + a + "\" not supported.");
            }
        }
        /// <summary>
        /// Delegates to CreateHashAlgorithm, which always throws here, so every HMAC request fails
        /// with the hash algorithm message.
        /// </summary>
        public override HashAlgorithm CreateHmacAlgorithm(string a) {
            return CreateHashAlgorithm(a);
        }
        public override HashAlgorithm CreateHashAlgorithm(string a) {
            throw new CryptographicException("Could not create hash algorithm: \"" + a + "\" not supported.");
        }
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string a) {
            throw new CryptographicException("Could not create keyed hash algorithm: \"" + a + "\" not supported.");
        }
    }
}

namespace Asn1Codec {
    /// <summary>
    /// Wraps a provider object created from a type name and forwards each CryptoProvider call to a
    /// public method on it, found by reflection. Calls use method names such as
    /// "getHashAlgorithms", capitalized to "GetHashAlgorithms" before lookup. The HMAC list and
    /// HMAC creation fall back to the plain hash methods when the wrapped object lacks or rejects
    /// the TLS variants.
    /// </summary>
    internal sealed class ReflectedCryptoProvider : CryptoProvider {
        private string providerName = "";
        /// <summary>
        /// Upper-cases only the first character with the invariant culture and leaves the rest as
        /// given. For example, "getTLSHashAlgorithm" becomes "GetTLSHashAlgorithm". A name that
        /// already starts with an upper-case letter is returned unchanged.
        /// </summary>
        private static string Capitalize(string a) {
            char b = a[0];
            if (!(char.IsUpper(b))) {
                a = char.ToUpper(b, CultureInfo.InvariantCulture) + a.Substring(1);
            }
            return a;
        }
        private Object provider = null;
        /// <summary>
        /// The string is resolved with Type.GetType and handed to CryptoProvider.CreateInstance.
        /// The same string is kept as the name this provider reports.
        /// </summary>
        public ReflectedCryptoProvider (string a) {
            this.provider = CryptoProvider.CreateInstance(Type.GetType(a));
            providerName = a;
        }
        /// <summary>
        /// The lookup signature is built from the runtime types of the arguments. A null argument
        /// array means an empty signature, which selects the parameterless overload. For example, a
        /// single string argument looks up Method(string). Everything runs inside the try, so a
        /// missing method, a null argument, or an exception from the invoked method itself all
        /// surface as the same CryptographicException.
        /// </summary>
        private static object InvokeMethod(object a, string b, object[] c) {
            try {
                b = ReflectedCryptoProvider.Capitalize(b);
                Type[] d = new Type[] {
                    };
                bool e = !(c == null);
                if (e) {
                    d = new Type[c.Length];
                    int f = 0;
                    while (f < c.Length) {
                        d[f] = c[f].GetType();
                        f++;
                    }
                }
                Type at = a.GetType();
                // GetMethod returns null when no public method has this name and signature. The
                // Invoke call on null then throws, and the catch below turns that into the
                // method-does-not-exist error.
                System.Reflection.MethodInfo au = at.GetMethod(b, d);
                return au.Invoke(a, c);
            } catch (Exception ) {
                throw new CryptographicException("Could not call method \"" + b + "\": method does not exist.");
            }
        }
        /// <summary>
        /// Calls a one-string-argument factory method. Any failure is rethrown with the kind and
        /// requested name, followed by the text ErrorCodeException.GetFullMessage gives for the
        /// caught exception. That exception is usually the CryptographicException from
        /// InvokeMethod.
        /// </summary>
        private static object InvokeFactory(object a, string b, string c, string kind) {
            try {
                return InvokeMethod(a, b, new object[] {
                    c
                    });
            } catch (Exception d) {
                throw new CryptographicException("Could not create instance of " + kind + " \"" + c + "\": " + ErrorCodeException.GetFullMessage(d));
            }
        }
        public override string GetProviderName() {
            return providerName;
        }
        public override IList ListAsymmetricAlgorithms() {
            return (IList)InvokeMethod(this.provider, "getAsymmetricAlgorithms", null);
        }
        public override IList ListHashAlgorithms() {
            return (IList)InvokeMethod(this.provider, "getHashAlgorithms", null);
        }
        /// <summary>
        /// A wrapped provider without GetTLSHashAlgorithms makes InvokeMethod throw
        /// CryptographicException, and the plain hash list is returned instead.
        /// </summary>
        public override IList ListHmacAlgorithms() {
            try {
                return (IList)InvokeMethod(this.provider, "getTLSHashAlgorithms", null);
            } catch (CryptographicException ) {
                return ListHashAlgorithms();
            }
        }
        public override IList ListKeyedHashAlgorithms() {
            return (IList)InvokeMethod(this.provider, "getKeyedHashAlgorithms", null);
        }
        public override IList ListRandomNumberGenerators() {
            return (IList)InvokeMethod(this.provider, "getRandomNumberGenerators", null);
        }
        public override IList ListSymmetricAlgorithms() {
            return (IList)InvokeMethod(this.provider, "getSymmetricAlgorithms", null);
        }
        public override AsymmetricAlgorithm CreateAsymmetricAlgorithm(string a) {
            return (AsymmetricAlgorithm)InvokeFactory(this.provider, "getAsymmetricAlgorithm", a, "asymmetric algorithm");
        }
        public override HashAlgorithm CreateHashAlgorithm(string a) {
            return (HashAlgorithm)InvokeFactory(this.provider, "getHashAlgorithm", a, "hash algorithm");
        }
        /// <summary>
        /// InvokeFactory throws CryptographicException for any failure, so the fallback to the
        /// plain hash factory runs both when GetTLSHashAlgorithm is missing and when it exists but
        /// fails for this name.
        /// </summary>
        public override HashAlgorithm CreateHmacAlgorithm(string a) {
            try {
                return (HashAlgorithm)InvokeFactory(this.provider, "getTLSHashAlgorithm", a, "tls hash algorithm");
            } catch (CryptographicException ) {
                return CreateHashAlgorithm(a);
            }
        }
        public override KeyedHashAlgorithm CreateKeyedHashAlgorithm(string a) {
            return (KeyedHashAlgorithm)InvokeFactory(this.provider, "getKeyedHashAlgorithm", a, "keyed hash algorithm");
        }
        public override RandomNumberGenerator CreateRandomNumberGenerator(string a) {
            return (RandomNumberGenerator)InvokeFactory(this.provider, "getRandomNumberGenerator", a, "random number generator");
        }
        public override SymmetricAlgorithm CreateSymmetricAlgorithm(string a) {
            return (SymmetricAlgorithm)InvokeFactory(this.provider, "getSymmetricAlgorithm", a, "symmetric algorithm");
        }
    }
}
