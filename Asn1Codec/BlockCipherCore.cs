namespace Asn1Codec
{
	/// <summary>
	/// Rijndael with 128, 192 or 256-bit blocks and keys: the algorithm of <see cref="CbcBlockCipher" /> and its
	/// block function. With a 128-bit block it is AES; it uses the tables of <see cref="AesCore" />. Key schedules
	/// are big-endian words, one per block column and round (at most 120).
	/// </summary>
	internal sealed class BlockCipherCore : CbcBlockCipher
	{
		public BlockCipherCore()
		{
		}

		/// <summary>
		/// Expands the key for blocks of <paramref name="blockSize" /> bytes into the encryption and decryption
		/// schedules and returns the number of rounds.
		/// </summary>
		internal static int p(byte[] key, int blockSize, uint[] encryptKeys, uint[] decryptKeys)
		{
			return AesCore.ExpandKey(key, 0, key.Length, blockSize / 4, encryptKeys, decryptKeys);
		}

		/// <summary>
		/// Encrypts the block of <paramref name="blockSize" /> bytes in place with the encryption schedule.
		/// </summary>
		internal static void R(byte[] block, uint[] keys, int rounds, int blockSize)
		{
			int columns = blockSize / 4;
			Crypt(block, keys, rounds, columns, 1, columns == 8 ? 3 : 2, columns == 8 ? 4 : 3,
				AesCore.Te0, AesCore.Te1, AesCore.Te2, AesCore.Te3, AesCore.Sbox);
		}

		/// <summary>
		/// Decrypts the block of <paramref name="blockSize" /> bytes in place with the decryption schedule.
		/// </summary>
		internal static void V(byte[] block, uint[] keys, int rounds, int blockSize)
		{
			int columns = blockSize / 4;
			Crypt(block, keys, rounds, columns, columns - 1, columns - (columns == 8 ? 3 : 2), columns - (columns == 8 ? 4 : 3),
				AesCore.Td0, AesCore.Td1, AesCore.Td2, AesCore.Td3, AesCore.InvSbox);
		}

		/// <summary>
		/// The rounds of either direction: the tables, the S-box of the last round and the column offsets of the
		/// (inverse) ShiftRows are what differ.
		/// </summary>
		private static void Crypt(byte[] block, uint[] keys, int rounds, int columns, int shift1, int shift2, int shift3,
			uint[] t0, uint[] t1, uint[] t2, uint[] t3, byte[] box)
		{
			uint[] state = new uint[columns];
			uint[] next = new uint[columns];
			for (int j = 0; j < columns; j++)
			{
				state[j] = ReadBigEndian(block, 4 * j) ^ keys[j];
			}
			int k = columns;
			for (int round = 1; round < rounds; round++)
			{
				for (int j = 0; j < columns; j++)
				{
					next[j] = t0[state[j] >> 24]
						^ t1[(state[(j + shift1) % columns] >> 16) & 0xFF]
						^ t2[(state[(j + shift2) % columns] >> 8) & 0xFF]
						^ t3[state[(j + shift3) % columns] & 0xFF]
						^ keys[k + j];
				}
				uint[] swap = state;
				state = next;
				next = swap;
				k += columns;
			}
			for (int j = 0; j < columns; j++)
			{
				uint word = AesCore.LastRound(state[j], state[(j + shift1) % columns], state[(j + shift2) % columns], state[(j + shift3) % columns], box);
				WriteBigEndian(word ^ keys[k + j], block, 4 * j);
			}
		}
	}
}
