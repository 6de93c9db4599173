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

		public XxteaAlgorithm() : base(new KeySizes(128, 128, 0), new KeySizes(64, 1024, 32), 128, 64)
		{
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			uint[] key = XteaAlgorithm.LoadKey(rgbKey);
			return CreateBlockEncryptor(rgbIV, block => EncryptBlock(block, key));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			uint[] key = XteaAlgorithm.LoadKey(rgbKey);
			return CreateBlockDecryptor(rgbIV, block => EncryptBlock(block, key), block => DecryptBlock(block, key));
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
				v[i] = ReadBigEndian(block, 4 * i);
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
				WriteBigEndian(v[i], block, 4 * i);
			}
		}

		private static void DecryptBlock(byte[] block, uint[] key)
		{
			int n = block.Length / 4;
			uint[] v = new uint[n];
			for (int i = 0; i < n; i++)
			{
				v[i] = ReadBigEndian(block, 4 * i);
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
				WriteBigEndian(v[i], block, 4 * i);
			}
		}
	}
}
