/*
 * Holds one process-wide CryptoProvider that the codec asks for algorithm instances, and lets
 * callers replace it by object, by name or by numeric type. SetFipsMode and SetDefaultProvider
 * replace the shared instance, GetDefaultProvider reads it, and CreateProvider builds a separate
 * provider without touching it.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace Asn1Codec {
    internal abstract class CryptoProvider {
        /// <summary>
        /// Starts as a DefaultCryptoProvider, and SetDefaultProvider only ever assigns a non-null
        /// instance, so this field is never null.
        /// </summary>
        private static CryptoProvider current = new DefaultCryptoProvider();

        public abstract string GetProviderName();

        public abstract IList ListAsymmetricAlgorithms();

        public abstract IList ListHashAlgorithms();

        public abstract IList ListHmacAlgorithms();

        public abstract IList ListKeyedHashAlgorithms();

        public abstract IList ListRandomNumberGenerators();

        public abstract IList ListSymmetricAlgorithms();

        public abstract AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name);

        public abstract HashAlgorithm CreateHashAlgorithm(string name);

        public abstract HashAlgorithm CreateHmacAlgorithm(string name);

        public abstract KeyedHashAlgorithm CreateKeyedHashAlgorithm(string name);

        public abstract RandomNumberGenerator CreateRandomNumberGenerator(string name);

        public abstract SymmetricAlgorithm CreateSymmetricAlgorithm(string name);

        public static object CreateInstance(Type type) {
            return Activator.CreateInstance(type);
        }

        public static void SetFipsMode(bool enabled) {
            // true maps to type 2 (FipsCryptoProvider); false maps to type 1, which CreateProvider
            // turns into a DefaultCryptoProvider.
            CryptoProvider.SetDefaultProvider(CryptoProvider.CreateProvider(enabled ? 2 : 1));
        }

        public static bool IsFipsProvider() {
            return CryptoProvider.current is FipsCryptoProvider;
        }

        /// <summary>
        /// Any argument that is neither a CryptoProvider nor a string, including null, leaves the
        /// current provider unchanged.
        /// </summary>
        public static void SetDefaultProvider(object provider) {
            if (provider is CryptoProvider) {
                CryptoProvider.current = (CryptoProvider) provider;
            }
            else if (provider is string) {
                string text = (string) provider;
                if (text == null || text.Length == 0 || TextUtil.W(text, DefaultCryptoProvider.DefaultProviderName)) {
                    CryptoProvider.current = new DefaultCryptoProvider();
                }
                else if (TextUtil.W(text, "/n software Default FIPS-Compliant Crypto Provider")) {
                    CryptoProvider.current = new FipsCryptoProvider();
                }
                else {
                    // Any other name goes to ReflectedCryptoProvider. If that fails, the error is
                    // rethrown as an ErrorCodeException with code 202 and the current provider is
                    // kept.
                    try {
                        CryptoProvider.current = new ReflectedCryptoProvider(text);
                    }
                    catch (Exception ex) {
                        throw new ErrorCodeException(ex, 202, "Could not set default crypto provider: " + ErrorCodeException.GetFullMessage(ex));
                    }
                }
            }
        }

        public static CryptoProvider GetDefaultProvider() {
            return CryptoProvider.current;
        }

        /// <summary>
        /// Types 2, 3 and 4 select the FIPS, platform and CNG classes; every other value, 1
        /// included, yields a DefaultCryptoProvider.
        /// </summary>
        public static CryptoProvider CreateProvider(int providerType) {
            if (2 == providerType) {
                return new FipsCryptoProvider();
            }

            if (3 == providerType) {
                return new PlatformCryptoProvider();
            }

            return 4 == providerType ? new CngCryptoProvider() : new DefaultCryptoProvider();
        }

        protected CryptoProvider() {
        }
    }
}
