/*
 * Static helpers that put cipher, hash, HMAC, random, signature, public-key encryption, key
 * derivation and key agreement calls behind one API. Most methods ask
 * CryptoProvider.GetDefaultProvider for a fresh algorithm object on each call, so changing the
 * default provider changes what every later call uses. Keys arrive as plain objects
 * (RSAParameters, DSAParameters or CurveKeyPair), and the sign, verify, encrypt and decrypt
 * methods choose a code path by the key's runtime type. When the provider returns a framework CSP
 * class, key parameters are first padded to fixed lengths. Small DER helpers parse an RSA public
 * key and build a two-integer sequence.
 */
using System;
using System.Security.Cryptography;

namespace Asn1Codec {
    internal sealed class CryptoUtil {
        /// <summary>
        /// Group 1 captures the base cipher name; the optional groups after it absorb key size,
        /// -ede and -cbc/-ecb suffixes. For example, aes256-cbc yields aes in group 1.
        /// </summary>
        private static PatternMatcher symmetricAlgorithmPattern = new PatternMatcher("((?:3|triple)?des|aes-gcm$|aes-ccm$|aes|rijndael|rc2|cast5|cast128|(?:blow|two)fish|rc4|chacha20-poly1305|chacha20|idea|salsa20|arcfour|(?:xx|x)?tea)((?<=aes)128|192|256)?((?<=arcfour)[128|256])?(?:(?<=(?:3|triple)des)-ede)?(?:-(cbc|ecb))?", 4);

        /// <summary>
        /// Casting to unsigned makes the shift logical, so zeros come in from the left. For
        /// example, -8 (0xFFFFFFF8) shifted by 1 gives 0x7FFFFFFC, which is 2147483644.
        /// </summary>
        public static int ShiftRightUnsigned(int value, int count) {
            return (int) (((uint) value) >> count);
        }

        public static long ShiftRightUnsigned(long value, int count) {
            return (long) (((ulong) value) >> count);
        }

        public static void SetCipherMode(SymmetricAlgorithm algorithm, CipherMode mode) {
            algorithm.Mode = mode;
        }

        public static void SetPaddingMode(SymmetricAlgorithm algorithm, PaddingMode padding) {
            algorithm.Padding = padding;
        }

        /// <summary>
        /// A CipherBase takes the IV through its own r method rather than through the IV property;
        /// any other SymmetricAlgorithm uses the property.
        /// </summary>
        public static void SetIV(SymmetricAlgorithm algorithm, byte[] iv) {
            if (algorithm is CipherBase) {
                ((CipherBase) algorithm).r(iv);
            }
            else {
                algorithm.IV = iv;
            }
        }

        /// <summary>
        /// Same split as SetIV: a CipherBase takes the key through T, and any other algorithm uses
        /// the Key property.
        /// </summary>
        public static void SetKey(SymmetricAlgorithm algorithm, byte[] key) {
            if (algorithm is CipherBase) {
                ((CipherBase) algorithm).T(key);
            }
            else {
                algorithm.Key = key;
            }
        }

        public static byte[] GetKey(SymmetricAlgorithm algorithm) {
            return algorithm.Key;
        }

        public static void SetKeySize(SymmetricAlgorithm algorithm, int keySize) {
            algorithm.KeySize = keySize;
        }

        public static void SetAsymmetricKeySize(AsymmetricAlgorithm algorithm, int keySize) {
            algorithm.KeySize = keySize;
        }

        /// <summary>
        /// Returns the boxed parameter object of whichever supported class the algorithm is. An
        /// unrecognised class throws CryptographicException.
        /// </summary>
        public static object ExportAsymmetricParameters(AsymmetricAlgorithm algorithm, bool includePrivate) {
            if (algorithm is RSACryptoServiceProvider) {
                return ((RSACryptoServiceProvider) algorithm).ExportParameters(includePrivate);
            }

            if (algorithm is DSACryptoServiceProvider) {
                return ((DSACryptoServiceProvider) algorithm).ExportParameters(includePrivate);
            }

            if (algorithm is ExtendedRsaProvider) {
                return ((ExtendedRsaProvider) algorithm).ExportParameters(includePrivate);
            }

            if (algorithm is DsaSignatureProvider) {
                return ((DsaSignatureProvider) algorithm).ExportParameters(includePrivate);
            }

            if (algorithm is ElGamalCipher) {
                return ((ElGamalCipher) algorithm).ExportParameters(includePrivate);
            }

            if (algorithm is EcKeyAlgorithm) {
                return ((EcKeyAlgorithm) algorithm).I(includePrivate);
            }

            throw new CryptographicException("Invalid asymmetric algorithm");
        }

        public static int GetHashSize(HashAlgorithm algorithm) {
            return algorithm.HashSize;
        }

        /// <summary>
        /// Names are tested in order through TextUtil.W. A name that matches none of the listed
        /// spellings returns -1, so callers must treat negative results as unknown.
        /// </summary>
        public static int GetHashBitSize(string hashName) {
            if (TextUtil.W(hashName, "sha1")) {
                return 160;
            }

            if (TextUtil.W(hashName, "sha256") || TextUtil.W(hashName, "sha-256")) {
                return 256;
            }

            if (TextUtil.W(hashName, "sha224") || TextUtil.W(hashName, "sha-224")) {
                return 224;
            }

            if (TextUtil.W(hashName, "sha384") || TextUtil.W(hashName, "sha-384")) {
                return 384;
            }

            return TextUtil.W(hashName, "sha512") || TextUtil.W(hashName, "sha-512") ? 512 : TextUtil.W(hashName, "md5") ? 128 : -1;
        }

