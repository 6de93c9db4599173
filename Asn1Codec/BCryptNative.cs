/*
 * Wraps the Windows CNG library (bcrypt.dll) to do AES encryption and decryption, with a few
 * unrelated helpers alongside. BCryptNative declares the native entry points and adds wrappers
 * that turn a nonzero status into an ErrorCodeException. BCryptAesBase opens an AES provider
 * handle when it is built and imports the key whenever SetKey runs. Its transforms then call
 * BCryptEncrypt or BCryptDecrypt with an AuthCipherModeInfo that holds unmanaged copies of the
 * nonce, associated data and tag. A key must therefore be set before any transform runs, because
 * the transforms read the key handle directly. AesGcmAlgorithm puts the provider into GCM mode,
 * while AesCbcAlgorithm works through CipherTransform and CngCipherTransform instead.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Asn1Codec
{
	internal sealed class ProductTerm : TermBase
	{
		/// <summary>
		/// Starts at 1, which CombineWithTerm treats as the case that calls W rather than
		/// multiplying.
		/// </summary>
		internal int Value = 1;

		internal ProductTerm()
		{
		}

		internal ProductTerm(int term) : base(term)
		{
		}

		/// <summary>
		/// When both Values match, the other term goes to W; otherwise Value is multiplied by
		/// I(other). For example, Value 3 with other.Value 5 takes the multiply path.
		/// </summary>
		internal void CombineWith(ProductTerm other)
		{
			if (this.Value == other.Value)
				this.W((TermBase) other);
			else
				this.Value *= this.I(other);
		}

		/// <summary>
		/// Unlike CombineWith, this compares against the starting value 1, not against the other
		/// term's Value.
		/// </summary>
		internal void CombineWithTerm(TermBase other)
		{
			if (this.Value == 1)
				this.W(other);
			else
				this.Value *= this.I(other);
		}

		/// <summary>
		/// Mirror of CombineWith: matching Values multiply, differing Values go to W.
		/// </summary>
		internal void ReduceWith(ProductTerm other)
		{
			if (this.Value == other.Value)
				this.Value *= this.I(other);
			else
				this.W((TermBase) other);
		}

		public override string ToString()
		{
			// The text comes from a BigNumber built from this term together with its current
			// Value.
			BigNumber number = new BigNumber((TermBase) this, this.Value);
			return number.ToString();
		}
	}

	/// <summary>
	/// Replaces the overridden Random members with draws from RNGCryptoServiceProvider. Next() and
	/// NextDouble() both reuse the one 4-byte buffer for each draw.
	/// </summary>
	internal sealed class SecureRandom : Random
	{
		private System.Security.Cryptography.RandomNumberGenerator rng = new RNGCryptoServiceProvider();
		private byte[] buffer = new byte[4];

		public override int Next()
		{
			this.NextBytes(buffer);
			// Reduces a 32-bit unsigned draw modulo int.MaxValue, so the result lies in 0 to
			// int.MaxValue - 1. For example, 4294967295 % 2147483647 = 1.
			return (int) (BitConverter.ToUInt32(buffer, 0) % (uint) int.MaxValue);
		}

		public override int Next(int maxValue)
		{
			if (maxValue < 0)
				throw new ArgumentOutOfRangeException("maxValue");
			// A maxValue of 0 becomes Next(0, 0), which returns 0 after clamping.
			return this.Next(0, maxValue);
		}

		public override int Next(int minValue, int maxValue)
		{
			if (minValue > maxValue)
				throw new ArgumentOutOfRangeException("minValue is greater than maxValue.");
			// Computes min + d*(max-min) - 0.5, rounds half away from zero, then clamps the result
			// to [min, max]. With min 0, max 10 and d 0.96, the value is 9.1, which gives 9. With
			// d 0, the value is -0.5, which rounds to -1 and is clamped to 0.
			return (int) Math.Min(Math.Max(Math.Round(minValue + this.NextDouble() * (maxValue - minValue) - 0.5, 0, System.MidpointRounding.AwayFromZero), minValue), maxValue);
		}

		public override void NextBytes(byte[] data)
		{
			// A null array throws here, before the generator is touched.
			if (data == null)
				throw new ArgumentOutOfRangeException("buffer");
			// Fills the whole array, from index 0 through data.Length.
			CryptoUtil.FillBufferWithRandom(rng, data, 0, data.Length);
		}

		public override double NextDouble()
		{
			this.NextBytes(buffer);
			uint value = BitConverter.ToUInt32(buffer, 0);
			// Divides by 2^32, so the largest draw, 4294967295, still gives a value just under 1.
			// The result lies in [0, 1).
			return value / 4.294967296e9;
		}
	}

	/// <summary>
	/// The helpers below treat any status other than 0 as failure, matching CNG's success code.
	/// </summary>
	internal sealed class BCryptNative
	{

		/// <summary>
		/// The handle this returns must be released with CloseAlgorithmProvider, which
		/// BCryptAesBase.Dispose does.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptOpenAlgorithmProvider", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
		public static extern int OpenAlgorithmProvider([System.Runtime.InteropServices.Out] out IntPtr algorithmHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string algorithmId, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string implementation, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptSetProperty")]
		public static extern int SetProperty(IntPtr handle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string property, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In] byte[] input, int inputLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptGenerateSymmetricKey")]
		public static extern int GenerateSymmetricKey(IntPtr algorithmHandle, [System.Runtime.InteropServices.Out] out IntPtr keyHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] keyObject, int keyObjectLength, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] secret, int secretLength, int flags);

		/// <summary>
		/// This overload passes the authenticated-mode struct by ref and is the one EncryptData and
		/// DecryptData use. The IntPtr overloads below allow a raw pointer in its place.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptEncrypt")]
		public static extern int Encrypt(IntPtr keyHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In] byte[] input, int inputLength, ref AuthCipherModeInfo paddingInfo, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] iv, int ivLength, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] output, int outputLength, out int resultLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptDecrypt")]
		public static extern int Decrypt(IntPtr keyHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In] byte[] input, int inputLength, ref AuthCipherModeInfo paddingInfo, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] iv, int ivLength, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] output, int outputLength, out int resultLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptEncrypt")]
		public static extern int Encrypt(IntPtr keyHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In] byte[] input, int inputLength, IntPtr paddingInfo, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] iv, int ivLength, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] output, int outputLength, out int resultLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptDecrypt")]
		public static extern int Decrypt(IntPtr keyHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In] byte[] input, int inputLength, IntPtr paddingInfo, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] iv, int ivLength, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] output, int outputLength, out int resultLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptCloseAlgorithmProvider")]
		public static extern int CloseAlgorithmProvider(IntPtr algorithmHandle, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptDestroyKey")]
		public static extern int DestroyKey(IntPtr keyHandle);

		/// <summary>
		/// keyObject is a buffer the caller allocates, ObjectLength bytes long. It must stay
		/// allocated until the key handle is destroyed.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptImportKey")]
		public static extern uint ImportKey(IntPtr algorithmHandle, IntPtr importKeyHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string blobType, out IntPtr keyHandle, IntPtr keyObject, int keyObjectLength, byte[] input, int inputLength, uint flags);

		/// <summary>
		/// Hash handles follow the CNG sequence: CreateHash, then HashData any number of times,
		/// then FinishHash and DestroyHash.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptCreateHash", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
		public static extern int CreateHash(IntPtr algorithmHandle, [System.Runtime.InteropServices.Out] out IntPtr hashHandle, IntPtr hashObject, int hashObjectLength, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] secret, int secretLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptHashData")]
		public static extern int HashData(IntPtr hashHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.In] byte[] input, int inputLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptFinishHash")]
		internal static extern int FinishHash(IntPtr hashHandle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray), System.Runtime.InteropServices.Out] byte[] output, int outputLength, int flags);

		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptDestroyHash")]
		public static extern int DestroyHash(IntPtr hashHandle);

		/// <summary>
		/// With a null output and length 0, the provider reports the required size in resultLength.
		/// GetPropertyBytes relies on this.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("bcrypt.dll", EntryPoint="BCryptGetProperty")]
		public static extern uint GetProperty(IntPtr handle, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string property, byte[] output, int outputLength, ref int resultLength, uint flags);

		/// <summary>
		/// Written into AuthCipherModeInfo.InfoVersion.
		/// </summary>
		public static int StructVersion = 1;
		/// <summary>
		/// The ChainingMode* strings are values for ChainingModeProperty. AesGcmAlgorithm encodes
		/// them as UTF-16 before setting them.
		/// </summary>
		public static string ChainingModeCbc = "ChainingModeCBC";
		public static string ChainingModeCcm = "ChainingModeCCM";
		public static string ChainingModeCfb = "ChainingModeCFB";
		public static string ChainingModeEcb = "ChainingModeECB";
		public static string ChainingModeGcm = "ChainingModeGCM";
		public static string AuthTagLengthProperty = "AuthTagLength";
		public static string BlockLengthProperty = "BlockLength";
		public static string ChainingModeProperty = "ChainingMode";
		public static string IVProperty = "IV";
		public static string KeyLengthProperty = "KeyLength";
		public static string ObjectLengthProperty = "ObjectLength";
		public static string MessageBlockLengthProperty = "MessageBlockLength";
		/// <summary>
		/// Four-byte blob headers. ImportKeyBlob writes MagicHeader3 at the start of the key-data
		/// blob.
		/// </summary>
		public static byte[] MagicHeader1 = new byte[4]{82, 83, 65, 49};
		public static byte[] MagicHeader2 = new byte[4]{82, 83, 65, 50};
		public static byte[] MagicHeader3 = new byte[4]{75, 68, 66, 77};
		public static byte[] MagicHeader4 = new byte[4]{68, 72, 80, 77};
		public static byte[] MagicHeader5 = new byte[4]{68, 72, 80, 66};
		public static byte[] MagicHeader6 = new byte[4]{68, 72, 80, 86};
		public static byte[] ScratchBytes = new byte[4];
		public static int FlagZero = 0;
		public static int FlagOne = 1;
		public static int FlagTwo = 2;
		/// <summary>
		/// Blob type passed to ImportKey together with the MagicHeader3 layout.
		/// </summary>
		public static string KeyDataBlobType = "KeyDataBlob";
		public static string RsaFullPrivateBlobType = "RSAFULLPRIVATEBLOB";
		public static string RsaPrivateBlobType = "RSAPRIVATEBLOB";
		public static string RsaPublicBlobType = "RSAPUBLICBLOB";
		public static string DhAlgorithmName = "DH";
		public static string DhParametersBlobType = "DHParameters";
		public static string DhPrivateBlobType = "DHPRIVATEBLOB";
		public static string DhPublicBlobType = "DHPUBLICBLOB";
		public static string TruncateName = "TRUNCATE";
		public static string HashName = "HASH";
		public static string HmacName = "HMAC";
		public static string TlsPrfName = "TLS_PRF";
		public static string Sha1Name = "SHA1";
		public static string Sha256Name = "SHA256";
		public static string Sha384Name = "SHA384";
		public static string Sha512Name = "SHA512";
		public static string HashDigestLengthProperty = "HashDigestLength";
		public static int ByteSizeBits = 8;
		public static int WordSizeBits = 32;

		/// <summary>
		/// Managed mirror of CNG's authenticated cipher mode info. Field order and types must match
		/// the native layout, because the struct is passed by ref to BCryptEncrypt and
		/// BCryptDecrypt. It owns its HGlobal buffers, and because it is a struct, a copy shares
		/// those pointers. Disposing one copy leaves the other copy pointing at freed memory.
		/// </summary>
		public struct AuthCipherModeInfo : IDisposable
		{
			public int Size;
			public int InfoVersion;
			public IntPtr Nonce;
			public int NonceLength;
			public IntPtr AuthData;
			public int AuthDataLength;
			public IntPtr Tag;
			public int TagLength;
			public IntPtr MacContext;
			public int MacContextLength;
			public int AadLength;
			public long DataLength;
			public int Flags;
			/// <summary>
			/// Zeroing the struct first leaves IntPtr.Zero and length 0 for every absent array,
			/// which Dispose relies on.
			/// </summary>
			public AuthCipherModeInfo(byte[] nonce, byte[] authData, byte[] tag, int macContextLength)
			{
				this = new BCryptNative.AuthCipherModeInfo();
				this.InfoVersion = BCryptNative.StructVersion;
				// Size must equal the marshalled size so the provider accepts this version of the
				// struct.
				this.Size = Marshal.SizeOf(typeof (BCryptNative.AuthCipherModeInfo));
				if (nonce != null)
				{
					this.NonceLength = nonce.Length;
					Nonce = Marshal.AllocHGlobal(this.NonceLength);
					Marshal.Copy(nonce, 0, Nonce, this.NonceLength);
				}
				if (authData != null)
				{
					AuthDataLength = authData.Length;
					AuthData = Marshal.AllocHGlobal(AuthDataLength);
					Marshal.Copy(authData, 0, AuthData, AuthDataLength);
				}
				// MacContext is allocated only together with a tag. BCryptTransform passes the
				// provider's maximum tag length as its size.
				if (tag != null)
				{
					TagLength = tag.Length;
					Tag = Marshal.AllocHGlobal(TagLength);
					Marshal.Copy(tag, 0, Tag, TagLength);
					MacContextLength = macContextLength;
					MacContext = Marshal.AllocHGlobal(MacContextLength);
				}
			}

			/// <summary>
			/// Frees any old tag buffer before copying in the new one. With a null argument, Tag
			/// stays zero.
			/// </summary>
			public void SetTag(byte[] tag)
			{
				if (Tag != System.IntPtr.Zero)
				{
					Marshal.FreeHGlobal(Tag);
					Tag = System.IntPtr.Zero;
				}
				if (tag != null)
				{
					TagLength = tag.Length;
					Tag = Marshal.AllocHGlobal(TagLength);
					Marshal.Copy(tag, 0, Tag, TagLength);
				}
			}

			/// <summary>
			/// Each pointer is zeroed after it is freed, so a second Dispose is harmless.
			/// Initialize depends on this when it disposes a struct that is still all zero.
			/// </summary>
			public void Dispose()
			{
				if (Nonce != System.IntPtr.Zero)
				{
					Marshal.FreeHGlobal(Nonce);
					Nonce = System.IntPtr.Zero;
				}
				if (Tag != System.IntPtr.Zero)
				{
					Marshal.FreeHGlobal(Tag);
					Tag = System.IntPtr.Zero;
				}
				if (AuthData != System.IntPtr.Zero)
				{
					Marshal.FreeHGlobal(AuthData);
					AuthData = System.IntPtr.Zero;
				}
				if (MacContext != System.IntPtr.Zero)
				{
					Marshal.FreeHGlobal(MacContext);
					MacContext = System.IntPtr.Zero;
				}
			}
		}

		internal static byte[] EncryptData(IntPtr keyHandle, byte[] input, byte[] iv, ref AuthCipherModeInfo info)
		{
			// The output is sized to the input length, and a null input counts as length 0.
			byte[] outputBytes = new byte[input != null ? input.Length : 0];
			int cbOutput = 0;

			int ntStatus = Encrypt(keyHandle, input, input != null ? input.Length : 0, ref info, iv, iv != null ? iv.Length : 0, outputBytes, outputBytes.Length, out cbOutput, 0);
			if (ntStatus != 0)
			{
				throw new ErrorCodeException(1005, "Encrypt error:" + ntStatus);
			}
			// When the provider reports fewer bytes written, only that prefix is returned. For
			// example, 32 bytes allocated with cbOutput 16 returns a 16-byte copy.
			if (cbOutput != outputBytes.Length)
			{
				byte[] trimmedOutputBytes = new byte[cbOutput];
				System.Buffer.BlockCopy(outputBytes, 0, trimmedOutputBytes, 0, trimmedOutputBytes.Length);
				outputBytes = trimmedOutputBytes;
			}
			return outputBytes;
		}

		/// <summary>
		/// Same flow as EncryptData. In GCM, a final call whose tag does not match returns a
		/// nonzero status, which surfaces here as code 2001.
		/// </summary>
		internal static byte[] DecryptData(IntPtr keyHandle, byte[] input, byte[] iv, ref AuthCipherModeInfo info)
		{
			byte[] outputBytes = new byte[input != null ? input.Length : 0];
			int cbOutput = 0;

			int ntStatus = Decrypt(keyHandle, input, input != null ? input.Length : 0, ref info, iv, iv != null ? iv.Length : 0, outputBytes, outputBytes.Length, out cbOutput, 0);
			if (ntStatus != 0)
			{
				throw new ErrorCodeException(2001, "Cannot decrypt. error code:" + ntStatus);
			}
			if (cbOutput != outputBytes.Length)
			{
				byte[] trimmedOutputBytes = new byte[cbOutput];
				System.Buffer.BlockCopy(outputBytes, 0, trimmedOutputBytes, 0, trimmedOutputBytes.Length);
				outputBytes = trimmedOutputBytes;
			}
			return outputBytes;
		}

		public static byte[] GetPropertyBytes(IntPtr handle, string property)
		{
			int size = 0;
			// The first call only queries the size. The second call fills a buffer of exactly that
			// size. For example, ObjectLength yields 4 bytes that callers read as an Int32.
			uint status = GetProperty(handle, property, null, 0, ref size, 0);
			if (status != 0)
				throw new ErrorCodeException(1005, string.Format("Cannot get size, ret_code code:{0}", status));
			byte[] result = new byte[size];
			status = GetProperty(handle, property, result, result.Length, ref size, 0);
			if (status != 0)
				throw new ErrorCodeException(1005, string.Format("Cannot get property:{0}, ret_code code:{1}", property, status));
			return result;
		}

		/// <summary>
		/// value must be non-null, because its Length is read.
		/// </summary>
		public static int SetPropertyValue(IntPtr handle, string property, byte[] value, int flags)
		{
			return SetProperty(handle, property, value, value.Length, flags);
		}

		/// <summary>
		/// Always passes flags 0, and the exception names the property that failed.
		/// </summary>
		public static void SetPropertyChecked(IntPtr handle, string property, byte[] value)
		{
			int status = BCryptNative.SetPropertyValue(handle, property, value, 0);
			if (status != 0)
			{
				throw new ErrorCodeException(1005, "Cannot set property:" + property);
			}
		}
	}

	internal abstract partial class BCryptAesBase : AeadCipher
	{
		/// <summary>
		/// Opened by the constructor and shared with subclasses and nested transforms. Dispose
		/// closes it.
		/// </summary>
		protected System.IntPtr AlgorithmHandle = System.IntPtr.Zero;
		/// <summary>
		/// Stays IntPtr.Zero until ImportKeyBlob runs. Transforms read it directly for every
		/// encrypt or decrypt call.
		/// </summary>
		private System.IntPtr keyHandle = System.IntPtr.Zero;
		/// <summary>
		/// Backing memory for the key. ReleaseKey frees it only after DestroyKey.
		/// </summary>
		private System.IntPtr keyObject = System.IntPtr.Zero;
		internal static int StateNone = 0;
		/// <summary>
		/// StateBusy is OR'd into AuthCipherModeInfo.Flags. Its value 1 is the bit CNG reads as
		/// "chain calls", meaning more data follows.
		/// </summary>
		internal static int StateBusy = 1;
		internal static int StateDone = 2;
		public static string ProviderName = "Microsoft Primitive Provider";
		/// <summary>
		/// Set to GCM here. IsNotCcmMode compares it with CCM, and the decrypt path of
		/// TransformFinalBlock compares it with GCM.
		/// </summary>
		private string chainingMode = BCryptNative.ChainingModeGcm;
		/// <summary>
		/// Copied into each new transform as its defer-output setting. Changing it later does not
		/// affect transforms that already exist.
		/// </summary>
		private bool flag = false;

		/// <summary>
		/// Legal sizes: a 128-bit block, keys of 128, 192 or 256 bits, and tags from 96 to 128 bits
		/// in steps of 8.
		/// </summary>
		public BCryptAesBase()
		{
			LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1]{new System.Security.Cryptography.KeySizes(128, 128, 0)};
			LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1]{new System.Security.Cryptography.KeySizes(128, 256, 64)};
			LegalTagSizes = new System.Security.Cryptography.KeySizes[1]{new System.Security.Cryptography.KeySizes(96, 128, 8)};
			BlockSizeValue = 128;
			KeySizeValue = 128;
			FeedbackSizeValue = 128;
			// A rejected default tag length is ignored, so construction goes on to open the
			// provider.
			try
			{
				SetTagLength(128);
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
			}
			// The chaining mode is not set here. Subclasses such as AesGcmAlgorithm set it on this
			// handle after this constructor returns.
			int status = BCryptNative.OpenAlgorithmProvider(out this.AlgorithmHandle, "AES", BCryptAesBase.ProviderName, 0);
			if (status != 0)
				throw new ErrorCodeException(1003, "Cannot open AES algorithm provider.");
		}

		/// <summary>
		/// Runs one CNG encrypt or decrypt pass. Data goes through TransformCore, and partial
		/// blocks are carried in pendingBytes between chained calls. After TransformFinalBlock it
		/// returns nothing until Restart.
		/// </summary>
		private sealed class BCryptTransform : IDigestTransform, System.Security.Cryptography.ICryptoTransform, System.IDisposable
		{
			private BCryptNative.AuthCipherModeInfo cipherInfo;
			/// <summary>
			/// The same buffer is passed as the iv argument on every call, so whatever the provider
			/// writes there carries over to the next call.
			/// </summary>
			private byte[] chainBuffer;

			/// <summary>
			/// Construction has already run Initialize with this still false. The setting changes
			/// the chain flag only from the next Restart onward.
			/// </summary>
			public void SetDeferOutput(bool defer)
			{
				this.deferOutput = defer;
			}

			private BCryptAesBase owner = null;
			private bool encrypting = false;
			private bool finalized = false;
			/// <summary>
			/// Trailing bytes short of a full block, held back from one chained call and prepended
			/// to the next.
			/// </summary>
			private byte[] pendingBytes = null;
			private bool deferOutput = false;

			/// <summary>
			/// Encryption starts with an empty tag, which Initialize turns into a zeroed buffer
			/// that receives the computed tag. Decryption takes the expected tag from the cipher.
			/// </summary>
			public BCryptTransform(BCryptAesBase cipher, bool encrypt)
			{
				owner = cipher;
				encrypting = encrypt;
				if (encrypt)
						this.Initialize(cipher.IV, cipher.GetAssociatedData(), SecurityProviderBase.EmptyBytes, cipher.GetTagLength());
				else
						this.Initialize(cipher.IV, cipher.GetAssociatedData(), cipher.GetTag(), cipher.GetTagLength());
			}

			private void Initialize(byte[] nonce, byte[] authData, byte[] tag, int tagLength)
			{
				try
				{
					// The property holds three ints. Bytes 4 to 7 hold the second one, the maximum
					// tag length. If the provider reports 16, chainBuffer and MacContext are 16
					// bytes each.
					byte[] tagLengths = BCryptNative.GetPropertyBytes(owner.AlgorithmHandle, BCryptNative.AuthTagLengthProperty);
					int maxTagLength;
					byte[] lengthBytes = new byte[4];
					lengthBytes[0] = tagLengths[4];
					lengthBytes[1] = tagLengths[5];
					lengthBytes[2] = tagLengths[6];
					lengthBytes[3] = tagLengths[7];
					maxTagLength = System.BitConverter.ToInt32(lengthBytes, 0);
					this.chainBuffer = new byte[maxTagLength];

					// With no tag, the buffer is tagLength/8 zero bytes. For example, 128 bits
					// gives 16 bytes.
					bool noTag = tag == null || tag.Length == 0;
					if (noTag)
						tag = new byte[tagLength / 8];

					// Frees the buffers from any earlier Initialize before they are replaced.
					cipherInfo.Dispose();
					cipherInfo = new BCryptNative.AuthCipherModeInfo(nonce, authData, tag, maxTagLength);
					// The chain bit is set only outside CCM mode and only when output is not
					// deferred. Without it, each call is handled as a whole message.
					bool skip = !owner.IsNotCcmMode();
					if (!skip)
					{
						skip = this.deferOutput;
						if (!skip)
							cipherInfo.Flags |= BCryptAesBase.StateBusy;
					}
				}
				catch
				{
					// Frees any unmanaged buffers already allocated, then rethrows the original
					// error.
					this.Dispose();
					throw;
				}
			}

			/// <summary>
			/// After the final encryption call, Tag holds the tag the provider wrote.
			/// </summary>
			public byte[] GetDigest()
			{
				byte[] digest = new byte[cipherInfo.TagLength];
				System.Runtime.InteropServices.Marshal.Copy(cipherInfo.Tag, digest, 0, cipherInfo.TagLength);
				return digest;
			}

			/// <summary>
			/// Despite its name, this replaces the tag buffer with a copy of the argument.
			/// </summary>
			public void SetKey(byte[] key)
			{
				cipherInfo.SetTag(key);
			}

			/// <summary>
			/// False because finalized blocks a second pass. Only Restart clears it.
			/// </summary>
			public bool CanReuseTransform
			{
				get
				{
					return false;
				}
			}

			public bool CanTransformMultipleBlocks
			{
				get
				{
					return true;
				}
			}

			public int InputBlockSize
			{
				get
				{
					return owner.BlockSize;
				}
			}

			public int OutputBlockSize
			{
				get
				{
					return owner.BlockSize;
				}
			}

			/// <summary>
			/// The returned count can be smaller than inputCount, because a partial block waits in
			/// pendingBytes. For example, 20 input bytes give 16 output bytes and 4 pending.
			/// </summary>
			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				if (owner.IsNotCcmMode())
				{
					byte[] result = TransformCore(inputBuffer, inputOffset, inputCount);
					System.Array.Copy(result, 0, outputBuffer, outputOffset, result.Length);
					return result.Length;
				}
				else
				{
					// In CCM mode, input is neither processed nor stored here.
					return 0;
				}
			}

			public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				// Repeat calls return an empty array instead of running the provider again.
				if (finalized)
				{
					return SecurityProviderBase.EmptyBytes;
				}
				finalized = true;
				if (!encrypting)
				{
					if (owner.chainingMode == BCryptNative.ChainingModeGcm)
					{
							string message = "Failed to decrypt: invalid cipher/tag.";
							// The configured tag length must match the tag buffer. For example,
							// 128 bits requires a 16-byte tag, or decryption fails with code 2001.
							if (owner.GetTagLength() / 8 != this.GetDigest().Length)
								throw new ErrorCodeException(2001, message);
					}
				}
				// Clearing the chain bit makes this the last call, so the provider finishes the
				// message and produces or checks the tag.
				cipherInfo.Flags &= ~BCryptAesBase.StateBusy;

				return TransformCore(inputBuffer, inputOffset, inputCount);
			}

			/// <summary>
			/// Prepends any pending bytes, then, while chaining, holds back count % 16 bytes. For
			/// example, 4 pending plus 30 new bytes is 34, so 32 bytes are processed and 2 are
			/// kept.
			/// </summary>
			private byte[] TransformCore(byte[] input, int offset, int count)
			{
				byte[] combined, data;
				int remainder;

				// While deferring output, pending bytes are not prepended.
				if (!this.deferOutput)
				{
					if (pendingBytes != null && pendingBytes.Length > 0)
					{
						combined = new byte[pendingBytes.Length + count];
						NetworkHelper.CopyBytes(pendingBytes, 0, combined, 0, pendingBytes.Length);
						NetworkHelper.CopyBytes(input, offset, combined, pendingBytes.Length, count);

						pendingBytes = null;
						input = combined;
						offset = 0;
						count = input.Length;
					}
				}

				data = null;
				try
				{
					data = input;
					if ((this.cipherInfo.Flags & BCryptAesBase.StateBusy) == BCryptAesBase.StateBusy)
					{
						// The divisor is the block size in bytes, 128 / 8 = 16.
						remainder = count % (owner.BlockSize / 8);
						if (remainder > 0)
						{
							count -= remainder;
							pendingBytes = TextUtil.Y(data, offset + count, remainder);
						}
					}

					// A separate copy is made only when the range does not cover the whole array.
					if (offset > 0 || count != input.Length)
					{
						data = new byte[count];
						System.Array.Copy(input, offset, data, 0, data.Length);
					}

					// A deferred call with nothing to process skips the provider.
					if (this.deferOutput && count == 0)
					{
						return SecurityProviderBase.EmptyBytes;
					}

					if (encrypting)
					{
						// Both directions pass chainBuffer as the iv and the live cipherInfo by
						// ref, so chained state persists between calls.
						return BCryptNative.EncryptData(owner.keyHandle, data, this.chainBuffer, ref this.cipherInfo);
					}

					return BCryptNative.DecryptData(owner.keyHandle, data, this.chainBuffer, ref this.cipherInfo);
				}
				finally
				{
					// Wipes only the temporary copy, never the caller's array.
					if (data != input)
					{
						System.Array.Clear(data, 0, data.Length);
					}
				}
			}

			/// <summary>
			/// Frees the unmanaged buffers if Dispose was never called.
			/// </summary>
			~BCryptTransform()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				System.GC.SuppressFinalize(this);
			}

			private void Dispose(bool disposing)
			{
				cipherInfo.Dispose();
			}

			/// <summary>
			/// Clears finalized and rebuilds cipherInfo for the new nonce, associated data and tag.
			/// </summary>
			public void Restart(byte[] nonce, byte[] authData, byte[] tag, int tagLength)
			{
				finalized = false;
				this.Initialize(nonce, authData, tag, tagLength);
				// Runs after Initialize, so the later length check in TransformFinalBlock sees the
				// new tag length.
				owner.SetTagLength(tagLength);
			}
		}

		/// <summary>
		/// Wraps an encrypting BCryptTransform, which CreateEncryptorInternal returns. The CBC and
		/// no-padding arguments go only to the base class.
		/// </summary>
		private sealed class CipherDecryptor : CipherModeBase, IDigestTransform, System.Security.Cryptography.ICryptoTransform, System.IDisposable
		{
			private BCryptTransform transform = null;
			public CipherDecryptor(BCryptAesBase cipher) : base(cipher.IV, cipher.BlockSize, cipher.BlockSize, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, cipher.FeedbackSize)
			{
				transform = new BCryptTransform(cipher, true);
				dj = true;
				transform.SetDeferOutput(cipher.GetFlag());
			}

			/// <summary>
			/// Restarts with an empty tag, so the next final block computes a fresh one.
			/// </summary>
			public override void ProcessFinalBlock(byte[] nonce, byte[] authData, int tagLength)
			{
				transform.Restart(nonce, authData, SecurityProviderBase.EmptyBytes, tagLength);
			}

			/// <summary>
			/// Transforms the block in place. The count written is not used here.
			/// </summary>
			protected override void ProcessBlock()
			{
				transform.TransformBlock(df, 0, df.Length, df, 0);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				return transform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
			}

			public byte[] GetDigest()
			{
				return transform.GetDigest();
			}

			/// <summary>
			/// Accepts a key and ignores it.
			/// </summary>
			public void SetKey(byte[] key)
			{
			}
		}

		private sealed partial class CipherEncryptor : DecryptModeBase, IDigestTransform, System.Security.Cryptography.ICryptoTransform, System.IDisposable
		{
			/// <summary>
			/// A decrypting transform, built with encrypt set to false.
			/// </summary>
			private BCryptTransform transform = null;
			public CipherEncryptor(BCryptAesBase cipher) : base(cipher.IV, cipher.BlockSize, cipher.BlockSize, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, cipher.FeedbackSize)
			{
				transform = new BCryptTransform(cipher, false);
				dj = true;
				transform.SetDeferOutput(cipher.GetFlag());
			}

			/// <summary>
			/// Passes the expected tag along, so the final decrypt call can check it.
			/// </summary>
			public override void FinishDecryption(byte[] nonce, byte[] authData, byte[] tag, int tagLength)
			{
				transform.Restart(nonce, authData, tag, tagLength);
			}

			protected override void ProcessBlock()
			{
				transform.TransformBlock(df, 0, df.Length, df, 0);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				return transform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
			}

			public byte[] GetDigest()
			{
				return transform.GetDigest();
			}

			/// <summary>
			/// Forwards to BCryptTransform.SetKey, which replaces the tag buffer.
			/// </summary>
			public void SetKey(byte[] key)
			{
				transform.SetKey(key);
			}
		}

		public bool GetFlag()
		{
			return this.flag;
		}

		public void SetFlag(bool value)
		{
			this.flag = value;
		}

		/// <summary>
		/// Returns true for GCM, which enables both the chain bit and TransformBlock output.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsNotCcmMode()
		{
			return this.chainingMode != BCryptNative.ChainingModeCcm;
		}

		/// <summary>
		/// Ignores key, iv and authData. The transform uses the cipher's current IV, associated
		/// data and imported key handle.
		/// </summary>
		public override IDigestTransform CreateEncryptorInternal(byte[] key, byte[] iv, byte[] authData)
		{
			BCryptAesBase.CipherDecryptor transform = new BCryptAesBase.CipherDecryptor(this);
			return transform;
		}

		/// <summary>
		/// Also ignores its arguments. The expected tag comes from GetTag().
		/// </summary>
		public override IDigestTransform CreateDecryptorInternal(byte[] key, byte[] iv, byte[] authData, byte[] tag)
		{
			BCryptAesBase.CipherEncryptor transform = new BCryptAesBase.CipherEncryptor(this);
			return transform;
		}

		/// <summary>
		/// KeySizeValue/8 bytes, for example 128 bits gives 16 bytes. Going through SetKey makes
		/// sure the key is imported.
		/// </summary>
		public override void GenerateKey()
		{
				this.SetKey(CryptoUtil.GenerateRandomBytes(this.KeySizeValue / 8));
		}

		/// <summary>
		/// The base class stores Key first, because ImportKeyBlob reads Key.
		/// </summary>
		public override void SetKey(byte[] key)
		{
			base.SetKey(key);
			ImportKeyBlob();
		}

		/// <summary>
		/// Destroys the key before freeing the object memory it uses.
		/// </summary>
		private void ReleaseKey()
		{
			if (keyHandle != System.IntPtr.Zero)
			{
				BCryptNative.DestroyKey(keyHandle);
				keyHandle = System.IntPtr.Zero;
			}
			if (keyObject != System.IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(keyObject);
				keyObject = System.IntPtr.Zero;
			}
		}

		~BCryptAesBase()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// Runs the same steps whether or not disposing is set. Zeroing the handles makes a repeat
		/// call harmless.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			this.ReleaseKey();
			if (AlgorithmHandle != System.IntPtr.Zero)
			{
				BCryptNative.CloseAlgorithmProvider(AlgorithmHandle, 0);
				AlgorithmHandle = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// Builds a key-data blob and imports it into a fresh key object sized by ObjectLength. The
		/// layout is the 4-byte header, a 4-byte version, a 4-byte key length, then the key.
		/// </summary>
		private void ImportKeyBlob()
		{
			// Read again on every import, because the object size comes from the provider.
			byte[] objectLengthBytes = BCryptNative.GetPropertyBytes(AlgorithmHandle, BCryptNative.ObjectLengthProperty);
			int objectLength = System.BitConverter.ToInt32(objectLengthBytes, 0);
			this.ReleaseKey();
			keyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(objectLength);
			int versionSize = 4;
			int lengthSize = 4;
			// For a 16-byte key, the blob is 4 + 4 + 4 + 16 = 28 bytes.
			byte[] blob = new byte[BCryptNative.MagicHeader3.Length + versionSize + lengthSize + Key.Length];
			int offset = 0;
			NetworkHelper.CopyBytes(BCryptNative.MagicHeader3, 0, blob, offset, BCryptNative.MagicHeader3.Length);
			offset += BCryptNative.MagicHeader3.Length;
			// Writes version 1 into the first byte. The other three version bytes stay zero.
			blob[offset] = 1;
			offset += versionSize;
			// BitConverter writes the length in the machine's byte order.
			byte[] keyLengthBytes = System.BitConverter.GetBytes(Key.Length);
			NetworkHelper.CopyBytes(keyLengthBytes, 0, blob, offset, lengthSize);
			offset += lengthSize;
			NetworkHelper.CopyBytes(Key, 0, blob, offset, Key.Length);
			// keyHandle is written only when the import succeeds. A nonzero status throws code
			// 1004.
			uint status = BCryptNative.ImportKey(AlgorithmHandle, System.IntPtr.Zero, BCryptNative.KeyDataBlobType, out keyHandle, keyObject, objectLength, blob, blob.Length, 0);
			if (status != 0)
			{
				throw new ErrorCodeException(1004, string.Format("Cannot import key, status code:{0}", status));
			}
		}
	}

	/// <summary>
	/// Configures the provider handle for GCM, so keys imported afterwards use that mode.
	/// </summary>
	internal sealed class AesGcmAlgorithm : BCryptAesBase
	{
		public AesGcmAlgorithm()
		{
			// CNG property strings are UTF-16, hence Encoding.Unicode.
			byte[] mode = System.Text.Encoding.Unicode.GetBytes(BCryptNative.ChainingModeGcm);
			BCryptNative.SetPropertyChecked(this.AlgorithmHandle, BCryptNative.ChainingModeProperty, mode);
		}

		public override void GenerateIV()
		{
			// A 12-byte (96-bit) nonce.
			SetIV(CryptoUtil.GenerateRandomBytes(12));
		}
	}

	/// <summary>
	/// Defaults to a 256-bit key in CBC mode with no padding. Transforms come from CipherTransform.
	/// </summary>
	internal sealed class AesCbcAlgorithm : BlockCipherBase
	{
		public AesCbcAlgorithm()
		{
			LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1]{new System.Security.Cryptography.KeySizes(128, 256, 64)};
			LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1]{new System.Security.Cryptography.KeySizes(128, 128, 0)};
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = System.Security.Cryptography.CipherMode.CBC;
			PaddingValue = System.Security.Cryptography.PaddingMode.None;
		}

		/// <summary>
		/// Passes the current Mode, Padding and FeedbackSize along with the supplied key and IV.
		/// </summary>
		public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new CipherTransform(rgbKey, rgbIV, false, ModeValue, PaddingValue, FeedbackSize);
		}

		public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new CipherTransform(rgbKey, rgbIV, true, ModeValue, PaddingValue, FeedbackSize);
		}

		/// <summary>
		/// One block, 128 / 8 = 16 bytes.
		/// </summary>
		public override void GenerateIV()
		{
			SetIV(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override void GenerateKey()
		{
			SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
		}
	}

	/// <summary>
	/// Adapts CngCipherTransform to ICryptoTransform. Every call goes through its *FinalBlock
	/// methods, and the last flag says whether the call is final.
	/// </summary>
	internal sealed class CipherTransform : System.Security.Cryptography.ICryptoTransform
	{
		private bool encrypting;
		private CngCipherTransform cipher = new CngCipherTransform();

		public int InputBlockSize
		{
			get
			{
				return 128;
			}
		}

		public int OutputBlockSize
		{
			get
			{
				return 128;
			}
		}

		public bool CanTransformMultipleBlocks
		{
			get
			{
				return true;
			}
		}

		public bool CanReuseTransform
		{
			get
			{
				return true;
			}
		}

		public CipherTransform(byte[] key, byte[] iv, bool encrypt, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize)
		{
			encrypting = encrypt;
			cipher.Initialize(key, iv, encrypt, mode, padding, feedbackSize);
		}

		/// <summary>
		/// The false flag marks an intermediate block.
		/// </summary>
		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			if (encrypting)
				return cipher.EncryptFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			else return cipher.DecryptFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			int written;
			byte[] output, result;
			int blockSize;
			byte[] padded, trimmed;

			// CFB with no padding and a partial last block is zero-filled to a whole block, run,
			// and then cut back. If the block size is 16 and inputCount is 20, 32 bytes are
			// processed and 20 are returned.
			if (cipher.GetCipherMode() == System.Security.Cryptography.CipherMode.CFB)
			{
				if (cipher.GetPaddingMode() == System.Security.Cryptography.PaddingMode.None)
				{
					blockSize = cipher.GetBlockSize();
					if (inputCount % blockSize != 0)
					{
						padded = new byte[(inputCount / blockSize + 1) * blockSize];
						System.Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
						output = new byte[padded.Length];
						if (encrypting)
						{
							written = cipher.EncryptFinalBlock(padded, 0, padded.Length, output, 0, true);
						}
						else
						{
							written = cipher.DecryptFinalBlock(padded, 0, padded.Length, output, 0, true);
						}
						trimmed = new byte[inputCount];
						System.Array.Copy(output, 0, trimmed, 0, inputCount);
						return trimmed;
					}
				}
			}
			if (encrypting)
			{
				// The extra 16 bytes leave room for up to one block of padding.
				output = new byte[inputCount + 16];
				written = cipher.EncryptFinalBlock(inputBuffer, inputOffset, inputCount, output, 0, true);
			}
			else
			{
				output = new byte[inputCount];
				written = cipher.DecryptFinalBlock(inputBuffer, inputOffset, inputCount, output, 0, true);
			}
			// Only the bytes actually written are returned.
			result = new byte[written];
			System.Array.Copy(output, 0, result, 0, written);
			return result;
		}

		public void Dispose()
		{
			cipher.Dispose();
			System.GC.SuppressFinalize(this);
		}
	}
}
