using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// XXTEA, the corrected Block TEA (Wheeler and Needham, 1998): a 128-bit key and a block of any whole number
	/// of 32-bit words (64 bits by default, up to 1024), with 6 + 52 / n cycles. The block and the key are read as
	/// big-endian words.
	/// </summary>
	internal sealed class XxteaAlgorithm : CipherBase
	{
		private const uint Delta = 0x9E3779B9;

		public XxteaAlgorithm()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 1024, 32) };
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
			return new XxteaEncryptTransform(rgbKey, rgbIV, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new XxteaDecryptTransform(rgbKey, rgbIV, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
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

		private static uint Mix(uint sum, uint y, uint z, int p, uint e, uint[] key)
		{
			return (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (key[(uint)(p & 3) ^ e] ^ z));
		}

		private static void EncryptBlock(byte[] block, uint[] key)
		{
			int n = block.Length / 4;
			uint[] v = new uint[n];
			for (int i = 0; i < n; i++)
			{
				v[i] = ReadWord(block, 4 * i);
			}
			int cycles = 6 + 52 / n;
			uint sum = 0;
			uint z = v[n - 1];
			uint y;
			while (cycles-- > 0)
			{
				sum += Delta;
				uint e = (sum >> 2) & 3;
				int p;
				for (p = 0; p < n - 1; p++)
				{
					y = v[p + 1];
					z = v[p] += Mix(sum, y, z, p, e, key);
				}
				y = v[0];
				z = v[n - 1] += Mix(sum, y, z, p, e, key);
			}
			for (int i = 0; i < n; i++)
			{
				WriteWord(v[i], block, 4 * i);
			}
		}

		private static void DecryptBlock(byte[] block, uint[] key)
		{
			int n = block.Length / 4;
			uint[] v = new uint[n];
			for (int i = 0; i < n; i++)
			{
				v[i] = ReadWord(block, 4 * i);
			}
			int cycles = 6 + 52 / n;
			uint sum = unchecked((uint)cycles * Delta);
			uint y = v[0];
			uint z;
			while (cycles-- > 0)
			{
				uint e = (sum >> 2) & 3;
				int p;
				for (p = n - 1; p > 0; p--)
				{
					z = v[p - 1];
					y = v[p] -= Mix(sum, y, z, p, e, key);
				}
				z = v[n - 1];
				y = v[0] -= Mix(sum, y, z, p, e, key);
				sum -= Delta;
			}
			for (int i = 0; i < n; i++)
			{
				WriteWord(v[i], block, 4 * i);
			}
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
		/// XXTEA encryption in the chosen mode.
		/// </summary>
		private sealed class XxteaEncryptTransform : CipherModeBase
		{
			private readonly uint[] key;

			internal XxteaEncryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize)
				: base(iv, blockSize, blockSize, mode, padding, feedbackSize)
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
		/// XXTEA decryption in the chosen mode; the stream modes run the cipher forwards.
		/// </summary>
		private sealed class XxteaDecryptTransform : DecryptModeBase
		{
			private readonly uint[] key;

			internal XxteaDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize)
				: base(iv, blockSize, blockSize, mode, padding, feedbackSize)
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