        public static byte[] GetHashValue(HashAlgorithm algorithm) {
            return algorithm.Hash;
        }

        public static void SetHmacKey(KeyedHashAlgorithm algorithm, byte[] key) {
            algorithm.Key = key;
        }

        /// <summary>
        /// Only the captured base name reaches the provider, so size and mode suffixes in name
        /// never affect which class is created. A name the pattern does not match throws.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithm(string name) {
            RegexReplacer match = symmetricAlgorithmPattern.I(name);
            if (match.HasMatches()) {
                return CryptoProvider.GetDefaultProvider().CreateSymmetricAlgorithm(match.GetGroupValue(1));
            }

            throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
        }

        /// <summary>
        /// Builds a new provider of the given type for this one call; the process-wide default
        /// provider is neither used nor changed.
        /// </summary>
        public static SymmetricAlgorithm CreateSymmetricAlgorithmForMode(string name, int providerType) {
            RegexReplacer match = symmetricAlgorithmPattern.I(name);
            if (match.HasMatches()) {
                return CryptoProvider.CreateProvider(providerType).CreateSymmetricAlgorithm(match.GetGroupValue(1));
            }

            throw new CryptographicException("Symmetric algorithm \"" + name + "\" is not supported.");
        }

        public static RandomNumberGenerator CreateRandomNumberGenerator() {
            // When SecurityProviderBase.RngAlgorithm is 2, the provider is asked for hash_drbg;
            // any other setting asks for RNG.
            return CryptoProvider.GetDefaultProvider().CreateRandomNumberGenerator(SecurityProviderBase.RngAlgorithm == 2 ? "hash_drbg" : "RNG");
        }

        /// <summary>
        /// Returns null instead of throwing when the provider raises CryptographicException. Other
        /// exception types still propagate.
        /// </summary>
        public static RandomNumberGenerator TryCreateRandomNumberGenerator() {
            RandomNumberGenerator generator = null;
            try {
                generator = CryptoUtil.CreateRandomNumberGenerator();
            } catch (CryptographicException) {
            }

            return generator;
        }

        public static HashAlgorithm CreateHashAlgorithm(string name) {
            return CryptoProvider.GetDefaultProvider().CreateHashAlgorithm(name);
        }

        public static HashAlgorithm CreateHmacAlgorithm(string name) {
            return CryptoProvider.GetDefaultProvider().CreateHmacAlgorithm(name);
        }

        /// <summary>
        /// Creates a new hash object from the default provider on each call, so nothing carries
        /// over between calls.
        /// </summary>
        public static byte[] ComputeHashSegment(string hashName, byte[] data, int offset, int count) {
            return CryptoUtil.CreateHashAlgorithm(hashName).ComputeHash(data, offset, count);
        }

        public static byte[] ComputeHashOf(string hashName, byte[] data) {
            return CryptoUtil.ComputeHashSegment(hashName, data, 0, data.Length);
        }

