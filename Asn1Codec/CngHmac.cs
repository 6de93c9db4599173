/*
 * Computes HMAC with SHA-1 or SHA-2 through Windows CNG behind the KeyedHashAlgorithm interface.
 * The native hash object is created lazily on the first HashCore from the current Key. Its
 * provider handle comes from one CngProviderCache shared by every instance. HashFinal reads the
 * digest length from the hash object and finishes it. Initialize only destroys the hash object, so
 * the next HashCore starts a fresh HMAC with whatever Key is then set.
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
    internal class CngHmac : KeyedHashAlgorithm
    {
        protected CngHmac(string hashAlgorithm, byte[] key)
        {
            this.hashAlgorithm = hashAlgorithm;
            // A null key becomes empty, so CreateHash can always pass key.Length.
            if (key == null)
            {
                key = new byte[0];
            }
            Key = key;
            HashSizeValue = CryptoUtil.GetHashBitSize(hashAlgorithm);
        }

        ~CngHmac()
        {
            if (hmacAlg != IntPtr.Zero)
            {
                BCryptNative.DestroyHash(hmacAlg);
                hmacAlg = IntPtr.Zero;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (hmacAlg != IntPtr.Zero)
            {
                BCryptNative.DestroyHash(hmacAlg);
                hmacAlg = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        private void CreateHash(string hashAlgorithm, byte[] key)
		{
			if (hmacAlg != IntPtr.Zero)
			{
				BCryptNative.DestroyHash(hmacAlg);
				hmacAlg = IntPtr.Zero;
			}
			IntPtr hAlg = cryptoProviderFactory.GetProviderHandle(hashAlgorithm);
			if (hAlg == IntPtr.Zero)
			{
				throw new ErrorCodeException(1005, "Keyed hash algorithm " + hashAlgorithm + " is not supported.");
			}
			// While the shared cache is enabled, the hash is first created with the WordSizeBits
			// flag. If that fails but a retry without it works, caching is turned off for every
			// instance, so later hashes skip the first attempt.
			int num = cryptoProviderFactory.IsCacheEnabled() ? BCryptNative.WordSizeBits : 0;
			int num2 = BCryptNative.CreateHash(hAlg, out hmacAlg, IntPtr.Zero, 0, key, key.Length, num);
			if (num2 != 0 && cryptoProviderFactory.IsCacheEnabled())
			{
				num2 = BCryptNative.CreateHash(hAlg, out hmacAlg, IntPtr.Zero, 0, key, key.Length, 0);
				if (num2 == 0)
				{
					cryptoProviderFactory.SetCacheEnabled(false);
				}
			}
			if (num2 != 0)
			{
				throw new ErrorCodeException(1005, "Cannot create HMAC " + hashAlgorithm + ". Error: " + num2);
			}
		}

        public override void Initialize()
        {
            if (hmacAlg != IntPtr.Zero)
            {
                BCryptNative.DestroyHash(hmacAlg);
                hmacAlg = IntPtr.Zero;
            }
        }

        protected override void HashCore(byte[] data, int offset, int length)
        {
            if (hmacAlg == IntPtr.Zero)
            {
                CreateHash(hashAlgorithm, Key);
            }
            byte[] array;
            // The caller's array is hashed directly when passed whole; otherwise the slice is
            // copied, as the CNG call takes no offset.
            if (offset == 0 && data.Length == length)
            {
                array = data;
            }
            else
            {
                array = new byte[length];
                Array.Copy(data, offset, array, 0, length);
            }
            int num = BCryptNative.HashData(hmacAlg, array, length, 0);
            if (num != 0)
            {
                throw new ErrorCodeException(1005, "Cannot hash data. Error: " + num);
            }
        }

        protected override byte[] HashFinal()
        {
            int num = BitConverter.ToInt32(BCryptNative.GetPropertyBytes(hmacAlg, BCryptNative.HashDigestLengthProperty), 0);
            byte[] array = new byte[num];
            int num2 = BCryptNative.FinishHash(hmacAlg, array, num, 0);
            if (num2 != 0)
            {
                throw new ErrorCodeException(1005, "Cannot finish hash. Error: " + num2);
            }
            return array;
        }

        /// <summary>
        /// Static, so all HMAC instances share the same provider handles and cache flag.
        /// </summary>
        private static CngProviderCache cryptoProviderFactory = new CngProviderCache();

        private readonly string hashAlgorithm;

        private IntPtr hmacAlg = IntPtr.Zero;
    }
}
