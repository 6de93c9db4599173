using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// AES (FIPS-197): the algorithm (128-bit blocks, 128/192/256-bit keys, transforms <see cref="AesEncryptor" />
	/// and <see cref="AesDecryptor" />) and its block function. The key schedule is kept as big-endian words, four
	/// per round; the decryption schedule is the one of the equivalent inverse cipher. The S-box and the round
	/// tables are computed from the field arithmetic when the class is first used; <see cref="BlockCipherCore" />
	/// (Rijndael with wider blocks) shares them.
	/// </summary>
	internal sealed class AesCore : CipherBase
	{
		internal static readonly byte[] Sbox = new byte[256];
		internal static readonly byte[] InvSbox = new byte[256];
		internal static readonly uint[] Te0 = new uint[256];
		internal static readonly uint[] Te1 = new uint[256];
		internal static readonly uint[] Te2 = new uint[256];
		internal static readonly uint[] Te3 = new uint[256];
		internal static readonly uint[] Td0 = new uint[256];
		internal static readonly uint[] Td1 = new uint[256];
		internal static readonly uint[] Td2 = new uint[256];
		internal static readonly uint[] Td3 = new uint[256];

		static AesCore()
		{
			// Powers and logarithms of the generator 3 in GF(2^8) modulo x^8 + x^4 + x^3 + x + 1.
			int[] power = new int[256];
			int[] log = new int[256];
			int value = 1;
			for (int i = 0; i < 255; i++)
			{
				power[i] = value;
				log[value] = i;
				value ^= Multiply2(value);
			}
			for (int x = 0; x < 256; x++)
			{
				int inverse = x == 0 ? 0 : power[(255 - log[x]) % 255];
				int s = inverse;
				for (int shift = 1; shift <= 4; shift++)
				{
					s ^= ((inverse << shift) | (inverse >> (8 - shift))) & 0xFF;
				}
				s ^= 0x63;
				Sbox[x] = (byte)s;
				InvSbox[s] = (byte)x;
			}
			for (int x = 0; x < 256; x++)
			{
				int s = Sbox[x];
				uint e = (uint)(Multiply(s, 2) << 24 | s << 16 | s << 8 | Multiply(s, 3));
				Te0[x] = e;
				Te1[x] = RotateRight(e, 8);
				Te2[x] = RotateRight(e, 16);
				Te3[x] = RotateRight(e, 24);
				int t = InvSbox[x];
				uint d = (uint)(Multiply(t, 14) << 24 | Multiply(t, 9) << 16 | Multiply(t, 13) << 8 | Multiply(t, 11));
				Td0[x] = d;
				Td1[x] = RotateRight(d, 8);
				Td2[x] = RotateRight(d, 16);
				Td3[x] = RotateRight(d, 24);
			}
		}

		public AesCore() : base(new KeySizes(128, 256, 64), new KeySizes(128, 128, 0), 256, 128)
		{
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new AesEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new AesDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		private static int Multiply2(int a)
		{
			a <<= 1;
			return (a & 0x100) != 0 ? (a ^ 0x11B) : a;
		}

		internal static int Multiply(int a, int b)
		{
			int result = 0;
			while (b != 0)
			{
				if ((b & 1) != 0)
				{
					result ^= a;
				}
				a = Multiply2(a);
				b >>= 1;
			}
			return result;
		}

		private static uint RotateRight(uint value, int bits)
		{
			return (value >> bits) | (value << (32 - bits));
		}

		internal static uint SubWord(uint value)
		{
			return (uint)(Sbox[value >> 24] << 24 | Sbox[(value >> 16) & 0xFF] << 16 | Sbox[(value >> 8) & 0xFF] << 8 | Sbox[value & 0xFF]);
		}

		/// <summary>
		/// InvMixColumns of one schedule word, for the equivalent inverse cipher.
		/// </summary>
		internal static uint InvMixColumn(uint value)
		{
			return Td0[Sbox[value >> 24]] ^ Td1[Sbox[(value >> 16) & 0xFF]] ^ Td2[Sbox[(value >> 8) & 0xFF]] ^ Td3[Sbox[value & 0xFF]];
		}

		/// <summary>
		/// Rijndael key expansion for a block of <paramref name="blockWords" /> 32-bit words: fills the encryption
		/// schedule and the decryption schedule (equivalent inverse cipher) and returns the number of rounds.
		/// </summary>
		internal static int ExpandKey(byte[] key, int offset, int length, int blockWords, uint[] encryptKeys, uint[] decryptKeys)
		{
			if (length != 16 && length != 24 && length != 32)
			{
				throw new CryptographicException("Specified key is not a valid size for this algorithm.");
			}
			int keyWords = length / 4;
			int rounds = Math.Max(keyWords, blockWords) + 6;
			int total = blockWords * (rounds + 1);
			for (int i = 0; i < keyWords; i++)
			{
				encryptKeys[i] = ReadBigEndian(key, offset + 4 * i);
			}
			uint roundConstant = 1;
			for (int i = keyWords; i < total; i++)
			{
				uint temp = encryptKeys[i - 1];
				if (i % keyWords == 0)
				{
					temp = SubWord((temp << 8) | (temp >> 24)) ^ (roundConstant << 24);
					roundConstant = (uint)Multiply2((int)roundConstant);
				}
				else if (keyWords > 6 && i % keyWords == 4)
				{
					temp = SubWord(temp);
				}
				encryptKeys[i] = encryptKeys[i - keyWords] ^ temp;
			}
			for (int round = 0; round <= rounds; round++)
			{
				int source = (rounds - round) * blockWords;
				int target = round * blockWords;
				for (int j = 0; j < blockWords; j++)
				{
					uint word = encryptKeys[source + j];
					decryptKeys[target + j] = round == 0 || round == rounds ? word : InvMixColumn(word);
				}
			}
			return rounds;
		}

		/// <summary>
		/// Expands the AES key of <paramref name="length" /> bytes at <paramref name="offset" /> into the encryption
		/// and decryption schedules (64 words each) and returns the number of rounds.
		/// </summary>
		internal static int ExpandKey(byte[] key, int offset, int length, uint[] encryptKeys, uint[] decryptKeys)
		{
			return ExpandKey(key, offset, length, 4, encryptKeys, decryptKeys);
		}

		/// <summary>
		/// Encrypts the 16-byte block in place with the encryption schedule.
		/// </summary>
		internal static void EncryptBlock(byte[] block, uint[] keys, int rounds)
		{
			uint s0 = ReadBigEndian(block, 0) ^ keys[0];
			uint s1 = ReadBigEndian(block, 4) ^ keys[1];
			uint s2 = ReadBigEndian(block, 8) ^ keys[2];
			uint s3 = ReadBigEndian(block, 12) ^ keys[3];
			int k = 4;
			for (int round = 1; round < rounds; round++)
			{
				uint t0 = Te0[s0 >> 24] ^ Te1[(s1 >> 16) & 0xFF] ^ Te2[(s2 >> 8) & 0xFF] ^ Te3[s3 & 0xFF] ^ keys[k];
				uint t1 = Te0[s1 >> 24] ^ Te1[(s2 >> 16) & 0xFF] ^ Te2[(s3 >> 8) & 0xFF] ^ Te3[s0 & 0xFF] ^ keys[k + 1];
				uint t2 = Te0[s2 >> 24] ^ Te1[(s3 >> 16) & 0xFF] ^ Te2[(s0 >> 8) & 0xFF] ^ Te3[s1 & 0xFF] ^ keys[k + 2];
				uint t3 = Te0[s3 >> 24] ^ Te1[(s0 >> 16) & 0xFF] ^ Te2[(s1 >> 8) & 0xFF] ^ Te3[s2 & 0xFF] ^ keys[k + 3];
				s0 = t0;
				s1 = t1;
				s2 = t2;
				s3 = t3;
				k += 4;
			}
			WriteBigEndian(LastRound(s0, s1, s2, s3, Sbox) ^ keys[k], block, 0);
			WriteBigEndian(LastRound(s1, s2, s3, s0, Sbox) ^ keys[k + 1], block, 4);
			WriteBigEndian(LastRound(s2, s3, s0, s1, Sbox) ^ keys[k + 2], block, 8);
			WriteBigEndian(LastRound(s3, s0, s1, s2, Sbox) ^ keys[k + 3], block, 12);
		}

		/// <summary>
		/// Decrypts the 16-byte block in place with the decryption schedule.
		/// </summary>
		internal static void DecryptBlock(byte[] block, uint[] keys, int rounds)
		{
			uint s0 = ReadBigEndian(block, 0) ^ keys[0];
			uint s1 = ReadBigEndian(block, 4) ^ keys[1];
			uint s2 = ReadBigEndian(block, 8) ^ keys[2];
			uint s3 = ReadBigEndian(block, 12) ^ keys[3];
			int k = 4;
			for (int round = 1; round < rounds; round++)
			{
				uint t0 = Td0[s0 >> 24] ^ Td1[(s3 >> 16) & 0xFF] ^ Td2[(s2 >> 8) & 0xFF] ^ Td3[s1 & 0xFF] ^ keys[k];
				uint t1 = Td0[s1 >> 24] ^ Td1[(s0 >> 16) & 0xFF] ^ Td2[(s3 >> 8) & 0xFF] ^ Td3[s2 & 0xFF] ^ keys[k + 1];
				uint t2 = Td0[s2 >> 24] ^ Td1[(s1 >> 16) & 0xFF] ^ Td2[(s0 >> 8) & 0xFF] ^ Td3[s3 & 0xFF] ^ keys[k + 2];
				uint t3 = Td0[s3 >> 24] ^ Td1[(s2 >> 16) & 0xFF] ^ Td2[(s1 >> 8) & 0xFF] ^ Td3[s0 & 0xFF] ^ keys[k + 3];
				s0 = t0;
				s1 = t1;
				s2 = t2;
				s3 = t3;
				k += 4;
			}
			WriteBigEndian(LastRound(s0, s3, s2, s1, InvSbox) ^ keys[k], block, 0);
			WriteBigEndian(LastRound(s1, s0, s3, s2, InvSbox) ^ keys[k + 1], block, 4);
			WriteBigEndian(LastRound(s2, s1, s0, s3, InvSbox) ^ keys[k + 2], block, 8);
			WriteBigEndian(LastRound(s3, s2, s1, s0, InvSbox) ^ keys[k + 3], block, 12);
		}

		/// <summary>
		/// The byte substitution of the last round, taking byte 0..3 from the four given words.
		/// </summary>
		internal static uint LastRound(uint a, uint b, uint c, uint d, byte[] box)
		{
			return (uint)(box[a >> 24] << 24 | box[(b >> 16) & 0xFF] << 16 | box[(c >> 8) & 0xFF] << 8 | box[d & 0xFF]);
		}
	}
}
