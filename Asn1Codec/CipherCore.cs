using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The Salsa20 key stream (Bernstein): a 128 or 256-bit key, a 64-bit nonce (the first 8 bytes of the IV) and
	/// a 64-bit block counter. Encryption and decryption XOR the data with the key stream, which continues from one
	/// call to the next.
	/// </summary>
	internal sealed class CipherCore
	{
		private readonly uint[] input = new uint[16];
		private readonly uint[] working = new uint[16];
		private readonly byte[] keyStream = new byte[64];
		private int keyStreamPosition = 64;
		private int rounds = 20;
		private ulong counterIncrement = 1;

		public CipherCore()
		{
		}

		/// <summary>
		/// Sets up the state: key, nonce, the first block counter, the number of rounds (20 for Salsa20/20) and how
		/// much the counter advances per 64-byte block.
		/// </summary>
		public void m(byte[] key, byte[] iv, ulong counter, int rounds, int counterIncrement)
		{
			if (key == null || (key.Length != 16 && key.Length != 32))
			{
				throw new CryptographicException("Salsa20 needs a 128 or 256-bit key.");
			}
			if (iv == null || iv.Length < 8)
			{
				throw new CryptographicException("Salsa20 needs a 64-bit nonce.");
			}
			// "expand 32-byte k" or "expand 16-byte k".
			input[0] = 0x61707865;
			input[5] = key.Length == 32 ? 0x3320646Eu : 0x3120646Eu;
			input[10] = key.Length == 32 ? 0x79622D32u : 0x79622D36u;
			input[15] = 0x6B206574;
			int second = key.Length == 32 ? 16 : 0;
			for (int i = 0; i < 4; i++)
			{
				input[1 + i] = ReadWord(key, 4 * i);
				input[11 + i] = ReadWord(key, second + 4 * i);
			}
			input[6] = ReadWord(iv, 0);
			input[7] = ReadWord(iv, 4);
			input[8] = (uint)counter;
			input[9] = (uint)(counter >> 32);
			this.rounds = rounds;
			this.counterIncrement = (ulong)counterIncrement;
			keyStreamPosition = 64;
		}

		/// <summary>
		/// Encrypts the data in place.
		/// </summary>
		public void J(byte[] data)
		{
			Apply(data);
		}

		/// <summary>
		/// Decrypts the data in place.
		/// </summary>
		public void H(byte[] data)
		{
			Apply(data);
		}

		private void Apply(byte[] data)
		{
			for (int i = 0; i < data.Length; i++)
			{
				if (keyStreamPosition == 64)
				{
					NextBlock();
				}
				data[i] ^= keyStream[keyStreamPosition++];
			}
		}

		private void NextBlock()
		{
			Array.Copy(input, working, 16);
			uint[] x = working;
			for (int i = 0; i < rounds; i += 2)
			{
				QuarterRound(x, 0, 4, 8, 12);
				QuarterRound(x, 5, 9, 13, 1);
				QuarterRound(x, 10, 14, 2, 6);
				QuarterRound(x, 15, 3, 7, 11);
				QuarterRound(x, 0, 1, 2, 3);
				QuarterRound(x, 5, 6, 7, 4);
				QuarterRound(x, 10, 11, 8, 9);
				QuarterRound(x, 15, 12, 13, 14);
			}
			for (int i = 0; i < 16; i++)
			{
				uint word = x[i] + input[i];
				keyStream[4 * i] = (byte)word;
				keyStream[4 * i + 1] = (byte)(word >> 8);
				keyStream[4 * i + 2] = (byte)(word >> 16);
				keyStream[4 * i + 3] = (byte)(word >> 24);
			}
			ulong counter = ((ulong)input[9] << 32 | input[8]) + counterIncrement;
			input[8] = (uint)counter;
			input[9] = (uint)(counter >> 32);
			keyStreamPosition = 0;
		}

		private static void QuarterRound(uint[] x, int a, int b, int c, int d)
		{
			x[b] ^= Rotate(x[a] + x[d], 7);
			x[c] ^= Rotate(x[b] + x[a], 9);
			x[d] ^= Rotate(x[c] + x[b], 13);
			x[a] ^= Rotate(x[d] + x[c], 18);
		}

		private static uint Rotate(uint value, int bits)
		{
			return (value << bits) | (value >> (32 - bits));
		}

		private static uint ReadWord(byte[] data, int offset)
		{
			return (uint)(data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16 | data[offset + 3] << 24);
		}
	}
}
