/*
 * Runs AES through Windows CNG in ECB, CBC, CFB, counter and XTS modes, encrypting or decrypting
 * caller buffers at given offsets. Initialize, or SetXtsKey for XTS, must run first. It opens the
 * provider, imports the key into unmanaged key-object memory and sets blockSize and counter, or
 * dataUnitSize for XTS. EncryptFinalBlock and DecryptFinalBlock send XTS to ProcessBlocks, counter
 * mode to ProcessCtr and the other modes straight to CNG, adding or removing padding only on the
 * final call. In counter mode the counter array, and in XTS dataUnitNumber, carry state between
 * calls, so successive calls continue one stream. XTS uses CNG's own XTS-AES provider when the
 * static probe finds it; otherwise it uses two ECB keys and computes the tweaks here.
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
using System.Text;
using System.Runtime.InteropServices;

namespace Asn1Codec
{
	internal sealed class CngCipherTransform
	{
		/// <summary>
		/// CipherMode has no CTR or XTS member, so these casts give values outside the named ones.
		/// Initialize and the transform methods test these values to choose the counter and XTS
		/// paths.
		/// </summary>
		private const CipherMode CtrMode = (CipherMode)6;

		private const CipherMode XtsMode = (CipherMode)7;

		/// <summary>
		/// Set once by the static constructor. True means CNG's XTS-AES provider opened, so
		/// SetXtsKey and ProcessBlocks hand XTS to CNG instead of the software tweak path.
		/// </summary>
		private static bool xtsSupported;

		private CipherMode cipherMode;

		private PaddingMode paddingMode;

		/// <summary>
		/// Holds the IV copied into 16 bytes and is passed to CNG as the IV for CBC and CFB. In
		/// counter mode ProcessCtr advances it once per keystream block. It is null in ECB.
		/// </summary>
		private byte[] counter;

		/// <summary>
		/// Length handed to CNG with counter: 16, or 0 in ECB when counter is null.
		/// </summary>
		private int counterLength;

		/// <summary>
		/// Number of the next XTS data unit, starting at 0. ProcessBlocks adds the count of whole
		/// data units it processed, so consecutive calls continue the sequence.
		/// </summary>
		private long dataUnitNumber;

		/// <summary>
		/// XTS data unit size in bytes. Initialize sets 512, so the software path derives a fresh
		/// tweak every 512 / 16 = 32 blocks.
		/// </summary>
		private int dataUnitSize;

		/// <summary>
		/// Probes for the XTS-AES provider once per process. A zero status marks it usable, and the
		/// handle is closed at once because only the answer is kept.
		/// </summary>
		static CngCipherTransform()
		{
			xtsSupported = false;
			nint handle = IntPtr.Zero;
			int status = BCryptNative.OpenAlgorithmProvider(out handle, "XTS-AES", null, 0);
			xtsSupported = status == 0;
			if (handle != IntPtr.Zero)
			{
				BCryptNative.CloseAlgorithmProvider(handle, 0);
				handle = IntPtr.Zero;
			}
		}

		~CngCipherTransform()
		{
			Dispose(false);
		}

		/// <summary>
		/// length is the CFB feedback size in bits and is read only for CFB. Calling again frees
		/// the earlier key, since ReleaseKeys runs before the new key object is allocated.
		/// </summary>
		public void Initialize(byte[] key, byte[] iv, bool encryption, CipherMode mode, PaddingMode padding, int length)
		{
			int status = 0;
			paddingMode = padding;
			cipherMode = mode;
			// XTS skips the IV and chaining setup entirely; SetXtsKey builds its own provider and
			// keys with a 512-byte data unit.
			if (cipherMode == XtsMode)
			{
				SetXtsKey(key, 512);
				return;
			}
			if (mode != CipherMode.ECB)
			{
				counter = new byte[16];
				counterLength = 16;
				// An IV shorter than 16 bytes leaves the rest of the counter zero; a longer one
				// makes Array.Copy throw.
				Array.Copy(iv, 0, counter, 0, iv.Length);
			}
			else
			{
				counter = null;
				counterLength = 0;
			}
			status = BCryptNative.OpenAlgorithmProvider(out algorithm, "AES", null, 0);
			if (status != 0)
			{
				throw new ErrorCodeException(1003, "Cannot open AES algorithm provider.");
			}
			byte[] text;
			if (mode == CipherMode.CBC)
			{
				text = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeCbc);
			}
			else if (mode == CipherMode.ECB)
			{
				text = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeEcb);
			}
			else if (mode == CipherMode.CFB)
			{
				text = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeCfb);
			}
			else
			{
				// Counter mode is built on ECB: ProcessCtr encrypts counter blocks into a
				// keystream and XORs it with the data. Any other mode, such as OFB, is rejected.
				if (mode != CtrMode)
				{
					throw new ErrorCodeException(1001, "Invalid cipher mode.");
				}
				text = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeEcb);
			}
			BCryptNative.SetPropertyChecked(algorithm, BCryptNative.ChainingModeProperty, text);
			if (mode == CipherMode.CFB)
			{
				// Feedback size in bytes: length 8 gives 1 (CFB8), and 128 gives 16.
				blockSize = length / 8;
				byte[] value = BitConverter.GetBytes(blockSize);
				status = BCryptNative.SetPropertyValue(algorithm, BCryptNative.MessageBlockLengthProperty, value, 0);
				// This one status is tolerated for every feedback size except 16 bytes, where it
				// ends initialisation with an error. Any other nonzero status always does.
				if (status == -1073741637)
				{
					if (blockSize == 16)
					{
						throw new ErrorCodeException(1001, "CFB 128 cipher mode is not supported.");
					}
				}
				else if (status != 0)
				{
					throw new ErrorCodeException(1001, "Failed to set cipher mode. Error code: " + status);
				}
			}
			else
			{
				blockSize = 16;
			}
			ReleaseKeys();
			// CNG reports how much memory a key object needs. That buffer must stay allocated for
			// the key's life, and ReleaseKeys frees it after destroying the key.
			byte[] array = BCryptNative.GetPropertyBytes(algorithm, BCryptNative.ObjectLengthProperty);
			int num = BitConverter.ToInt32(array, 0);
			keyObject = Marshal.AllocHGlobal(num);
			// Key blob layout: MagicHeader3, then a 4-byte field whose first byte is 1 and the
			// rest zero, then the key length as 4 bytes from BitConverter, then the key. A 32-byte
			// key with an h-byte header gives h + 40 bytes.
			byte[] array2 = new byte[BCryptNative.MagicHeader3.Length + 4 + 4 + key.Length];
			int num2 = 0;
			Array.Copy(BCryptNative.MagicHeader3, 0, array2, num2, BCryptNative.MagicHeader3.Length);
			num2 += BCryptNative.MagicHeader3.Length;
			array2[num2] = 1;
			num2 += 4;
			byte[] value2 = BitConverter.GetBytes(key.Length);
			Array.Copy(value2, 0, array2, num2, 4);
			num2 += 4;
			Array.Copy(key, 0, array2, num2, key.Length);
			status = (int)BCryptNative.ImportKey(algorithm, IntPtr.Zero, BCryptNative.KeyDataBlobType, out keyHandle, keyObject, num, array2, array2.Length, 0u);
			if (status != 0)
			{
				throw new ErrorCodeException(1004, "Cannot import key. Error code: " + status);
			}
		}

		/// <summary>
		/// Loads an XTS key; newLength is the data unit size in bytes. With the native provider the
		/// whole newKey goes to CNG and the unit size is set on the key. Otherwise the two halves
		/// of newKey, taken through Y, are imported as separate ECB keys: the first as the data
		/// key, the second as the tweak key used by ProcessBlocks.
		/// </summary>
		public void SetXtsKey(byte[] newKey, int newLength)
		{
			ReleaseKeys();
			cipherMode = XtsMode;
			dataUnitSize = newLength;
			int status;
			if (xtsSupported)
			{
				status = BCryptNative.OpenAlgorithmProvider(out algorithm, "XTS-AES", null, 0);
				if (status != 0)
				{
					throw new ErrorCodeException(1003, "Cannot open XTS-AES algorithm provider.");
				}
				// No key object buffer is supplied here, so keyObject stays zero on the native
				// path.
				status = BCryptNative.GenerateSymmetricKey(algorithm, out keyHandle, null, 0, newKey, newKey.Length, 0);
				if (status != 0)
				{
					throw new ErrorCodeException(1004, "Failed to generate symmetric key.");
				}
				byte[] bytes = BitConverter.GetBytes(newLength);
				status = BCryptNative.SetProperty(keyHandle, BCryptNative.MessageBlockLengthProperty, bytes, bytes.Length, 0);
				if (status != 0)
				{
					throw new ErrorCodeException(1005, "Failed to set MessageBlockLength property.");
				}
				return;
			}
			byte[] array = TextUtil.Y(newKey, 0, newKey.Length / 2);
			byte[] array2 = TextUtil.Y(newKey, newKey.Length / 2, newKey.Length / 2);
			status = BCryptNative.OpenAlgorithmProvider(out algorithm, "AES", null, 0);
			if (status != 0)
			{
				throw new ErrorCodeException(1003, "Cannot open AES algorithm provider.");
			}
			// Both halves use ECB, because ProcessBlocks does the tweak chaining and ciphertext
			// stealing itself.
			BCryptNative.SetPropertyChecked(algorithm, BCryptNative.ChainingModeProperty, Encoding.Unicode.GetBytes(BCryptNative.ChainingModeEcb));
			int num = BitConverter.ToInt32(BCryptNative.GetPropertyBytes(algorithm, BCryptNative.ObjectLengthProperty), 0);
			keyObject = Marshal.AllocHGlobal(num);
			// Same blob layout as in Initialize, built with ByteBuffer, for the data key half.
			ByteBuffer keyBlob = new ByteBuffer();
			keyBlob.G(BCryptNative.MagicHeader3);
			byte[] version = new byte[4];
			version[0] = 1;
			keyBlob.G(version);
			keyBlob.L(BitConverter.GetBytes(array.Length), 0, 4);
			keyBlob.L(array, 0, array.Length);
			status = (int)BCryptNative.ImportKey(algorithm, IntPtr.Zero, BCryptNative.KeyDataBlobType, out keyHandle, keyObject, num, keyBlob.U(), keyBlob.H(), 0u);
			if (status != 0)
			{
				throw new ErrorCodeException(1004, "Cannot import key. Error code: " + status);
			}
			// The tweak key gets its own object buffer of the same size num, since each imported
			// key needs its own memory.
			tweakKeyObject = Marshal.AllocHGlobal(num);
			ByteBuffer tweakBlob = new ByteBuffer();
			tweakBlob.G(BCryptNative.MagicHeader3);
			version = new byte[4];
			version[0] = 1;
			tweakBlob.G(version);
			tweakBlob.L(BitConverter.GetBytes(array2.Length), 0, 4);
			tweakBlob.L(array2, 0, array2.Length);
			status = (int)BCryptNative.ImportKey(algorithm, IntPtr.Zero, BCryptNative.KeyDataBlobType, out tweakKeyHandle, tweakKeyObject, num, tweakBlob.U(), tweakBlob.H(), 0u);
			if (status != 0)
			{
				throw new ErrorCodeException(1004, "Cannot import key. Error code: " + status);
			}
		}

		public CipherMode GetCipherMode()
		{
			return cipherMode;
		}

		public PaddingMode GetPaddingMode()
		{
			return paddingMode;
		}

		/// <summary>
		/// This is 16, except in CFB where Initialize sets the feedback size; SetXtsKey leaves it
		/// unchanged.
		/// </summary>
		public int GetBlockSize()
		{
			return blockSize;
		}

		/// <summary>
		/// Encrypts inputCount bytes from inputOffset into outputBuffer at outputOffset and returns
		/// the bytes written. Non-final calls must supply whole 16-byte blocks. A padded final call
		/// pads the tail to a full block, so its output exceeds its input by 1 to 16 bytes.
		/// </summary>
		public int EncryptFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool finalBlock)
		{
			int result;
			if (cipherMode == XtsMode)
			{
				result = ProcessBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, dataUnitNumber, true, finalBlock);
			}
			else
			{
				int num = 0;
				bool flag = cipherMode == CtrMode;
				int num2;
				// Only CFB8 without padding accepts any length. Every other case keeps num2 as the
				// bytes past the last whole 16-byte block.
				if (paddingMode == PaddingMode.None && blockSize == 1)
				{
					num2 = 0;
				}
				else
				{
					num2 = inputCount % 16;
				}
				if (finalBlock)
				{
					if (num2 > 0 && paddingMode == PaddingMode.None)
					{
						throw new ErrorCodeException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
					}
					// Room is needed for the whole blocks plus one padded block. For example,
					// inputCount 20 with blockSize 16 gives num2 4 and requires 20 + 16 - 4 = 32
					// bytes.
					if (paddingMode != PaddingMode.None && outputBuffer.Length - outputOffset < inputCount + blockSize - num2)
					{
						throw new ErrorCodeException(1005, "The output buffer is too small.");
					}
				}
				else if (num2 > 0)
				{
					throw new ErrorCodeException(1005, "Length must be a multiple of InputBlockSize.");
				}
				int num3 = 0;
				int i = 0;
				// Only the whole-block part goes through the loop; the num2 tail is handled with
				// the padding below. When CNG consumes everything in one call, num3 reaches
				// outSize and a single pass is enough.
				int outSize = inputCount - num2;
				byte[] inputData = inputBuffer;
				byte[] outputData = outputBuffer;
				while (outSize > num3)
				{
					outSize = inputCount - num2 - num3;
					if (flag)
					{
						i = ProcessCtr(inputBuffer, inputOffset, outSize, outputBuffer, outputOffset);
					}
					else
					{
						// The CNG call takes arrays without offsets. A nonzero input offset is
						// copied to a fresh array, and a nonzero output offset gets a scratch
						// array that is copied back afterwards; with offset 0 the caller's arrays
						// are used directly.
						if (inputOffset > 0)
						{
							inputData = new byte[outSize];
							Array.Copy(inputBuffer, inputOffset, inputData, 0, inputData.Length);
						}
						if (outputOffset > 0)
						{
							outputData = new byte[outSize];
						}
						num = BCryptNative.Encrypt(keyHandle, inputData, outSize, IntPtr.Zero, counter, counterLength, outputData, outputData.Length, out i, 0);
						if (num != 0)
						{
							throw new ErrorCodeException(1005, "Encrypt Error: " + num);
						}
						if (outputOffset > 0)
						{
							Array.Copy(outputData, 0, outputBuffer, outputOffset, i);
						}
					}
					// Advancing both offsets past the bytes written makes the tail below read from
					// and write to the position just after them.
					num3 += i;
					inputOffset += i;
					outputOffset += i;
				}
				// A padded final call always emits one extra block, even when num2 is 0. In that
				// case the block is all padding; PKCS7, for example, writes sixteen 0x10 bytes.
				// For num2 4 under PKCS7, the 4 tail bytes are followed by 12 bytes of 0x0C.
				if (finalBlock && paddingMode != PaddingMode.None)
				{
					inputData = new byte[16];
					Array.Copy(inputBuffer, inputOffset, inputData, 0, num2);
					ApplyPadding(inputData, num2, 16 - num2, paddingMode);
					if (flag)
					{
						// The block is processed in place in inputData, then copied out.
						i = ProcessCtr(inputData, 0, inputData.Length, inputData, 0);
					}
					else
					{
						num = BCryptNative.Encrypt(keyHandle, inputData, inputData.Length, IntPtr.Zero, counter, counterLength, inputData, inputData.Length, out i, 0);
						if (num != 0)
						{
							throw new ErrorCodeException(1005, "Encrypt Error: " + num);
						}
					}
					Array.Copy(inputData, 0, outputBuffer, outputOffset, i);
					num3 += i;
				}
				result = num3;
			}
			return result;
		}

		/// <summary>
		/// Decrypts into outputBuffer at outputOffset and returns the plaintext length, which is
		/// shorter after a padded final call strips its padding. The input length must be a
		/// multiple of blockSize, so CFB8 accepts any length.
		/// </summary>
		public int DecryptFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, bool finalBlock)
		{
			int result;
			if (cipherMode == XtsMode)
			{
				result = ProcessBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, dataUnitNumber, false, finalBlock);
			}
			else if (inputCount == 0)
			{
				result = 0;
			}
			else
			{
				int num = 0;
				bool flag = cipherMode == CtrMode;
				// The final call needs at least one block of room at outputOffset.
				if (finalBlock && outputBuffer.Length - outputOffset < blockSize)
				{
					throw new ErrorCodeException(1005, "The output buffer is too small.");
				}
				if (inputCount % blockSize > 0)
				{
					throw new ErrorCodeException(1005, "Length must be a multiple of InputBlockSize.");
				}
				int num2 = 0;
				int num3 = 0;
				int outSize = inputCount;
				byte[] inputData = inputBuffer;
				byte[] outputData = outputBuffer;
				while (outSize > num2)
				{
					// Each pass writes at outputOffset + num2, so outputOffset stays at the start
					// of the decrypted data for RemovePadding.
					outSize = inputCount - num2;
					if (flag)
					{
						num3 = ProcessCtr(inputBuffer, inputOffset, outSize, outputBuffer, outputOffset + num2);
					}
					else
					{
						if (inputOffset > 0)
						{
							inputData = new byte[outSize];
							Array.Copy(inputBuffer, inputOffset, inputData, 0, inputData.Length);
						}
						if (outputOffset > 0)
						{
							outputData = new byte[outSize];
						}
						num = BCryptNative.Decrypt(keyHandle, inputData, outSize, IntPtr.Zero, counter, counterLength, outputData, outputData.Length, out num3, 0);
						if (num != 0)
						{
							throw new ErrorCodeException(1005, "Decrypt Error: " + num);
						}
						if (outputOffset > 0)
						{
							Array.Copy(outputData, 0, outputBuffer, outputOffset + num2, num3);
						}
					}
					num2 += num3;
					inputOffset += num3;
				}
				if (finalBlock && paddingMode != PaddingMode.None)
				{
					// RemovePadding returns a copy of the num2 decrypted bytes minus the padding,
					// which is written back to the start of the output. For example, 32 bytes
					// ending in PKCS7 byte 0x0C give 20.
					outputData = RemovePadding(outputBuffer, outputOffset, num2, paddingMode);
					Array.Copy(outputData, 0, outputBuffer, outputOffset, outputData.Length);
					num2 = outputData.Length;
				}
				result = num2;
			}
			return result;
		}

		/// <summary>
		/// Builds a keystream of ceil(dataLength / 16) counter blocks, incrementing counter after
		/// each, encrypts it with the ECB key in one call and XORs it with the input. dataLength 20
		/// gives 2 blocks, a 32-byte stream and 20 output bytes. Keystream bytes past dataLength
		/// are discarded, and the counter has already moved past their block, so the next call
		/// starts on a fresh block.
		/// </summary>
		private int ProcessCtr(byte[] inputData, int inputOffset, int dataLength, byte[] outputData, int outputOffset)
		{
			int processed = 0;
			int remaining = dataLength;
			long blocks = (dataLength + counterLength - 1) / counterLength;
			int streamLength = (int)(blocks * counterLength);
			// keyStream only grows and is reused across calls.
			if (keyStream.Length < streamLength)
			{
				keyStream = new byte[streamLength];
			}
			for (int i = 0; i < blocks; i++)
			{
				Array.Copy(counter, 0, keyStream, i * counterLength, counterLength);
				IncrementCounter(counter, 1);
			}
			int status = BCryptNative.Encrypt(keyHandle, keyStream, streamLength, IntPtr.Zero, null, 0, keyStream, streamLength, out processed, 0);
			if (status != 0)
			{
				throw new ErrorCodeException(1005, "ProcessCTR Error: " + status);
			}
			// CNG returns whole blocks, so the count is clamped to make only dataLength bytes get
			// XORed and reported.
			if (processed > remaining)
			{
				processed = remaining;
			}
			for (int i = 0; i < processed; i++)
			{
				outputData[i + outputOffset] = (byte)(inputData[i + inputOffset] ^ keyStream[i]);
			}
			return processed;
		}

		/// <summary>
		/// Adds amount to value as one big-endian unsigned number, carrying from the last byte
		/// toward the first. Overflow past the first byte is dropped, so all 0xFF wraps to all
		/// zero.
		/// </summary>
		private void IncrementCounter(byte[] value, int amount)
		{
			// Fast path for the only amount used here: 00 FF becomes 01 00.
			if (amount == 1)
			{
				for (int i = value.Length - 1; i >= 0; i--)
				{
					if ((value[i] & 255) == 255)
					{
						value[i] = 0;
					}
					else
					{
						value[i] = (byte)(value[i] + 1);
						break;
					}
				}
			}
			else
			{
				// Adds amount one byte at a time, low byte first, carrying on overflow. Adding
				// 0x1FF to 00 02: 2 + 0xFF = 0x101 keeps 01 and carries, so the next byte gets the
				// remaining 1 plus the carry, giving 02 01.
				for (int i = value.Length - 1; i >= 0; i--)
				{
					int low = amount & 255;
					amount >>= 8;
					int current = value[i];
					if (current + low > 255)
					{
						value[i] = (byte)(current + low & 255);
						amount++;
					}
					else
					{
						value[i] = (byte)(value[i] + low);
						if (amount == 0)
						{
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// XTS encryption or decryption of dataLength bytes starting at data unit dataUnit. It
		/// returns the bytes processed and advances dataUnitNumber by the whole data units covered.
		/// Input must be at least one 16-byte block. In the software path a trailing partial block
		/// is allowed only on the final call and is handled by ciphertext stealing.
		/// </summary>
		public int ProcessBlocks(byte[] inputBuffer, int inputOffset, int dataLength, byte[] outputBuffer, int outputOffset, long dataUnit, bool encrypt, bool finalBlock)
		{
			if (dataLength == 0)
			{
				return 0;
			}
			if (dataLength < 16)
			{
				throw new ErrorCodeException(1005, "Invalid Input.");
			}
			int count = 0;
			byte[] inputData = inputBuffer;
			byte[] outputData = outputBuffer;
			// Scratch arrays handle the offsets, because the CNG calls and the block loops below
			// index from 0.
			if (inputOffset > 0)
			{
				inputData = new byte[dataLength];
				Array.Copy(inputBuffer, inputOffset, inputData, 0, inputData.Length);
			}
			if (outputOffset > 0)
			{
				outputData = new byte[dataLength];
			}
			int status;
			if (xtsSupported)
			{
				// The native provider takes the data unit number, as 8 bytes from BitConverter, as
				// the IV argument. For example, 1024 bytes with a 512-byte unit advance
				// dataUnitNumber by 2.
				byte[] @params = BitConverter.GetBytes(dataUnit);
				if (encrypt)
				{
					status = BCryptNative.Encrypt(keyHandle, inputData, dataLength, IntPtr.Zero, @params, @params.Length, outputData, dataLength, out count, 0);
				}
				else
				{
					status = BCryptNative.Decrypt(keyHandle, inputData, dataLength, IntPtr.Zero, @params, @params.Length, outputData, dataLength, out count, 0);
				}
				if (status != 0)
				{
					throw new ErrorCodeException(1005, "Encrypt Error: " + status);
				}
				if (outputOffset > 0)
				{
					Array.Copy(outputData, 0, outputBuffer, outputOffset, dataLength);
				}
				dataUnitNumber += count / dataUnitSize;
				return count;
			}
			// In the software path num4 counts whole blocks and num5 tail bytes. num6 is the
			// number of blocks processed in bulk: all whole blocks, unless there is a tail, in
			// which case the last whole block is held back for ciphertext stealing.
			long num = dataUnit;
			int num2 = 0;
			int num3 = 0;
			int num4 = dataLength / 16;
			int num5 = dataLength % 16;
			if (num5 > 0 && !finalBlock)
			{
				throw new ErrorCodeException(1005, "Length is not a multiple of InputBlockSize.");
			}
			int num6 = (num5 == 0) ? num4 : (num4 - 1);
			// array3 holds one 16-byte tweak per block, rounded up so a tail block also has a
			// slot.
			byte[] array2 = new byte[16];
			byte[] array3 = new byte[(dataLength + 16 - 1) / 16 * 16];
			int j = 0;
			// At every data unit boundary (j a multiple of dataUnitSize / 16), array2 is cleared,
			// passed with the next unit number to D and encrypted with the tweak key. Within a
			// unit, mult2 updates array2 in place to give the next block's tweak.
			for (; j < num4 || j == 0; j++)
			{
				if (j % (dataUnitSize / 16) == 0)
				{
					Array.Clear(array2, 0, 16);
					TextUtil.D(num++, array2, 0, 8);
					status = BCryptNative.Encrypt(tweakKeyHandle, array2, array2.Length, IntPtr.Zero, null, 0, array2, array2.Length, out count, 0);
					if (status != 0)
					{
						throw new ErrorCodeException(1005, "Encrypt Error: " + status);
					}
				}
				Array.Copy(array2, 0, array3, j * 16, 16);
				mult2(array2);
			}
			// With a tail, one more tweak goes into slot num4 for the partial block.
			if (num5 > 0)
			{
				Array.Copy(array2, 0, array3, j * 16, 16);
			}
			// Each bulk block is XORed with its tweak, encrypted or decrypted in one ECB call,
			// then XORed with the same tweak again below.
			for (j = 0; j < num6; j++)
			{
				int num7 = j * 16;
				outputData[num7] = (byte)(inputData[num7] ^ array3[num7]);
				outputData[1 + num7] = (byte)(inputData[1 + num7] ^ array3[1 + num7]);
				outputData[2 + num7] = (byte)(inputData[2 + num7] ^ array3[2 + num7]);
				outputData[3 + num7] = (byte)(inputData[3 + num7] ^ array3[3 + num7]);
				outputData[4 + num7] = (byte)(inputData[4 + num7] ^ array3[4 + num7]);
				outputData[5 + num7] = (byte)(inputData[5 + num7] ^ array3[5 + num7]);
				outputData[6 + num7] = (byte)(inputData[6 + num7] ^ array3[6 + num7]);
				outputData[7 + num7] = (byte)(inputData[7 + num7] ^ array3[7 + num7]);
				outputData[8 + num7] = (byte)(inputData[8 + num7] ^ array3[8 + num7]);
				outputData[9 + num7] = (byte)(inputData[9 + num7] ^ array3[9 + num7]);
				outputData[10 + num7] = (byte)(inputData[10 + num7] ^ array3[10 + num7]);
				outputData[11 + num7] = (byte)(inputData[11 + num7] ^ array3[11 + num7]);
				outputData[12 + num7] = (byte)(inputData[12 + num7] ^ array3[12 + num7]);
				outputData[13 + num7] = (byte)(inputData[13 + num7] ^ array3[13 + num7]);
				outputData[14 + num7] = (byte)(inputData[14 + num7] ^ array3[14 + num7]);
				outputData[15 + num7] = (byte)(inputData[15 + num7] ^ array3[15 + num7]);
			}
			if (encrypt)
			{
				status = BCryptNative.Encrypt(keyHandle, outputData, num6 * 16, IntPtr.Zero, null, 0, outputData, num6 * 16, out count, 0);
			}
			else
			{
				status = BCryptNative.Decrypt(keyHandle, outputData, num6 * 16, IntPtr.Zero, null, 0, outputData, num6 * 16, out count, 0);
			}
			if (status != 0)
			{
				throw new ErrorCodeException(1005, "Encrypt Error: " + status);
			}
			num3 += count;
			for (j = 0; j < num6; j++)
			{
				num2 = j * 16;
				outputData[num2] ^= array3[num2];
				outputData[1 + num2] ^= array3[1 + num2];
				outputData[2 + num2] ^= array3[2 + num2];
				outputData[3 + num2] ^= array3[3 + num2];
				outputData[4 + num2] ^= array3[4 + num2];
				outputData[5 + num2] ^= array3[5 + num2];
				outputData[6 + num2] ^= array3[6 + num2];
				outputData[7 + num2] ^= array3[7 + num2];
				outputData[8 + num2] ^= array3[8 + num2];
				outputData[9 + num2] ^= array3[9 + num2];
				outputData[10 + num2] ^= array3[10 + num2];
				outputData[11 + num2] ^= array3[11 + num2];
				outputData[12 + num2] ^= array3[12 + num2];
				outputData[13 + num2] ^= array3[13 + num2];
				outputData[14 + num2] ^= array3[14 + num2];
				outputData[15 + num2] ^= array3[15 + num2];
			}
			// Ciphertext stealing on the last whole block and the num5-byte tail. Encryption uses
			// the tweak of block num6 first and block num6 + 1 second; decryption swaps them, as
			// XTS requires. For 40 bytes, num6 is 1: block 1 becomes CC, and CC's first 8 bytes
			// become the output tail. The 8 input tail bytes plus CC's last 8 bytes form a block
			// written back at bytes 16 to 31.
			if (num5 > 0)
			{
				byte[] array4 = new byte[16];
				int num8;
				int num9;
				if (encrypt)
				{
					num8 = num6 * 16;
					num9 = (num6 + 1) * 16;
				}
				else
				{
					num9 = num6 * 16;
					num8 = (num6 + 1) * 16;
				}
				for (int k = 0; k < 16; k++)
				{
					outputData[k + num6 * 16] = (byte)(inputData[k + num6 * 16] ^ array3[k + num8]);
				}
				Array.Copy(outputData, num6 * 16, array4, 0, 16);
				if (encrypt)
				{
					status = BCryptNative.Encrypt(keyHandle, array4, 16, IntPtr.Zero, null, 0, array4, array4.Length, out count, 0);
				}
				else
				{
					status = BCryptNative.Decrypt(keyHandle, array4, 16, IntPtr.Zero, null, 0, array4, array4.Length, out count, 0);
				}
				if (status != 0)
				{
					throw new ErrorCodeException(1005, "Encrypt Error: " + status);
				}
				num3 += count;
				for (int l = 0; l < 16; l++)
				{
					outputData[l + num6 * 16] = (byte)(array4[l] ^ array3[l + num8]);
				}
				// array5 is the same buffer as array4 and is now fully overwritten with the input
				// tail and the stolen bytes.
				byte[] array5 = array4;
				for (int m = 0; m < num5; m++)
				{
					array5[m] = inputData[m + (num6 + 1) * 16];
					outputData[m + (num6 + 1) * 16] = outputData[m + num6 * 16];
				}
				for (int m = num5; m < 16; m++)
				{
					array5[m] = outputData[m + num6 * 16];
				}
				for (int k = 0; k < 16; k++)
				{
					array5[k] ^= array3[k + num9];
				}
				if (encrypt)
				{
					status = BCryptNative.Encrypt(keyHandle, array5, 16, IntPtr.Zero, null, 0, array5, 16, out count, 0);
				}
				else
				{
					status = BCryptNative.Decrypt(keyHandle, array5, 16, IntPtr.Zero, null, 0, array5, 16, out count, 0);
				}
				if (status != 0)
				{
					throw new ErrorCodeException(1005, "Encrypt Error: " + status);
				}
				// Only the num5 tail bytes are counted here, since the rewritten block replaces
				// one already counted; the 40-byte case totals 16 + 16 + 8 = 40.
				num3 += num5;
				for (int l = 0; l < 16; l++)
				{
					outputData[l + num6 * 16] = (byte)(array5[l] ^ array3[l + num9]);
				}
			}
			// Only whole data units count, so a call of fewer than dataUnitSize bytes leaves
			// dataUnitNumber unchanged.
			dataUnitNumber += num3 / dataUnitSize;
			if (outputOffset > 0)
			{
				Array.Copy(outputData, 0, outputBuffer, outputOffset, dataLength);
			}
			return num3;
		}

		private void mult2(byte[] x)
		{
			SystemCrypto.Mul2(x);
		}

		/// <summary>
		/// Releases native resources now and suppresses the finalizer, since the handles are
		/// already released.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Both Dispose and the finalizer come here. Handles are zeroed after release, so a second
		/// call does nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			ReleaseKeys();
			if (algorithm != IntPtr.Zero)
			{
				BCryptNative.CloseAlgorithmProvider(algorithm, 0);
				algorithm = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Each key handle is destroyed before its object buffer is freed, since CNG uses that
		/// memory for the key while the handle lives. The tweak pair is nonzero only after a
		/// software XTS key.
		/// </summary>
		private void ReleaseKeys()
		{
			if (keyHandle != IntPtr.Zero)
			{
				BCryptNative.DestroyKey(keyHandle);
				keyHandle = IntPtr.Zero;
			}
			if (keyObject != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(keyObject);
				keyObject = IntPtr.Zero;
			}
			if (tweakKeyHandle != IntPtr.Zero)
			{
				BCryptNative.DestroyKey(tweakKeyHandle);
				tweakKeyHandle = IntPtr.Zero;
			}
			if (tweakKeyObject != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(tweakKeyObject);
				tweakKeyObject = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Writes length padding bytes at offset. Length 0 leaves data unchanged, and an unlisted
		/// mode such as None writes nothing. With length 12, PKCS7 writes twelve 0x0C bytes,
		/// ANSIX923 eleven zeros then 0x0C, ISO10126 eleven random bytes then 0x0C, and Zeros
		/// twelve zeros.
		/// </summary>
		private static void ApplyPadding(byte[] data, int offset, int length, PaddingMode type)
		{
			if (length > 0)
			{
				switch (type)
				{
				case PaddingMode.ISO10126:
					CryptoUtil.FillRandomSegment(data, offset, length - 1);
					data[offset + length - 1] = (byte)length;
					break;
				case PaddingMode.ANSIX923:
					for (int i = 0; i < length - 1; i++)
					{
						data[offset + i] = 0;
					}
					data[offset + length - 1] = (byte)length;
					break;
				case PaddingMode.Zeros:
					for (int i = 0; i < length; i++)
					{
						data[offset + i] = 0;
					}
					break;
				case PaddingMode.PKCS7:
					for (int i = 0; i < length; i++)
					{
						data[offset + i] = (byte)length;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Returns a new array holding the first length - num bytes. num is the last byte's value
		/// for ISO10126, ANSIX923 and PKCS7, or the count of trailing zero bytes for Zeros. A pad
		/// count above length throws, and length 0 returns an empty array.
		/// </summary>
		private static byte[] RemovePadding(byte[] data, int offset, int length, PaddingMode type)
		{
			int num = 0;
			if (length > 0)
			{
				switch (type)
				{
				case PaddingMode.ISO10126:
				{
					byte b = data[offset + length - 1];
					num = (int)b;
					break;
				}
				case PaddingMode.ANSIX923:
				{
					byte b = data[offset + length - 1];
					num = (int)b;
					break;
				}
				case PaddingMode.Zeros:
					while (length > num && data[offset + length - num - 1] == 0)
					{
						num++;
					}
					break;
				case PaddingMode.PKCS7:
				{
					byte b = data[offset + length - 1];
					num = (int)b;
					break;
				}
				}
				if (num > length)
				{
					throw new ErrorCodeException(1002, "Invalid padding. This may be an indication that the key is incorrect.");
				}
			}
			byte[] array = new byte[length - num];
			Array.Copy(data, offset, array, 0, array.Length);
			return array;
		}

		/// <summary>
		/// Bytes per cipher step: 16, or the CFB feedback size set by Initialize.
		/// </summary>
		private int blockSize = 16;

		/// <summary>
		/// AES or XTS-AES provider handle, opened by Initialize or SetXtsKey and closed by Dispose.
		/// </summary>
		private nint algorithm = IntPtr.Zero;

		/// <summary>
		/// Data key handle; it and keyObject, the unmanaged memory backing it, are released
		/// together in ReleaseKeys.
		/// </summary>
		private nint keyHandle = IntPtr.Zero;

		private nint keyObject = IntPtr.Zero;

		/// <summary>
		/// Tweak key handle and its buffer are set only by the software XTS path of SetXtsKey.
		/// </summary>
		private nint tweakKeyHandle = IntPtr.Zero;

		private nint tweakKeyObject = IntPtr.Zero;

		/// <summary>
		/// Counter-mode keystream scratch buffer, grown by ProcessCtr as needed.
		/// </summary>
		private byte[] keyStream = SecurityProviderBase.EmptyBytes;
	}
}
