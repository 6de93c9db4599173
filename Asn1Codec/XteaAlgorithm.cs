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

		public XteaAlgorithm() : base(new KeySizes(128, 128, 0), new KeySizes(64, 64, 0), 128, 64)
		{
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			uint[] key = LoadKey(rgbKey);
			return CreateBlockEncryptor(rgbIV, block => EncryptBlock(block, key));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			uint[] key = LoadKey(rgbKey);
			return CreateBlockDecryptor(rgbIV, block => EncryptBlock(block, key), block => DecryptBlock(block, key));
		}

		/// <summary>
		/// The 128-bit key as four big-endian words (the key of XXTEA too).
		/// </summary>
		internal static uint[] LoadKey(byte[] key)
		{
			if (key == null || key.Length != 16)
			{
				throw new CryptographicException("Specified key is not a valid size for this algorithm.");
			}
			uint[] words = new uint[4];
			for (int i = 0; i < 4; i++)
			{
				words[i] = ReadBigEndian(key, 4 * i);
			}
			return words;
		}

		private static void EncryptBlock(byte[] block, uint[] key)
		{
			uint v0 = ReadBigEndian(block, 0);
			uint v1 = ReadBigEndian(block, 4);
			uint sum = 0;
			for (int i = 0; i < Cycles; i++)
			{
				v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
				sum += Delta;
				v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
			}
			WriteBigEndian(v0, block, 0);
			WriteBigEndian(v1, block, 4);
		}

		private static void DecryptBlock(byte[] block, uint[] key)
		{
			uint v0 = ReadBigEndian(block, 0);
			uint v1 = ReadBigEndian(block, 4);
			uint sum = unchecked((uint)(Delta * Cycles));
			for (int i = 0; i < Cycles; i++)
			{
				v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
				sum -= Delta;
				v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
			}
			WriteBigEndian(v0, block, 0);
			WriteBigEndian(v1, block, 4);
		}
	}
}