        public static KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name) {
            return CryptoProvider.GetDefaultProvider().CreateKeyedHashAlgorithm(name);
        }

        /// <summary>
        /// true selects provider type 2 and false type 1, in a provider built just for this call.
        /// </summary>
        public static KeyedHashAlgorithm CreateKeyedHashAlgorithmForMode(string name, bool fips) {
            return CryptoProvider.CreateProvider(fips ? 2 : 1).CreateKeyedHashAlgorithm(name);
        }

        public static byte[] ComputeHmac(string hashName, byte[] key, byte[] data) {
            return CryptoUtil.ComputeHmacSegment(hashName, key, data, 0, data.Length);
        }

        /// <summary>
        /// The key must be assigned before ComputeHash, because the keyed hash uses whatever key it
        /// holds at that moment.
        /// </summary>
        public static byte[] ComputeHmacSegment(string hashName, byte[] key, byte[] data, int offset, int count) {
            KeyedHashAlgorithm keyedHashAlgorithm = CryptoUtil.CreateKeyedHashAlgorithm(hashName);
            CryptoUtil.SetHmacKey(keyedHashAlgorithm, key);
            return keyedHashAlgorithm.ComputeHash(data, offset, count);
        }

        public static AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name) {
            return CryptoProvider.GetDefaultProvider().CreateAsymmetricAlgorithm(name);
        }

        public static byte[] GenerateRandomBytes(int count) {
            byte[] buffer = new byte[count];
            CryptoUtil.FillRandomSegment(buffer, 0, count);
            return buffer;
        }

        public static void FillRandomBytes(byte[] buffer) {
            CryptoUtil.FillRandomSegment(buffer, 0, buffer.Length);
        }

        public static void FillRandomBytesWith(RandomNumberGenerator generator, byte[] buffer) {
            CryptoUtil.FillBufferWithRandom(generator, buffer, 0, buffer.Length);
        }

        public static void FillRandomSegment(byte[] buffer, int offset, int count) {
            // Creates a new generator on every call instead of reusing one.
            CryptoUtil.FillBufferWithRandom(CryptoUtil.TryCreateRandomNumberGenerator(), buffer, offset, count);
        }

        /// <summary>
        /// count is clamped to the room left after offset. For example, a 10-byte buffer with
        /// offset 6 and count 8 receives 4 random bytes at indexes 6 to 9. The bytes are generated
        /// into a temporary array and then copied in.
        /// </summary>
        public static void FillBufferWithRandom(RandomNumberGenerator generator, byte[] buffer, int offset, int count) {
            count = Math.Min(count, buffer.Length - offset);
            byte[] data = new byte[count];
            generator.GetBytes(data);
            Array.Copy(data, 0, buffer, offset, count);
        }

        public static byte[] SignData(object key, byte[] data, string hashName) {
            return CryptoUtil.SignDataWithHash(key, data, hashName, false);
        }

        /// <summary>
        /// An Edwards-curve key whose hashName TextUtil.ky accepts is signed over the raw data by
        /// EdDSA, with no pre-hash. Every other key hashes data with hashName and signs that hash.
        /// </summary>
        public static byte[] SignDataWithHash(object key, byte[] data, string hashName, bool usePss) {
            if (key is CurveKeyPair) {
                CurveKeyPair curveKey = (CurveKeyPair) key;
                if (curveKey.IsEdwardsCurve() && TextUtil.ky(hashName)) {
                    EcKeyAlgorithm ecAlgorithm = (EcKeyAlgorithm) CryptoUtil.CreateAsymmetricAlgorithm("EdDSA");
                    // q(false) is called before N loads the key; the same order is used for
                    // Edwards verification below.
                    ecAlgorithm.q(false);
                    ecAlgorithm.N(curveKey);
                    return ecAlgorithm.p(data);
                }
            }

            HashAlgorithm hashAlgorithm = CryptoUtil.CreateHashAlgorithm(hashName);
            return CryptoUtil.SignHashInternal(key, hashAlgorithm.ComputeHash(data), hashName, usePss);
        }

        public static byte[] SignHash(object key, byte[] hash, string hashName) {
            return CryptoUtil.SignHashInternal(key, hash, hashName, false);
        }

        /// <summary>
        /// Passes hashName as the MGF hash and -1 as the salt length; useHashName is always true
        /// here.
        /// </summary>
        public static byte[] SignHashInternal(object key, byte[] hash, string hashName, bool usePss) {
            return CryptoUtil.SignHashCore(key, hash, hashName, usePss, hashName, -1, false, true);
        }

        public static byte[] SignHashWithOptions(object key, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool plainFormat) {
            return CryptoUtil.SignHashCore(key, hash, hashName, usePss, mgfHashName, saltLength, plainFormat, true);
        }

        /// <summary>
        /// The branch is chosen by the key's runtime type: RSAParameters, then DSAParameters, then
        /// CurveKeyPair. Any other key type throws, with the key's ToString in the message.
        /// </summary>
        public static byte[] SignHashCore(object key, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool plainFormat, bool useHashName) {
            if (key is RSAParameters) {
                AsymmetricAlgorithm asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("RSA");
                if (asymmetricAlgorithm is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider rSACryptoServiceProvider =
                        (RSACryptoServiceProvider) asymmetricAlgorithm;
                    RSAParameters parameters = (RSAParameters) key;
                    // The key is a boxed struct, so unboxing makes a local copy; padding the copy
                    // leaves the caller's parameters unchanged.
                    CryptoUtil.NormalizeRsaParameters(ref parameters);
                    rSACryptoServiceProvider.ImportParameters(parameters);
                    // On this CSP path, only hash and hashName are used; usePss, mgfHashName,
                    // saltLength and plainFormat do not affect the result.
                    return rSACryptoServiceProvider.SignHash(hash, hashName);
                }

                // If the provider's RSA object is not an RSACryptoServiceProvider, it must be an
                // ExtendedRsaProvider, or this cast throws InvalidCastException.
                ExtendedRsaProvider rsaProvider = (ExtendedRsaProvider) asymmetricAlgorithm;
                rsaProvider.ImportParameters((RSAParameters) key);
                // useHashName picks between G, which also receives hashName, and l, which does
                // not.
                if (useHashName) {
                    return rsaProvider.G(hash, hashName, usePss, mgfHashName, saltLength);
                }

                return rsaProvider.l(hash, usePss, mgfHashName, saltLength);
            }

            if (key is DSAParameters) {
                AsymmetricAlgorithm asymmetricAlgorithm2 = CryptoUtil.CreateAsymmetricAlgorithm("DSA");
                if (asymmetricAlgorithm2 is DSACryptoServiceProvider) {
                    DSAParameters dSAParameters = (DSAParameters) key;
                    DSACryptoServiceProvider dSACryptoServiceProvider = (DSACryptoServiceProvider) asymmetricAlgorithm2;
                    CryptoUtil.NormalizeDsaParameters(ref dSAParameters);
                    dSACryptoServiceProvider.ImportParameters(dSAParameters);
                    return dSACryptoServiceProvider.SignHash(hash, hashName);
                }

                DsaSignatureProvider dsaProvider = (DsaSignatureProvider) asymmetricAlgorithm2;
                dsaProvider.ImportParameters((DSAParameters) key);
                // plainFormat only reaches the managed DsaSignatureProvider, which is told
                // SetSignatureFormat(1); the CSP branch above never sees it.
                if (plainFormat) {
                    dsaProvider.SetSignatureFormat(1);
                }

                return dsaProvider.SignHashWithAlgorithm(hash, hashName);
            }

            if (key is CurveKeyPair) {
                CurveKeyPair curveKey = (CurveKeyPair) key;
                EcKeyAlgorithm ecAlgorithm;
                if (curveKey.IsEdwardsCurve()) {
                    ecAlgorithm = (EcKeyAlgorithm) CryptoUtil.CreateAsymmetricAlgorithm("EdDSA");
                }
                else {
                    ecAlgorithm = (EcKeyAlgorithm) CryptoUtil.CreateAsymmetricAlgorithm("ECDSA");
                }

                ecAlgorithm.N(curveKey);
                // As in the DSA branch, plainFormat becomes D(1) on the curve algorithm before R
                // signs the hash.
                if (plainFormat) {
                    ecAlgorithm.D(1);
                }

                return ecAlgorithm.R(hash);
            }

            throw new CryptographicException("Cannot use \"" + key.ToString() + "\" algorithm for data signing.");
        }

        public static bool VerifyData(object key, byte[] signature, byte[] data, string hashName) {
            return CryptoUtil.VerifyDataInternal(key, signature, data, hashName, false);
        }

        /// <summary>
        /// Any CryptographicException raised while building, loading or verifying makes the result
        /// false. Other exception types propagate to the caller.
        /// </summary>
        public static bool VerifyDataInternal(object key, byte[] signature, byte[] data, string hashName, bool usePss) {
            try {
                if (key is CurveKeyPair) {
                    CurveKeyPair curveKey = (CurveKeyPair) key;
                    if (curveKey.IsEdwardsCurve() && TextUtil.ky(hashName)) {
                        EcKeyAlgorithm ecAlgorithm = (EcKeyAlgorithm) CryptoUtil.CreateAsymmetricAlgorithm("EdDSA");
                        ecAlgorithm.q(false);
                        ecAlgorithm.N(curveKey);
                        return ecAlgorithm.y(data, signature);
                    }
                }

                HashAlgorithm hashAlgorithm = CryptoUtil.CreateHashAlgorithm(hashName);
                return CryptoUtil.VerifyHashWithOptions(key, signature, hashAlgorithm.ComputeHash(data), hashName, usePss, hashName, -1);
            }
            catch (CryptographicException) {
            }

            return false;
        }

        public static bool VerifyHash(object key, byte[] signature, byte[] hash, string hashName) {
            return CryptoUtil.VerifyHashCore(key, signature, hash, hashName, false, hashName, -1, true);
        }

        public static bool VerifyHashWithOptions(object key, byte[] signature, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength) {
            return CryptoUtil.VerifyHashCore(key, signature, hash, hashName, usePss, mgfHashName, saltLength, true);
        }

        /// <summary>
        /// RSA keys and curve keys are recognised first; every other key is unboxed as
        /// DSAParameters. A key of some other type causes an InvalidCastException, which the catch
        /// below does not absorb.
        /// </summary>
        public static bool VerifyHashCore(object key, byte[] signature, byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength, bool useHashName) {
            try {
                if (key is RSAParameters) {
                    AsymmetricAlgorithm asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("RSA");
                    if (asymmetricAlgorithm is RSACryptoServiceProvider) {
                        RSACryptoServiceProvider rSACryptoServiceProvider =
                            (RSACryptoServiceProvider) asymmetricAlgorithm;
                        RSAParameters parameters = (RSAParameters) key;
                        CryptoUtil.NormalizeRsaParameters(ref parameters);
                        rSACryptoServiceProvider.ImportParameters(parameters);
                        return rSACryptoServiceProvider.VerifyHash(hash, hashName, signature);
                    }

                    ExtendedRsaProvider rsaProvider = (ExtendedRsaProvider) asymmetricAlgorithm;
                    rsaProvider.ImportParameters((RSAParameters) key);
                    // All the options go to q, including useHashName; the CSP branch above uses
                    // only hash, hashName and signature.
                    return rsaProvider.q(hash, hashName, signature, usePss, mgfHashName, saltLength, useHashName);
                }

                if (key is CurveKeyPair) {
                    AsymmetricAlgorithm asymmetricAlgorithm2 = CryptoUtil.CreateAsymmetricAlgorithm(((CurveKeyPair) key).IsEdwardsCurve() ? "EdDSA" : "ECDSA");
                    EcKeyAlgorithm ecAlgorithm = (EcKeyAlgorithm) asymmetricAlgorithm2;
                    ecAlgorithm.N((CurveKeyPair) key);
                    return ecAlgorithm.P(hash, signature);
                }

                AsymmetricAlgorithm asymmetricAlgorithm3 = CryptoUtil.CreateAsymmetricAlgorithm("DSA");
                if (asymmetricAlgorithm3 is DSACryptoServiceProvider) {
                    DSAParameters dSAParameters = (DSAParameters) key;
                    DSACryptoServiceProvider dSACryptoServiceProvider = (DSACryptoServiceProvider) asymmetricAlgorithm3;
                    CryptoUtil.NormalizeDsaParameters(ref dSAParameters);
                    dSACryptoServiceProvider.ImportParameters(dSAParameters);
                    return dSACryptoServiceProvider.VerifyHash(hash, hashName, signature);
                }

                DsaSignatureProvider dsaProvider = (DsaSignatureProvider) asymmetricAlgorithm3;
                dsaProvider.ImportParameters((DSAParameters) key);
                return dsaProvider.VerifyHashWithAlgorithm(hash, hashName, signature);
            }
            catch (CryptographicException) {
            }

            return false;
        }

        /// <summary>
        /// Passes null for label, options and hashName, so the provider's defaults for those apply.
        /// </summary>
        public static byte[] Encrypt(object key, byte[] data, bool useOaep) {
            return CryptoUtil.EncryptWithOptions(key, data, useOaep, null, null, null);
        }

        /// <summary>
        /// Only RSA keys can encrypt. A DSA key is named in the error message, and any other key
        /// type is reported as UNKNOWN.
        /// </summary>
        public static byte[] EncryptWithOptions(object key, byte[] data, bool useOaep, byte[] label, object options, string hashName) {
            string algorithmName = "UNKNOWN";
            if (key is RSAParameters) {
                algorithmName = "RSA";
                AsymmetricAlgorithm asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm(algorithmName);
                if (asymmetricAlgorithm is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider rSACryptoServiceProvider = (RSACryptoServiceProvider) asymmetricAlgorithm;
                    RSAParameters parameters = (RSAParameters) key;
                    CryptoUtil.NormalizeRsaParameters(ref parameters);
                    rSACryptoServiceProvider.ImportParameters(parameters);
                    // The CSP path ignores label, options and hashName; only the
                    // ExtendedRsaProvider path below receives them.
                    return rSACryptoServiceProvider.Encrypt(data, useOaep);
                }

                ExtendedRsaProvider rsaProvider = (ExtendedRsaProvider) asymmetricAlgorithm;
                rsaProvider.ImportParameters((RSAParameters) key);
                return rsaProvider.t(data, useOaep, label, options, hashName);
            }

            if (key is DSAParameters) {
                algorithmName = "DSA";
            }

            throw new CryptographicException("Algorithm \"" + algorithmName + "\" cannot be used to for public-key data encryption.");
        }

        public static byte[] Decrypt(object key, byte[] data, bool useOaep) {
            return CryptoUtil.DecryptWithOptions(key, data, useOaep, (byte[]) null, (object) null, (string) null);
        }

        /// <summary>
        /// Mirrors EncryptWithOptions: the same type checks, the same CSP padding step, and D
        /// instead of t on the managed RSA path.
        /// </summary>
        public static byte[] DecryptWithOptions(object key, byte[] data, bool useOaep, byte[] label, object options, string hashName) {
            string algorithmName = "UNKNOWN";
            if (key is RSAParameters) {
                algorithmName = "RSA";
                AsymmetricAlgorithm asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm(algorithmName);
                if (asymmetricAlgorithm is RSACryptoServiceProvider) {
                    RSACryptoServiceProvider rSACryptoServiceProvider = (RSACryptoServiceProvider) asymmetricAlgorithm;
                    RSAParameters parameters = (RSAParameters) key;
                    CryptoUtil.NormalizeRsaParameters(ref parameters);
                    rSACryptoServiceProvider.ImportParameters(parameters);
                    return rSACryptoServiceProvider.Decrypt(data, useOaep);
                }

                ExtendedRsaProvider rsaProvider = (ExtendedRsaProvider) asymmetricAlgorithm;
                rsaProvider.ImportParameters((RSAParameters) key);
                return rsaProvider.D(data, useOaep, label, options, hashName);
            }

            if (key is DSAParameters) {
                algorithmName = "DSA";
            }

            throw new CryptographicException("Algorithm \"" + algorithmName + "\" cannot be used to for public-key data decryption.");
        }

        /// <summary>
        /// The public method takes password before salt, and the private one takes salt before
        /// password; the swap is made here. keyLength is in bytes.
        /// </summary>
        public static byte[] DeriveKey(int iterations, string hashName, byte[] password, byte[] salt, int keyLength) {
            return CryptoUtil.DeriveKeyWithPbkdf2(iterations, hashName, salt, password, keyLength);
        }

        private static byte[] DeriveKeyWithPbkdf2(int iterations, string hashName, byte[] salt, byte[] password, int keyLength) {
            Pbkdf2Generator generator = new Pbkdf2Generator();
            generator.SetHashName(hashName);
            // The generator takes a size in bits: a 32-byte keyLength becomes 256 bits.
            generator.SetKeyBits(keyLength * 8);
            generator.SetSalt(salt);
            generator.SetIterations(iterations);
            generator.SetPassword(password);
            return generator.DeriveKey();
        }

        /// <summary>
        /// Throws if privateKey is null or if the two keys carry different AlgorithmId values.
        /// </summary>
        public static byte[] ComputeKeyAgreement(CurveKeyPair privateKey, CurveKeyPair publicKey) {
            if (privateKey == null) {
                throw new CryptographicException("Private key is missing. Should not happen.");
            }

            if (privateKey.AlgorithmId != publicKey.AlgorithmId) {
                throw new CryptographicException("Not on the same curve. Should not happen.");
            }

            // With SecurityProviderBase.UseFipsCompliantApi set, the secret comes from an
            // EcKeyAlgorithm instance set up with q(true). Otherwise the static u is called
            // directly.
            if (SecurityProviderBase.UseFipsCompliantApi) {
                EcKeyAlgorithm ecAlgorithm = new EcKeyAlgorithm();
                ecAlgorithm.q(true);
                ecAlgorithm.N(privateKey);
                return ecAlgorithm.P(publicKey, 99, (byte[]) null, (byte[]) null, (byte[]) null);
            }

            // Weierstrass-curve keys pass SecretKey; all other curves pass PrivateKey.
            return EcKeyAlgorithm.u(privateKey.IsWeierstrassCurve() ? privateKey.SecretKey : privateKey.PrivateKey, publicKey, false);
        }

        public static object GenerateEcdhPublicKey(int curve) {
            AsymmetricAlgorithm asymmetricAlgorithm = CryptoUtil.CreateAsymmetricAlgorithm("ecdh");
            EcKeyAlgorithm ecAlgorithm = (EcKeyAlgorithm) asymmetricAlgorithm;
            ecAlgorithm.q(false);
            ecAlgorithm.h(curve);
            // The result is what ExportAsymmetricParameters would return for this algorithm with
            // includePrivate set to true.
            return ecAlgorithm.I(true);
        }

        public static byte[] ExportBigNumberBytes(BigNumber value) {
            return CryptoUtil.StripLeadingZero(value.F());
        }

        /// <summary>
        /// Drops exactly one leading zero byte. For example, {0x00, 0x80, 0x01} becomes {0x80,
        /// 0x01}, while {0x00, 0x00, 0x01} keeps one zero. An empty array throws on data[0].
        /// </summary>
        public static byte[] StripLeadingZero(byte[] data) {
            if (data[0] == 0) {
                byte[] trimmed = new byte[data.Length - 1];
                Array.Copy(data, 1, trimmed, 0, trimmed.Length);
                data = trimmed;
            }

            return data;
        }

        /// <summary>
        /// The size is the bit length of P plus 8, rounded down to a multiple of 64. For example, a
        /// 129-byte P gives (1032 + 8) / 64 = 16, times 64, which is 1024 bits; P is then cut to
        /// 128 bytes. A 127-byte P also gives 1024 bits and is zero-padded to 128 bytes.
        /// </summary>
        public static void NormalizeDsaParameters(ref DSAParameters parameters) {
            int keySizeMaybe = (((parameters.P.Length * 8) + 8) / 64) * 64;
            parameters.Y = CryptoUtil.PadBytes(keySizeMaybe / 8, parameters.Y);
            parameters.G = CryptoUtil.PadBytes(keySizeMaybe / 8, parameters.G);
            parameters.P = CryptoUtil.PadBytes(keySizeMaybe / 8, parameters.P);
            int keySize;
            // Q and X take 20 bytes below 2048 bits and 32 bytes from 3072 bits up. Between those
            // sizes, a Q of 31 to 33 bytes gives 32 bytes, and any other Q length gives 28 bytes.
            if (keySizeMaybe < 2048) {
                keySize = 160;
            }
            else if (keySizeMaybe < 3072) {
                keySize = (parameters.Q.Length > 33) || (parameters.Q.Length < 31) ? 224 : 256;
            }
            else {
                keySize = 256;
            }

            parameters.Q = CryptoUtil.PadBytes(keySize / 8, parameters.Q);
            parameters.X = CryptoUtil.PadBytes(keySize / 8, parameters.X);
        }

        /// <summary>
        /// A null Modulus leaves the structure unchanged. Exponent is never resized.
        /// </summary>
        public static void NormalizeRsaParameters(ref RSAParameters parameters) {
            if (parameters.Modulus == null) {
                return;
            }

            // The modulus byte count is rounded to a multiple of 8: a remainder below 4 rounds
            // down, and a remainder of 4 or more rounds up. For example, 257 bytes gives 256 bytes
            // (2048 bits), and 255 bytes also gives 256 bytes.
            int bits = ((parameters.Modulus.Length - (parameters.Modulus.Length % 8)) +
                     ((parameters.Modulus.Length % 8) < 4 ? 0 : 8)) * 8;
            parameters.Modulus = CryptoUtil.PadBytes(bits / 8, parameters.Modulus);
            // D is sized to the full modulus; the CRT values below get half of it, for example 128
            // bytes for a 2048-bit key. Null fields stay null.
            parameters.D = CryptoUtil.PadBytes(bits / 8, parameters.D);
            parameters.P = CryptoUtil.PadBytes(bits / 16, parameters.P);
            parameters.Q = CryptoUtil.PadBytes(bits / 16, parameters.Q);
            parameters.DQ = CryptoUtil.PadBytes(bits / 16, parameters.DQ);
            parameters.InverseQ = CryptoUtil.PadBytes(bits / 16, parameters.InverseQ);
            parameters.DP = CryptoUtil.PadBytes(bits / 16, parameters.DP);
        }

        /// <summary>
        /// Returns data at exactly length bytes: shorter input gets leading zeros, and longer input
        /// loses its leading bytes whatever their values. For example, length 4 with {1, 2} gives
        /// {0, 0, 1, 2}, and length 2 with {0, 1, 2} gives {1, 2}. A matching length returns the
        /// same array.
        /// </summary>
        public static byte[] PadBytes(int length, byte[] data) {
            if (data == null) {
                return null;
            }

            int difference = length - data.Length;
            if (difference != 0) {
                byte[] result = new byte[data.Length + difference];
                if (difference > 0) {
                    Array.Copy(data, 0, result, difference, data.Length);
                }
                else {
                    Array.Copy(data, -difference, result, 0, result.Length);
                }

                return result;
            }

            return data;
        }

        public static int GetMinKeySize(KeySizes sizes) {
            return sizes.MinSize;
        }

        public static int GetMaxKeySize(KeySizes sizes) {
            return sizes.MaxSize;
        }

        public static int GetSkipKeySize(KeySizes sizes) {
            return sizes.SkipSize;
        }

        /// <summary>
        /// A size is legal if any entry contains it within its min and max and on its step. A step
        /// of 0 allows only the minimum. For example, with 128 to 256 step 64, the size 192 passes
        /// and 160 fails. An empty array always returns false.
        /// </summary>
        public static bool IsValidKeySize(KeySizes[] legalSizes, int keySize) {
            for (int index = 0; index < legalSizes.Length; index++) {
                KeySizes keySizes = legalSizes[index];
                if (keySize >= CryptoUtil.GetMinKeySize(keySizes) && keySize <= CryptoUtil.GetMaxKeySize(keySizes) && (CryptoUtil.GetSkipKeySize(keySizes) == 0 ? keySize == CryptoUtil.GetMinKeySize(keySizes) : ((keySize - CryptoUtil.GetMinKeySize(keySizes)) % CryptoUtil.GetSkipKeySize(keySizes)) == 0)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always throws. The message uses the smallest minimum and largest maximum over all
        /// entries, and the step of the first entry whose step is not 0. For example, {128 to 256
        /// step 64} and {512 to 512 step 0} report a multiple of 64 between 128 and 512.
        /// </summary>
        public static void ThrowInvalidKeySize(KeySizes[] legalSizes) {
            int minSize = 0;
            int maxSize = 0;
            int skipSize = 0;
            for (int index = 0; index < legalSizes.Length; index++) {
                KeySizes keySizes = legalSizes[index];
                if (minSize == 0 || CryptoUtil.GetMinKeySize(keySizes) < minSize) {
                    minSize = CryptoUtil.GetMinKeySize(keySizes);
                }

                if (maxSize == 0 || CryptoUtil.GetMaxKeySize(keySizes) > maxSize) {
                    maxSize = CryptoUtil.GetMaxKeySize(keySizes);
                }

                if (skipSize == 0) {
                    skipSize = CryptoUtil.GetSkipKeySize(keySizes);
                }
            }

            throw new CryptographicException("Invalid key size: must be a multiple of " + skipSize + " bits between " +
                                             minSize + " and " + maxSize + ".");
        }

        /// <summary>
        /// Returns remainder directly when it differs from zl and lies between lower and upper, and
        /// null when it differs but falls outside them.
        /// </summary>
        private static BigNumber FindInRange(BigNumber lower, BigNumber upper, BigNumber value, BigNumber modulus) {
            BigNumber remainder = value.l(modulus);
            BigNumber two = BigNumber.d(2L);
            if (!remainder.Equals(BigNumber.zl)) {
                if (lower.eG(remainder) > 0 || remainder.eG(upper) > 0) {
                    return null;
                }

                return remainder;
            }

            // When modulus.Z(0) holds, the search recurses with a rebuilt value and modulus.m(two)
            // in place of modulus.
            if (modulus.Z(0)) {
                return CryptoUtil.FindInRange(lower, upper, BigNumber.zl.G(value).m(modulus).p(two).t(value), modulus.m(two));
            }

            lower = value.G(lower).p(modulus).t(lower);
            if (lower.eG(upper) == 1) {
                return null;
            }

            // Otherwise lower is moved to a new start. If that start passes upper, the result is
            // null; if not, the first PrimeSearch candidate for which er(20) holds is returned.
            PrimeSearch search = new PrimeSearch(lower, upper, modulus);
            while ((lower = search.NextCandidate()) != null) {
                if (lower.er(20)) {
                    return lower;
                }
            }

            return null;
        }

        /// <summary>
        /// Each pass draws a random offset no larger than upper minus lower, redrawing while it is
        /// too large, and searches only the window from that point, capped at upper.
        /// </summary>
        public static BigNumber FindRandomSquareRoot(BigNumber lower, BigNumber upper, BigNumber value, BigNumber modulus, Random random) {
            int attempts = 0;
            while (true) {
                // The counter passes 16 exactly once, so the full-range check runs on that attempt
                // only. It returns found when a second search starting from found gives null,
                // returns null when the first search fails, and otherwise lets random attempts
                // continue.
                if ((attempts = attempts + 1) == 16) {
                    BigNumber found = CryptoUtil.FindInRange(lower, upper, value, modulus);
                    if (found == null) {
                        return null;
                    }

                    if (CryptoUtil.FindInRange(found, upper, value, modulus) == null) {
                        return found;
                    }
                }

                BigNumber range = upper.G(lower);
                BigNumber candidate;
                do {
                    candidate = new BigNumber(range.X(), random);
                } while (candidate.eG(range) > 0);

                BigNumber start = candidate.t(lower);
                BigNumber end = start.t(modulus.m(BigNumber.d(upper.X())));
                if (end.eG(upper) > 0) {
                    end = upper;
                }

                BigNumber result = CryptoUtil.FindInRange(start, end, value, modulus);
                if (result != null) {
                    return result;
                }
            }
        }

        /// <summary>
        /// Reads a DER SEQUENCE (tag 48) holding two INTEGERs (tag 2), storing the first in
        /// target.Key and the second in target.Iv with any leading zero kept. Any short input,
        /// wrong tag or length past the end returns false, and target.Key may already be filled
        /// when that happens.
        /// </summary>
        public static bool TryParseRsaPublicKey(byte[] data, KeyIvPair target) {
            int length = data == null ? 0 : data.Length;
            if (length < 6) {
                return false;
            }

            int position = 0;
            if (data[position++] != 48) {
                return false;
            }

            // A length byte with the high bit set is long form: its low 7 bits count the length
            // bytes that follow, up to 4. For example, 0x82 0x01 0x0A means 266.
            int fieldLength = data[position++] & 255;
            int sequenceLength = 0;
            if ((fieldLength & 128) > 0) {
                fieldLength &= 128 ^ 255;
                if (fieldLength > 4) {
                    return false;
                }

                for (int index = 0; index < fieldLength; index++) {
                    if (position >= length) {
                        return false;
                    }

                    sequenceLength = (sequenceLength << 8) | (data[position++] & 255);
                }
            }
            else {
                sequenceLength = fieldLength;
            }

            if (position + sequenceLength > length) {
                return false;
            }

            if (data[position++] != 2) {
                return false;
            }

            fieldLength = data[position++] & 255;
            if ((fieldLength & 128) > 0) {
                int lengthBytes = fieldLength & 127;
                if (lengthBytes > 4) {
                    return false;
                }

                fieldLength = 0;
                for (int index = 0; index < lengthBytes; index++) {
                    if (position >= length) {
                        return false;
                    }

                    fieldLength = (fieldLength << 8) | (data[position++] & 255);
                }
            }
            if (position + fieldLength > length) {
                return false;
            }

            // For 30 08 02 03 00 C3 51 02 01 03, Key becomes {00, C3, 51} and Iv becomes {03}.
            target.Key = new byte[fieldLength];
            Array.Copy(data, position, target.Key, 0, fieldLength);
            position += fieldLength;
            if (position >= length) {
                return false;
            }

            if (data[position++] != 2) {
                return false;
            }

            // The second INTEGER's length is read as a single short-form byte.
            fieldLength = data[position++] & 255;
            if (position + fieldLength > length) {
                return false;
            }

            target.Iv = new byte[fieldLength];
            Array.Copy(data, position, target.Iv, 0, fieldLength);
            return true;
        }

        /// <summary>
        /// For a value longer than one byte whose top bit is set, a zero byte is prepended so it
        /// reads as positive, for example {0x80, 0x01} becomes {0x00, 0x80, 0x01}. For a value
        /// longer than two bytes, one leading zero is dropped when the next byte is below 0x80, for
        /// example {0x00, 0x01, 0x02} becomes {0x01, 0x02}.
        /// </summary>
        public static byte[] NormalizeDerInteger(byte[] value) {
            byte[] result = value;
            int length = value.Length;

            if ((length > 1) && ((value[0] & 255) >= 128)) {
                result = new byte[length + 1];
                Array.Copy(value, 0, result, 1, length);
                return result;
            }

            if ((length > 2) && (value[0] == 0) && ((value[1] & 255) < 128)) {
                result = new byte[length - 1];
                Array.Copy(value, 1, result, 0, result.Length);
            }

            return result;
        }

        /// <summary>
        /// Builds SEQUENCE { INTEGER first, INTEGER second }. The 4 added to the content length
        /// covers the two tag bytes and two length bytes of the integers.
        /// </summary>
        public static byte[] EncodeDerIntegerPair(byte[] first, byte[] second) {
            byte[] result;
            int index = 0;
            first = CryptoUtil.NormalizeDerInteger(first);
            second = CryptoUtil.NormalizeDerInteger(second);
            int contentLength = first.Length + second.Length + 4;
            // Content of 128 or more uses long form 0x81 followed by one length byte. For example,
            // 64- and 65-byte integers give 133 content bytes and a 136-byte result, while two
            // 33-byte integers give 70 and a 72-byte result.
            if ((contentLength & 128) > 0) {
                result = new byte[contentLength + 3];
                result[index++] = 48;
                result[index++] = 129;
            }
            else {
                result = new byte[contentLength + 2];
                result[index++] = 48;
            }

            result[index++] = (byte) (contentLength & 255);
            result[index++] = 2;
            result[index++] = (byte) (first.Length & 255);
            Array.Copy(first, 0, result, index, first.Length);
            index += first.Length;
            result[index++] = 2;
            result[index++] = (byte) (second.Length & 255);
            Array.Copy(second, 0, result, index, second.Length);
            return result;
        }
    }
}
