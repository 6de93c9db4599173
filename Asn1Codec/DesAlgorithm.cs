using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// DES (FIPS 46-3): the single-DES algorithm, and the block function that Triple-DES builds on.
	/// A key schedule is 32 words, two per round, in encryption order; <see cref="Decipher" /> runs it backwards.
	/// Blocks are handled as two 32-bit words loaded little-endian from the 8 block bytes.
	/// </summary>
	internal sealed class DesAlgorithm : DesKeyCheck
	{
		public DesAlgorithm()
		{
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			uint[] schedule = new uint[32];
			ExpandKey(rgbKey, 0, schedule);
			return CreateBlockEncryptor(rgbIV, block => CryptBlock(block, schedule, true));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			uint[] schedule = new uint[32];
			ExpandKey(rgbKey, 0, schedule);
			return CreateBlockDecryptor(rgbIV, block => CryptBlock(block, schedule, true), block => CryptBlock(block, schedule, false));
		}

		/// <summary>
		/// Expands the 8-byte key at <paramref name="offset" /> into the 32-word encryption schedule.
		/// </summary>
		internal static void ExpandKey(byte[] key, int offset, uint[] schedule)
		{
			bool[] permuted = new bool[56];
			bool[] rotated = new bool[56];
			for (int j = 0; j < 56; j++)
			{
				int bit = Pc1[j];
				permuted[j] = (key[offset + (bit >> 3)] & (0x80 >> (bit & 7))) != 0;
			}
			uint[] raw = new uint[32];
			for (int i = 0; i < 16; i++)
			{
				int m = i << 1;
				int n = m + 1;
				for (int j = 0; j < 28; j++)
				{
					int l = j + TotalRotations[i];
					rotated[j] = l < 28 ? permuted[l] : permuted[l - 28];
				}
				for (int j = 28; j < 56; j++)
				{
					int l = j + TotalRotations[i];
					rotated[j] = l < 56 ? permuted[l] : permuted[l - 28];
				}
				for (int j = 0; j < 24; j++)
				{
					if (rotated[Pc2[j]])
					{
						raw[m] |= 0x800000u >> j;
					}
					if (rotated[Pc2[j + 24]])
					{
						raw[n] |= 0x800000u >> j;
					}
				}
			}
			// Regroup the six-bit pieces of each round key in the order the S-box lookups take them.
			for (int i = 0; i < 32; i += 2)
			{
				uint a = raw[i];
				uint b = raw[i + 1];
				schedule[i] = ((a & 0x00FC0000) << 6) | ((a & 0x00000FC0) << 10) | ((b & 0x00FC0000) >> 10) | ((b & 0x00000FC0) >> 6);
				schedule[i + 1] = ((a & 0x0003F000) << 12) | ((a & 0x0000003F) << 16) | ((b & 0x0003F000) >> 4) | (b & 0x0000003F);
			}
		}

		/// <summary>
		/// Encrypts the block held in <paramref name="data" /> (two little-endian words) in place.
		/// </summary>
		internal static void Encipher(uint[] data, uint[] schedule)
		{
			Crypt(data, schedule, true);
		}

		/// <summary>
		/// Decrypts the block held in <paramref name="data" /> (two little-endian words) in place, running the
		/// encryption schedule backwards.
		/// </summary>
		internal static void Decipher(uint[] data, uint[] schedule)
		{
			Crypt(data, schedule, false);
		}

		private static uint Swap(uint value)
		{
			return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
		}

		private static uint Feistel(uint right, uint key0, uint key1)
		{
			uint work = ((right << 28) | (right >> 4)) ^ key0;
			uint value = SP7[work & 0x3F] | SP5[(work >> 8) & 0x3F] | SP3[(work >> 16) & 0x3F] | SP1[(work >> 24) & 0x3F];
			work = right ^ key1;
			value |= SP8[work & 0x3F] | SP6[(work >> 8) & 0x3F] | SP4[(work >> 16) & 0x3F] | SP2[(work >> 24) & 0x3F];
			return value;
		}

		private static void Crypt(uint[] data, uint[] schedule, bool encrypt)
		{
			uint left = Swap(data[0]);
			uint right = Swap(data[1]);
			uint work;
			// Initial permutation.
			work = ((left >> 4) ^ right) & 0x0F0F0F0F;
			right ^= work;
			left ^= work << 4;
			work = ((left >> 16) ^ right) & 0x0000FFFF;
			right ^= work;
			left ^= work << 16;
			work = ((right >> 2) ^ left) & 0x33333333;
			left ^= work;
			right ^= work << 2;
			work = ((right >> 8) ^ left) & 0x00FF00FF;
			left ^= work;
			right ^= work << 8;
			right = (right << 1) | (right >> 31);
			work = (left ^ right) & 0xAAAAAAAA;
			left ^= work;
			right ^= work;
			left = (left << 1) | (left >> 31);
			for (int round = 0; round < 16; round += 2)
			{
				int k = encrypt ? round << 1 : (15 - round) << 1;
				left ^= Feistel(right, schedule[k], schedule[k + 1]);
				k = encrypt ? (round + 1) << 1 : (14 - round) << 1;
				right ^= Feistel(left, schedule[k], schedule[k + 1]);
			}
			// Final permutation.
			right = (right << 31) | (right >> 1);
			work = (left ^ right) & 0xAAAAAAAA;
			left ^= work;
			right ^= work;
			left = (left << 31) | (left >> 1);
			work = ((left >> 8) ^ right) & 0x00FF00FF;
			right ^= work;
			left ^= work << 8;
			work = ((left >> 2) ^ right) & 0x33333333;
			right ^= work;
			left ^= work << 2;
			work = ((right >> 16) ^ left) & 0x0000FFFF;
			left ^= work;
			right ^= work << 16;
			work = ((right >> 4) ^ left) & 0x0F0F0F0F;
			left ^= work;
			right ^= work << 4;
			data[0] = Swap(right);
			data[1] = Swap(left);
		}

		private static void CryptBlock(byte[] block, uint[] schedule, bool encrypt)
		{
			uint[] words = new uint[2];
			words[0] = (uint)(block[0] | block[1] << 8 | block[2] << 16 | block[3] << 24);
			words[1] = (uint)(block[4] | block[5] << 8 | block[6] << 16 | block[7] << 24);
			Crypt(words, schedule, encrypt);
			for (int i = 0, j = 0; i < 2; i++)
			{
				block[j++] = (byte)words[i];
				block[j++] = (byte)(words[i] >> 8);
				block[j++] = (byte)(words[i] >> 16);
				block[j++] = (byte)(words[i] >> 24);
			}
		}

		private static readonly byte[] Pc1 = new byte[]
		{
			56, 48, 40, 32, 24, 16, 8, 0, 57, 49, 41, 33, 25, 17,
			9, 1, 58, 50, 42, 34, 26, 18, 10, 2, 59, 51, 43, 35,
			62, 54, 46, 38, 30, 22, 14, 6, 61, 53, 45, 37, 29, 21,
			13, 5, 60, 52, 44, 36, 28, 20, 12, 4, 27, 19, 11, 3
		};

		private static readonly byte[] TotalRotations = new byte[]
		{
			1, 2, 4, 6, 8, 10, 12, 14, 15, 17, 19, 21, 23, 25, 27, 28
		};

		private static readonly byte[] Pc2 = new byte[]
		{
			13, 16, 10, 23, 0, 4, 2, 27, 14, 5, 20, 9,
			22, 18, 11, 3, 25, 7, 15, 6, 26, 19, 12, 1,
			40, 51, 30, 36, 46, 54, 29, 39, 50, 44, 32, 47,
			43, 48, 38, 55, 33, 52, 45, 41, 49, 35, 28, 31
		};

		private static readonly uint[] SP1 = new uint[]
		{
			0x01010400, 0x00000000, 0x00010000, 0x01010404, 0x01010004, 0x00010404, 0x00000004, 0x00010000,
			0x00000400, 0x01010400, 0x01010404, 0x00000400, 0x01000404, 0x01010004, 0x01000000, 0x00000004,
			0x00000404, 0x01000400, 0x01000400, 0x00010400, 0x00010400, 0x01010000, 0x01010000, 0x01000404,
			0x00010004, 0x01000004, 0x01000004, 0x00010004, 0x00000000, 0x00000404, 0x00010404, 0x01000000,
			0x00010000, 0x01010404, 0x00000004, 0x01010000, 0x01010400, 0x01000000, 0x01000000, 0x00000400,
			0x01010004, 0x00010000, 0x00010400, 0x01000004, 0x00000400, 0x00000004, 0x01000404, 0x00010404,
			0x01010404, 0x00010004, 0x01010000, 0x01000404, 0x01000004, 0x00000404, 0x00010404, 0x01010400,
			0x00000404, 0x01000400, 0x01000400, 0x00000000, 0x00010004, 0x00010400, 0x00000000, 0x01010004
		};

		private static readonly uint[] SP2 = new uint[]
		{
			0x80108020, 0x80008000, 0x00008000, 0x00108020, 0x00100000, 0x00000020, 0x80100020, 0x80008020,
			0x80000020, 0x80108020, 0x80108000, 0x80000000, 0x80008000, 0x00100000, 0x00000020, 0x80100020,
			0x00108000, 0x00100020, 0x80008020, 0x00000000, 0x80000000, 0x00008000, 0x00108020, 0x80100000,
			0x00100020, 0x80000020, 0x00000000, 0x00108000, 0x00008020, 0x80108000, 0x80100000, 0x00008020,
			0x00000000, 0x00108020, 0x80100020, 0x00100000, 0x80008020, 0x80100000, 0x80108000, 0x00008000,
			0x80100000, 0x80008000, 0x00000020, 0x80108020, 0x00108020, 0x00000020, 0x00008000, 0x80000000,
			0x00008020, 0x80108000, 0x00100000, 0x80000020, 0x00100020, 0x80008020, 0x80000020, 0x00100020,
			0x00108000, 0x00000000, 0x80008000, 0x00008020, 0x80000000, 0x80100020, 0x80108020, 0x00108000
		};

		private static readonly uint[] SP3 = new uint[]
		{
			0x00000208, 0x08020200, 0x00000000, 0x08020008, 0x08000200, 0x00000000, 0x00020208, 0x08000200,
			0x00020008, 0x08000008, 0x08000008, 0x00020000, 0x08020208, 0x00020008, 0x08020000, 0x00000208,
			0x08000000, 0x00000008, 0x08020200, 0x00000200, 0x00020200, 0x08020000, 0x08020008, 0x00020208,
			0x08000208, 0x00020200, 0x00020000, 0x08000208, 0x00000008, 0x08020208, 0x00000200, 0x08000000,
			0x08020200, 0x08000000, 0x00020008, 0x00000208, 0x00020000, 0x08020200, 0x08000200, 0x00000000,
			0x00000200, 0x00020008, 0x08020208, 0x08000200, 0x08000008, 0x00000200, 0x00000000, 0x08020008,
			0x08000208, 0x00020000, 0x08000000, 0x08020208, 0x00000008, 0x00020208, 0x00020200, 0x08000008,
			0x08020000, 0x08000208, 0x00000208, 0x08020000, 0x00020208, 0x00000008, 0x08020008, 0x00020200
		};

		private static readonly uint[] SP4 = new uint[]
		{
			0x00802001, 0x00002081, 0x00002081, 0x00000080, 0x00802080, 0x00800081, 0x00800001, 0x00002001,
			0x00000000, 0x00802000, 0x00802000, 0x00802081, 0x00000081, 0x00000000, 0x00800080, 0x00800001,
			0x00000001, 0x00002000, 0x00800000, 0x00802001, 0x00000080, 0x00800000, 0x00002001, 0x00002080,
			0x00800081, 0x00000001, 0x00002080, 0x00800080, 0x00002000, 0x00802080, 0x00802081, 0x00000081,
			0x00800080, 0x00800001, 0x00802000, 0x00802081, 0x00000081, 0x00000000, 0x00000000, 0x00802000,
			0x00002080, 0x00800080, 0x00800081, 0x00000001, 0x00802001, 0x00002081, 0x00002081, 0x00000080,
			0x00802081, 0x00000081, 0x00000001, 0x00002000, 0x00800001, 0x00002001, 0x00802080, 0x00800081,
			0x00002001, 0x00002080, 0x00800000, 0x00802001, 0x00000080, 0x00800000, 0x00002000, 0x00802080
		};

		private static readonly uint[] SP5 = new uint[]
		{
			0x00000100, 0x02080100, 0x02080000, 0x42000100, 0x00080000, 0x00000100, 0x40000000, 0x02080000,
			0x40080100, 0x00080000, 0x02000100, 0x40080100, 0x42000100, 0x42080000, 0x00080100, 0x40000000,
			0x02000000, 0x40080000, 0x40080000, 0x00000000, 0x40000100, 0x42080100, 0x42080100, 0x02000100,
			0x42080000, 0x40000100, 0x00000000, 0x42000000, 0x02080100, 0x02000000, 0x42000000, 0x00080100,
			0x00080000, 0x42000100, 0x00000100, 0x02000000, 0x40000000, 0x02080000, 0x42000100, 0x40080100,
			0x02000100, 0x40000000, 0x42080000, 0x02080100, 0x40080100, 0x00000100, 0x02000000, 0x42080000,
			0x42080100, 0x00080100, 0x42000000, 0x42080100, 0x02080000, 0x00000000, 0x40080000, 0x42000000,
			0x00080100, 0x02000100, 0x40000100, 0x00080000, 0x00000000, 0x40080000, 0x02080100, 0x40000100
		};

		private static readonly uint[] SP6 = new uint[]
		{
			0x20000010, 0x20400000, 0x00004000, 0x20404010, 0x20400000, 0x00000010, 0x20404010, 0x00400000,
			0x20004000, 0x00404010, 0x00400000, 0x20000010, 0x00400010, 0x20004000, 0x20000000, 0x00004010,
			0x00000000, 0x00400010, 0x20004010, 0x00004000, 0x00404000, 0x20004010, 0x00000010, 0x20400010,
			0x20400010, 0x00000000, 0x00404010, 0x20404000, 0x00004010, 0x00404000, 0x20404000, 0x20000000,
			0x20004000, 0x00000010, 0x20400010, 0x00404000, 0x20404010, 0x00400000, 0x00004010, 0x20000010,
			0x00400000, 0x20004000, 0x20000000, 0x00004010, 0x20000010, 0x20404010, 0x00404000, 0x20400000,
			0x00404010, 0x20404000, 0x00000000, 0x20400010, 0x00000010, 0x00004000, 0x20400000, 0x00404010,
			0x00004000, 0x00400010, 0x20004010, 0x00000000, 0x20404000, 0x20000000, 0x00400010, 0x20004010
		};

		private static readonly uint[] SP7 = new uint[]
		{
			0x00200000, 0x04200002, 0x04000802, 0x00000000, 0x00000800, 0x04000802, 0x00200802, 0x04200800,
			0x04200802, 0x00200000, 0x00000000, 0x04000002, 0x00000002, 0x04000000, 0x04200002, 0x00000802,
			0x04000800, 0x00200802, 0x00200002, 0x04000800, 0x04000002, 0x04200000, 0x04200800, 0x00200002,
			0x04200000, 0x00000800, 0x00000802, 0x04200802, 0x00200800, 0x00000002, 0x04000000, 0x00200800,
			0x04000000, 0x00200800, 0x00200000, 0x04000802, 0x04000802, 0x04200002, 0x04200002, 0x00000002,
			0x00200002, 0x04000000, 0x04000800, 0x00200000, 0x04200800, 0x00000802, 0x00200802, 0x04200800,
			0x00000802, 0x04000002, 0x04200802, 0x04200000, 0x00200800, 0x00000000, 0x00000002, 0x04200802,
			0x00000000, 0x00200802, 0x04200000, 0x00000800, 0x04000002, 0x04000800, 0x00000800, 0x00200002
		};

		private static readonly uint[] SP8 = new uint[]
		{
			0x10001040, 0x00001000, 0x00040000, 0x10041040, 0x10000000, 0x10001040, 0x00000040, 0x10000000,
			0x00040040, 0x10040000, 0x10041040, 0x00041000, 0x10041000, 0x00041040, 0x00001000, 0x00000040,
			0x10040000, 0x10000040, 0x10001000, 0x00001040, 0x00041000, 0x00040040, 0x10040040, 0x10041000,
			0x00001040, 0x00000000, 0x00000000, 0x10040040, 0x10000040, 0x10001000, 0x00041040, 0x00040000,
			0x00041040, 0x00040000, 0x10041000, 0x00001000, 0x00000040, 0x10040040, 0x00001000, 0x00041040,
			0x10001000, 0x00000040, 0x10000040, 0x10040000, 0x10040040, 0x10000000, 0x00040000, 0x10001040,
			0x00000000, 0x10041040, 0x00040040, 0x10000040, 0x10040000, 0x10001000, 0x10001040, 0x00000000,
			0x10041040, 0x00041000, 0x00041000, 0x00001040, 0x00001040, 0x00040040, 0x10000000, 0x10041000
		};
	}
}
