using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// AES-GCM (NIST SP 800-38D) as an authenticated <see cref="AeadCipher" />: 128/192/256-bit keys, a nonce
	/// (12 bytes by default, other lengths are hashed), associated data and a tag of 96 to 128 bits (or 32 or 64).
	/// The transforms run the counter mode and GHASH of <see cref="GcmEngine" /> with the AES block function of
	/// <see cref="AesCore" />. The encryptor returns the cipher text and leaves the tag in
	/// <see cref="IDigestTransform.GetDigest" />; the decryptor checks the tag when the final block is given. For
	/// TLS records the transform is restarted with each record's nonce and associated data
	/// (<see cref="CipherModeBase.ProcessFinalBlock" />, <see cref="DecryptModeBase.FinishDecryption" />).
	/// </summary>
	internal class GcmBase : AeadCipher
	{
		private const int NonceLength = 12;

		public GcmBase()
		{
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
			LegalTagSizes = new KeySizes[] { new KeySizes(96, 128, 8), new KeySizes(32, 64, 32) };
			BlockSizeValue = 128;
			KeySizeValue = 256;
			FeedbackSizeValue = 128;
			SetTagLength(128);
		}

		public override IDigestTransform CreateEncryptorInternal(byte[] key, byte[] iv, byte[] associatedData)
		{
			return new AeadMessage.Encryptor(new GcmMessage(key), iv, associatedData, GetTagLength(), 16, FeedbackSizeValue);
		}

		public override IDigestTransform CreateDecryptorInternal(byte[] key, byte[] iv, byte[] associatedData, byte[] tag)
		{
			return new AeadMessage.Decryptor(new GcmMessage(key), iv, associatedData, tag, GetTagLength(), 16, FeedbackSizeValue);
		}

		public override void GenerateIV()
		{
			SetIV(CryptoUtil.GenerateRandomBytes(NonceLength));
		}

		/// <summary>
		/// One message at a time: the AES key schedule and the GHASH state of the current message.
		/// </summary>
		private sealed class GcmMessage : AeadMessage
		{
			private readonly uint[] roundKeys = new uint[64];
			private readonly int rounds;
			private DigestState state;
			private int tagBytes = 16;

			internal GcmMessage(byte[] key)
			{
				if (key == null)
				{
					throw new CryptographicException("AES-GCM needs a key.");
				}
				rounds = AesCore.ExpandKey(key, 0, key.Length, roundKeys, new uint[64]);
			}

			internal override int TagBytes
			{
				get
				{
					return tagBytes;
				}
			}

			/// <summary>
			/// Starts a message: derives the hash key and the first counter block from the nonce and hashes the
			/// associated data.
			/// </summary>
			internal override void Start(byte[] nonce, byte[] associatedData, int tagBits)
			{
				if (nonce == null || nonce.Length == 0)
				{
					throw new CryptographicException("AES-GCM needs a nonce.");
				}
				if (tagBits > 0)
				{
					tagBytes = tagBits / 8;
				}
				state = new DigestState();
				state.ShiftWords = roundKeys;
				state.Position = rounds;
				GcmEngine.InitializeState(state);
				GcmEngine.UpdateAad(state, nonce);
				GcmEngine.AbsorbCiphertext(state, associatedData == null ? new byte[0] : associatedData);
			}

			internal override void Process(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool encrypt)
			{
				if (state == null)
				{
					throw new CryptographicException("The AES-GCM message has not been started with a nonce.");
				}
				byte[] source = new byte[count];
				Array.Copy(input, inputOffset, source, 0, count);
				byte[] result = new byte[count];
				if (encrypt)
				{
					GcmEngine.CryptData(state, source, result, true);
				}
				else
				{
					GcmEngine.CryptData(state, result, source, false);
				}
				Array.Copy(result, 0, output, outputOffset, count);
			}

			internal override byte[] Finish()
			{
				byte[] full = new byte[16];
				GcmEngine.FinalizeTag(state, full);
				state = null;
				byte[] tag = new byte[tagBytes];
				Array.Copy(full, tag, tagBytes);
				return tag;
			}
		}
	}

	/// <summary>
	/// One message at a time of an authenticated cipher (<see cref="GcmBase" />, <see cref="ChaCha20Poly1305Algorithm" />):
	/// started with a nonce and associated data, then the data, then the tag. <see cref="Encryptor" /> and
	/// <see cref="Decryptor" /> are the transforms of those ciphers: the data goes through as it is given, the
	/// encryptor hands out the tag through GetDigest and the decryptor checks it in TransformFinalBlock. For TLS
	/// records both are restarted with each record's nonce and associated data
	/// (<see cref="CipherModeBase.ProcessFinalBlock" />, <see cref="DecryptModeBase.FinishDecryption" />).
	/// </summary>
	internal abstract class AeadMessage
	{
		/// <summary>The length in bytes of the tags <see cref="Finish" /> returns.</summary>
		internal abstract int TagBytes { get; }

		/// <summary>
		/// Whether a transform starts its first message with the nonce it is created with: by default any nonce that
		/// is not empty.
		/// </summary>
		internal virtual bool CanStart(byte[] nonce)
		{
			return nonce != null && nonce.Length > 0;
		}

		/// <summary>
		/// Whether an expected tag of this length can be checked: by default one at least <see cref="TagBytes" />
		/// long, of which the first <see cref="TagBytes" /> are compared.
		/// </summary>
		internal virtual bool AcceptsTagLength(int length)
		{
			return length >= TagBytes;
		}

		/// <summary>
		/// Starts a message with its nonce, associated data and tag length in bits (0 keeps the current length).
		/// </summary>
		internal abstract void Start(byte[] nonce, byte[] associatedData, int tagBits);

		/// <summary>
		/// Encrypts or decrypts the next part of the message.
		/// </summary>
		internal abstract void Process(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool encrypt);

		/// <summary>
		/// Ends the message and returns its tag; a new message needs <see cref="Start" /> again.
		/// </summary>
		internal abstract byte[] Finish();

		/// <summary>
		/// Encrypting transform: the cipher text is returned as it is produced, the tag after the final block.
		/// </summary>
		internal sealed class Encryptor : CipherModeBase, IDigestTransform, ICryptoTransform, IDisposable
		{
			private readonly AeadMessage message;
			private byte[] tag = new byte[0];

			internal Encryptor(AeadMessage message, byte[] nonce, byte[] associatedData, int tagBits, int blockSize, int feedbackSize)
				: base(nonce, blockSize, blockSize, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				IsInitialized = true;
				IsKeySet = true;
				DirectMode = true;
				this.message = message;
				if (message.CanStart(nonce))
				{
					message.Start(nonce, associatedData, tagBits);
				}
			}

			/// <summary>
			/// Starts the next message with its nonce, associated data and tag length in bits.
			/// </summary>
			public override void ProcessFinalBlock(byte[] nonce, byte[] associatedData, int tagLength)
			{
				tag = new byte[0];
				message.Start(nonce, associatedData, tagLength);
			}

			protected override void ProcessBlock()
			{
				// The data is processed in TransformEcb and TransformFinalBlock.
			}

			protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
			{
				message.Process(input, inputOffset, count, output, outputOffset, true);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				byte[] result = new byte[inputCount];
				message.Process(inputBuffer, inputOffset, inputCount, result, 0, true);
				tag = message.Finish();
				return result;
			}

			public byte[] GetDigest()
			{
				return tag;
			}

			public void SetKey(byte[] value)
			{
				tag = value;
			}
		}

		/// <summary>
		/// Decrypting transform: the plain text is returned as it is produced; the final block checks the tag and
		/// throws if it does not match.
		/// </summary>
		internal sealed class Decryptor : DecryptModeBase, IDigestTransform, ICryptoTransform, IDisposable
		{
			private readonly AeadMessage message;
			private byte[] tag;

			internal Decryptor(AeadMessage message, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits, int blockSize, int feedbackSize)
				: base(nonce, blockSize, blockSize, CipherMode.CBC, PaddingMode.None, feedbackSize)
			{
				IsInitialized = true;
				IsKeySet = true;
				DirectMode = true;
				this.tag = tag;
				this.message = message;
				if (message.CanStart(nonce))
				{
					message.Start(nonce, associatedData, tagBits);
				}
			}

			/// <summary>
			/// Starts the next message with its nonce, associated data, the tag that must match and its length in bits.
			/// </summary>
			public override void FinishDecryption(byte[] nonce, byte[] associatedData, byte[] expectedTag, int tagLength)
			{
				tag = expectedTag;
				message.Start(nonce, associatedData, tagLength);
			}

			protected override void ProcessBlock()
			{
				// The data is processed in TransformEcb and TransformFinalBlock.
			}

			protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
			{
				message.Process(input, inputOffset, count, output, outputOffset, false);
			}

			/// <summary>
			/// Decrypts the rest of the message and checks the tag; a wrong tag throws.
			/// </summary>
			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				byte[] result = new byte[inputCount];
				message.Process(inputBuffer, inputOffset, inputCount, result, 0, false);
				byte[] computed = message.Finish();
				int length = message.TagBytes;
				bool complete = tag != null && message.AcceptsTagLength(tag.Length);
				int difference = complete ? 0 : 1;
				if (complete)
				{
					for (int i = 0; i < length; i++)
					{
						difference |= computed[i] ^ tag[i];
					}
				}
				if (difference != 0)
				{
					Array.Clear(result, 0, result.Length);
					throw new CryptographicException("Failed to decrypt: invalid cipher/tag.");
				}
				return result;
			}

			public byte[] GetDigest()
			{
				return tag;
			}

			public void SetKey(byte[] value)
			{
				tag = value;
			}
		}
	}
}
