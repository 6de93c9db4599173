using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Base of the DES family (single DES and Triple-DES): 64-bit blocks, CBC and no padding by default,
	/// and the key checks of FIPS 46-3 (odd parity, weak and semi-weak keys).
	/// </summary>
	internal abstract class DesKeyCheck : CipherBase
	{
		/// <summary>The four weak keys: encryption and decryption are the same.</summary>
		private static readonly byte[][] WeakKeys = new byte[][]
		{
			new byte[] { 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01, 0x01 },
			new byte[] { 0xFE, 0xFE, 0xFE, 0xFE, 0xFE, 0xFE, 0xFE, 0xFE },
			new byte[] { 0xE0, 0xE0, 0xE0, 0xE0, 0xF1, 0xF1, 0xF1, 0xF1 },
			new byte[] { 0x1F, 0x1F, 0x1F, 0x1F, 0x0E, 0x0E, 0x0E, 0x0E }
		};

		/// <summary>The twelve semi-weak keys: each pair encrypts what the other decrypts.</summary>
		private static readonly byte[][] SemiWeakKeys = new byte[][]
		{
			new byte[] { 0x01, 0xFE, 0x01, 0xFE, 0x01, 0xFE, 0x01, 0xFE },
			new byte[] { 0xFE, 0x01, 0xFE, 0x01, 0xFE, 0x01, 0xFE, 0x01 },
			new byte[] { 0x1F, 0xE0, 0x1F, 0xE0, 0x0E, 0xF1, 0x0E, 0xF1 },
			new byte[] { 0xE0, 0x1F, 0xE0, 0x1F, 0xF1, 0x0E, 0xF1, 0x0E },
			new byte[] { 0x01, 0xE0, 0x01, 0xE0, 0x01, 0xF1, 0x01, 0xF1 },
			new byte[] { 0xE0, 0x01, 0xE0, 0x01, 0xF1, 0x01, 0xF1, 0x01 },
			new byte[] { 0x1F, 0xFE, 0x1F, 0xFE, 0x0E, 0xFE, 0x0E, 0xFE },
			new byte[] { 0xFE, 0x1F, 0xFE, 0x1F, 0xFE, 0x0E, 0xFE, 0x0E },
			new byte[] { 0x01, 0x1F, 0x01, 0x1F, 0x01, 0x0E, 0x01, 0x0E },
			new byte[] { 0x1F, 0x01, 0x1F, 0x01, 0x0E, 0x01, 0x0E, 0x01 },
			new byte[] { 0xE0, 0xFE, 0xE0, 0xFE, 0xF1, 0xFE, 0xF1, 0xFE },
			new byte[] { 0xFE, 0xE0, 0xFE, 0xE0, 0xFE, 0xF1, 0xFE, 0xF1 }
		};

		protected DesKeyCheck() : base(new KeySizes(64, 64, 0), new KeySizes(64, 64, 0), 64, 64)
		{
		}

		/// <summary>
		/// Sets the low bit of each of the 8 key bytes at <paramref name="offset" /> so that every byte has odd parity.
		/// </summary>
		public static void AdjustParity(byte[] key, int offset)
		{
			for (int i = offset; i < offset + 8; i++)
			{
				int value = key[i] & 0xFE;
				int bits = value ^ (value >> 4);
				bits ^= bits >> 2;
				bits ^= bits >> 1;
				key[i] = (byte)(value | (~bits & 1));
			}
		}

		/// <summary>
		/// True when the 8-byte DES key is one of the weak keys (parity bits ignored).
		/// </summary>
		public static bool F(byte[] key)
		{
			return MatchesAny(key, WeakKeys);
		}

		/// <summary>
		/// True when the 8-byte DES key is one of the semi-weak keys (parity bits ignored).
		/// </summary>
		public static bool s(byte[] key)
		{
			return MatchesAny(key, SemiWeakKeys);
		}

		private static bool MatchesAny(byte[] key, byte[][] keys)
		{
			if (key == null || key.Length < 8)
			{
				return false;
			}
			for (int k = 0; k < keys.Length; k++)
			{
				bool same = true;
				for (int i = 0; i < 8 && same; i++)
				{
					same = (key[i] & 0xFE) == (keys[k][i] & 0xFE);
				}
				if (same)
				{
					return true;
				}
			}
			return false;
		}
	}
}
