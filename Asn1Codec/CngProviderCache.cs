/*
 * Opens CNG HMAC provider handles for SHA1, SHA256, SHA384 and SHA512 on first request and keeps
 * them until the finalizer closes them. GetProviderHandle returns zero for any other name, which
 * CngHmac reports as unsupported. cacheEnabled starts true and is cleared when a provider opens
 * only without the WordSizeBits flag. CngHmac reads and clears the same flag when it creates
 * hashes.
 */
using System;
using System.Windows.Forms;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys.Net;
using nsoftware.Sys.Security;
using nsoftware.Sys.Internal.TLS;
using nsoftware.Sys.IO;
using nsoftware.Sys.CloudStorage;
using nsoftware.Sys.Service;
using nsoftware.Sys.RPC;
using nsoftware.Sys.IO.Storage;
using System.Security;
using System.Security.Cryptography;

namespace Asn1Codec
{
	internal sealed class CngProviderCache
	{
        /// <summary>
        /// Closes whichever provider handles were opened.
        /// </summary>
        ~CngProviderCache()
        {
            if (sha1Provider != IntPtr.Zero)
            {
                BCryptNative.CloseAlgorithmProvider(sha1Provider, 0);
                sha1Provider = IntPtr.Zero;
            }
            if (sha256Provider != IntPtr.Zero)
            {
                BCryptNative.CloseAlgorithmProvider(sha256Provider, 0);
                sha256Provider = IntPtr.Zero;
            }
            if (sha384Provider != IntPtr.Zero)
            {
                BCryptNative.CloseAlgorithmProvider(sha384Provider, 0);
                sha384Provider = IntPtr.Zero;
            }
            if (sha512Provider != IntPtr.Zero)
            {
                BCryptNative.CloseAlgorithmProvider(sha512Provider, 0);
                sha512Provider = IntPtr.Zero;
            }
        }

        public bool IsCacheEnabled()
        {
            return cacheEnabled;
        }

        public void SetCacheEnabled(bool enabled)
        {
            cacheEnabled = enabled;
        }

        /// <summary>
        /// Names are matched exactly, including case; each slot is opened once and then reused.
        /// </summary>
        public IntPtr GetProviderHandle(string keyedHashAlgorithm)
        {
            if (keyedHashAlgorithm == "SHA1")
            {
                if (sha1Provider == IntPtr.Zero)
                {
                    OpenProvider(BCryptNative.Sha1Name, true, out sha1Provider);
                }
                return sha1Provider;
            }
            if (keyedHashAlgorithm == "SHA256")
            {
                if (sha256Provider == IntPtr.Zero)
                {
                    OpenProvider(BCryptNative.Sha256Name, true, out sha256Provider);
                }
                return sha256Provider;
            }
            if (keyedHashAlgorithm == "SHA384")
            {
                if (sha384Provider == IntPtr.Zero)
                {
                    OpenProvider(BCryptNative.Sha384Name, true, out sha384Provider);
                }
                return sha384Provider;
            }
            if (keyedHashAlgorithm == "SHA512")
            {
                if (sha512Provider == IntPtr.Zero)
                {
                    OpenProvider(BCryptNative.Sha512Name, true, out sha512Provider);
                }
                return sha512Provider;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// hmac adds the ByteSizeBits flag, and the first attempt also adds WordSizeBits. If that
        /// attempt fails and the plain flags succeed, cacheEnabled is turned off. A failure both
        /// ways throws.
        /// </summary>
        private void OpenProvider(string algid, bool hmac, out IntPtr hAlg)
        {
            int num = 0;
            if (hmac)
            {
                num |= BCryptNative.ByteSizeBits;
            }
            int num2 = BCryptNative.OpenAlgorithmProvider(out hAlg, algid, null, num | BCryptNative.WordSizeBits);
            if (num2 != 0)
            {
                num2 = BCryptNative.OpenAlgorithmProvider(out hAlg, algid, null, num);
                if (num2 == 0)
                {
                    cacheEnabled = false;
                }
            }
            if (num2 != 0)
            {
                throw new ErrorCodeException(1005, "Cannot open algorithm provider: " + algid + ". Error: " + num2);
            }
        }

        private IntPtr sha1Provider = IntPtr.Zero;

		private IntPtr sha256Provider = IntPtr.Zero;

		private IntPtr sha384Provider = IntPtr.Zero;

		private IntPtr sha512Provider = IntPtr.Zero;

        /// <summary>
        /// Starts true; OpenProvider and CngHmac clear it when a call succeeds only without
        /// WordSizeBits.
        /// </summary>
        private bool cacheEnabled = true;
    }
}
