using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// XTEA (Needham and Wheeler, 1997): 64-bit blocks, a 128-bit key and 32 cycles. The block and the key are
	/// read as big-endian words.
	/// </summary>
	internal sealed class XteaAlgorithm : CipherBase
	{
		private const uint Delta = 0x9E3779B9;
		private const int Cycles = 32;

		public XteaAlgorithm()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey()
		{
			SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			SetIV(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new XteaEncryptTransform(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new XteaDecryptTransform(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		private static uint[] LoadKey(byte[] key)
		{
			if (key == null || key.Length != 16)
			{
				throw new CryptographicException("Specified key is not a valid size for this algorithm.");
			}
			uint[] words = new uint[4];
			for (int i = 0; i < 4; i++)
			{
				words[i] = ReadWord(key, 4 * i);
			}
			return words;
		}

		private static void EncryptBlock(byte[] block, uint[] key)
		{
			uint v0 = ReadWord(block, 0);
			uint v1 = ReadWord(block, 4);
			uint sum = 0;
			for (int i = 0; i < Cycles; i++)
			{
				v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
				sum += Delta;
				v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
			}
			WriteWord(v0, block, 0);
			WriteWord(v1, block, 4);
		}

		private static void DecryptBlock(byte[] block, uint[] key)
		{
			uint v0 = ReadWord(block, 0);
			uint v1 = ReadWord(block, 4);
			uint sum = unchecked((uint)(Delta * Cycles));
			for (int i = 0; i < Cycles; i++)
			{
				v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
				sum -= Delta;
				v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
			}
			WriteWord(v0, block, 0);
			WriteWord(v1, block, 4);
		}

		private static uint ReadWord(byte[] data, int offset)
		{
			return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
		}

		private static void WriteWord(uint value, byte[] data, int offset)
		{
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}

		/// <summary>
		/// XTEA encryption in the chosen mode.
		/// </summary>
		private sealed class XteaEncryptTransform : CipherModeBase
		{
			private readonly uint[] key;

			internal XteaEncryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
				: base(iv, 8, 8, mode, padding, feedbackSize)
			{
				this.key = LoadKey(key);
				canReuseTransform = true;
				canTransformMultipleBlocks = true;
			}

			protected override void ProcessBlock()
			{
				EncryptBlock(WorkBlock, key);
			}
		}

		/// <summary>
		/// XTEA decryption in the chosen mode; the stream modes run the cipher forwards.
		/// </summary>
		private sealed class XteaDecryptTransform : DecryptModeBase
		{
			private readonly uint[] key;

			internal XteaDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
				: base(iv, 8, 8, mode, padding, feedbackSize)
			{
				this.key = LoadKey(key);
				canReuseTransform = true;
				canTransformMultipleBlocks = true;
			}

			protected override void ProcessBlock()
			{
				if (ModeValue == CipherMode.CFB || ModeValue == CipherMode.OFB || ModeValue == CipherModeBase.CounterMode)
				{
					EncryptBlock(WorkBlock, key);
				}
				else
				{
					DecryptBlock(WorkBlock, key);
				}
			}
		}
	}
}
