using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Base of the managed symmetric algorithms. It is a <see cref="SymmetricAlgorithm" /> whose key and IV are set
	/// through overridable methods (so that an algorithm can adjust or check them), and whose mode may also be
	/// CTS or counter mode (<see cref="CipherModeBase.CounterMode" />), which the framework's setter refuses.
	/// </summary>
	internal abstract class CipherBase : SymmetricAlgorithm
	{
		protected CipherBase()
		{
		}

		/// <summary>
		/// Sets the legal key and block sizes and the default key and block size; the feedback size is the block
		/// size, the mode CBC and the padding none.
		/// </summary>
		protected CipherBase(KeySizes keySizes, KeySizes blockSizes, int keySize, int blockSize)
		{
			LegalKeySizesValue = new KeySizes[] { keySizes };
			LegalBlockSizesValue = new KeySizes[] { blockSizes };
			KeySizeValue = keySize;
			BlockSizeValue = blockSize;
			FeedbackSizeValue = blockSize;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		/// <summary>
		/// Sets a random key of the current key size.
		/// </summary>
		public override void GenerateKey()
		{
			SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
		}

		/// <summary>
		/// Sets a random IV of the block size.
		/// </summary>
		public override void GenerateIV()
		{
			SetIV(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
		}

		/// <summary>
		/// Sets the key; its length must be one of the legal key sizes.
		/// </summary>
		public virtual void SetKey(byte[] key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (!ValidKeySize(key.Length * 8))
			{
				throw new CryptographicException("Specified key is not a valid size for this algorithm.");
			}
			KeyValue = (byte[])key.Clone();
			KeySizeValue = key.Length * 8;
		}

		/// <summary>
		/// Sets the key; the name some algorithms override.
		/// </summary>
		public virtual void SetKeyBytes(byte[] key)
		{
			SetKey(key);
		}

		/// <summary>
		/// Sets the initialization vector; its length must be the block size.
		/// </summary>
		public virtual void SetIV(byte[] iv)
		{
			if (iv == null)
			{
				throw new ArgumentNullException("iv");
			}
			if (iv.Length != BlockSizeValue / 8)
			{
				throw new CryptographicException("Specified initialization vector (IV) does not match the block size for this algorithm.");
			}
			IVValue = (byte[])iv.Clone();
		}

		/// <summary>
		/// Returns a copy of the initialization vector, generating one first if none is set.
		/// </summary>
		public virtual byte[] GetIV()
		{
			if (IVValue == null)
			{
				GenerateIV();
			}
			return (byte[])IVValue.Clone();
		}

		/// <summary>
		/// Same as <see cref="SetKey" />.
		/// </summary>
		public void T(byte[] key)
		{
			SetKey(key);
		}

		/// <summary>
		/// Same as <see cref="SetIV" />.
		/// </summary>
		public void r(byte[] iv)
		{
			SetIV(iv);
		}

		/// <summary>
		/// The block size in bits.
		/// </summary>
		public int GetBlockSize()
		{
			return BlockSizeValue;
		}

		/// <summary>
		/// An encryptor of this algorithm's block size, mode, padding and feedback size over a block function that
		/// encrypts one block in place. A stream cipher (<paramref name="direct" />) has all data handed to the
		/// function at once, without padding.
		/// </summary>
		protected ICryptoTransform CreateBlockEncryptor(byte[] iv, Action<byte[]> encryptBlock, bool direct = false)
		{
			return new BlockFunctionEncryptor(encryptBlock, iv, BlockSizeValue / 8, ModeValue, PaddingValue, FeedbackSizeValue, direct);
		}

		/// <summary>
		/// A decryptor like <see cref="CreateBlockEncryptor" />; the stream modes (CFB, OFB, counter) run the cipher
		/// forwards with <paramref name="encryptBlock" />, the others use <paramref name="decryptBlock" />.
		/// </summary>
		protected ICryptoTransform CreateBlockDecryptor(byte[] iv, Action<byte[]> encryptBlock, Action<byte[]> decryptBlock, bool direct = false)
		{
			return new BlockFunctionDecryptor(encryptBlock, decryptBlock, iv, BlockSizeValue / 8, ModeValue, PaddingValue, FeedbackSizeValue, direct);
		}

		/// <summary>
		/// Reads a big-endian 32-bit word.
		/// </summary>
		internal static uint ReadBigEndian(byte[] data, int offset)
		{
			return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
		}

		/// <summary>
		/// Writes a 32-bit word big-endian.
		/// </summary>
		internal static void WriteBigEndian(uint value, byte[] data, int offset)
		{
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}

		public override byte[] Key
		{
			get
			{
				return base.Key;
			}
			set
			{
				SetKey(value);
			}
		}

		public override byte[] IV
		{
			get
			{
				return GetIV();
			}
			set
			{
				SetIV(value);
			}
		}

		/// <summary>
		/// The cipher mode: ECB, CBC, OFB, CFB, CTS or counter mode.
		/// </summary>
		public override CipherMode Mode
		{
			get
			{
				return ModeValue;
			}
			set
			{
				if (value < CipherMode.CBC || value > CipherModeBase.CounterMode)
				{
					throw new CryptographicException("Specified cipher mode is not valid for this algorithm.");
				}
				ModeValue = value;
			}
		}

		/// <summary>
		/// Encryption in the chosen mode with a given block function.
		/// </summary>
		private sealed class BlockFunctionEncryptor : CipherModeBase
		{
			private readonly Action<byte[]> encryptBlock;

			internal BlockFunctionEncryptor(Action<byte[]> encryptBlock, byte[] iv, int blockSize, CipherMode mode, PaddingMode padding, int feedbackSize, bool direct)
				: base(iv, blockSize, blockSize, mode, padding, feedbackSize)
			{
				this.encryptBlock = encryptBlock;
				canReuseTransform = true;
				canTransformMultipleBlocks = true;
				DirectMode = direct;
			}

			protected override void ProcessBlock()
			{
				encryptBlock(WorkBlock);
			}
		}

		/// <summary>
		/// Decryption in the chosen mode with given block functions; the stream modes run the cipher forwards.
		/// </summary>
		private sealed class BlockFunctionDecryptor : DecryptModeBase
		{
			private readonly Action<byte[]> encryptBlock;
			private readonly Action<byte[]> decryptBlock;

			internal BlockFunctionDecryptor(Action<byte[]> encryptBlock, Action<byte[]> decryptBlock, byte[] iv, int blockSize, CipherMode mode, PaddingMode padding, int feedbackSize, bool direct)
				: base(iv, blockSize, blockSize, mode, padding, feedbackSize)
			{
				this.encryptBlock = encryptBlock;
				this.decryptBlock = decryptBlock;
				canReuseTransform = true;
				canTransformMultipleBlocks = true;
				DirectMode = direct;
			}

			protected override void ProcessBlock()
			{
				if (ModeValue == CipherMode.CFB || ModeValue == CipherMode.OFB || ModeValue == CipherModeBase.CounterMode)
				{
					encryptBlock(WorkBlock);
				}
				else
				{
					decryptBlock(WorkBlock);
				}
			}
		}
	}
}
