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
			int shift1 = 1;
			int shift2 = columns == 8 ? 3 : 2;
			int shift3 = columns == 8 ? 4 : 3;
			uint[] state = new uint[columns];
			uint[] next = new uint[columns];
			for (int j = 0; j < columns; j++)
			{
				state[j] = AesCore.ReadWord(block, 4 * j) ^ keys[j];
			}
			int k = columns;
			for (int round = 1; round < rounds; round++)
			{
				for (int j = 0; j < columns; j++)
				{
					next[j] = AesCore.Te0[state[j] >> 24]
						^ AesCore.Te1[(state[(j + shift1) % columns] >> 16) & 0xFF]
						^ AesCore.Te2[(state[(j + shift2) % columns] >> 8) & 0xFF]
						^ AesCore.Te3[state[(j + shift3) % columns] & 0xFF]
						^ keys[k + j];
				}
				uint[] swap = state;
				state = next;
				next = swap;
				k += columns;
			}
			for (int j = 0; j < columns; j++)
			{
				uint word = AesCore.LastRound(state[j], state[(j + shift1) % columns], state[(j + shift2) % columns], state[(j + shift3) % columns], AesCore.Sbox);
				AesCore.WriteWord(word ^ keys[k + j], block, 4 * j);
			}
		}

		/// <summary>
		/// Decrypts the block of <paramref name="blockSize" /> bytes in place with the decryption schedule.
		/// </summary>
		internal static void V(byte[] block, uint[] keys, int rounds, int blockSize)
		{
			int columns = blockSize / 4;
			int shift1 = columns - 1;
			int shift2 = columns - (columns == 8 ? 3 : 2);
			int shift3 = columns - (columns == 8 ? 4 : 3);
			uint[] state = new uint[columns];
			uint[] next = new uint[columns];
			for (int j = 0; j < columns; j++)
			{
				state[j] = AesCore.ReadWord(block, 4 * j) ^ keys[j];
			}
			int k = columns;
			for (int round = 1; round < rounds; round++)
			{
				for (int j = 0; j < columns; j++)
				{
					next[j] = AesCore.Td0[state[j] >> 24]
						^ AesCore.Td1[(state[(j + shift1) % columns] >> 16) & 0xFF]
						^ AesCore.Td2[(state[(j + shift2) % columns] >> 8) & 0xFF]
						^ AesCore.Td3[state[(j + shift3) % columns] & 0xFF]
						^ keys[k + j];
				}
				uint[] swap = state;
				state = next;
				next = swap;
				k += columns;
			}
			for (int j = 0; j < columns; j++)
			{
				uint word = AesCore.LastRound(state[j], state[(j + shift1) % columns], state[(j + shift2) % columns], state[(j + shift3) % columns], AesCore.InvSbox);
				AesCore.WriteWord(word ^ keys[k + j], block, 4 * j);
			}
		}
	}
}
