using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The BLAKE2b hash (RFC 7693), unkeyed. The public form gives the 512-bit digest; Argon2 also uses
	/// shorter digests of 1 to 64 bytes.
	/// </summary>
	internal sealed class Blake2bAlgorithm : HashAlgorithm
	{
		private static readonly ulong[] InitialVector = new ulong[]
		{
			0x6A09E667F3BCC908UL, 0xBB67AE8584CAA73BUL, 0x3C6EF372FE94F82BUL, 0xA54FF53A5F1D36F1UL,
			0x510E527FADE682D1UL, 0x9B05688C2B3E6C1FUL, 0x1F83D9ABFB41BD6BUL, 0x5BE0CD19137E2179UL
		};

		private static readonly byte[,] Sigma = new byte[,]
		{
			{ 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 },
			{ 14, 10, 4, 8, 9, 15, 13, 6, 1, 12, 0, 2, 11, 7, 5, 3 },
			{ 11, 8, 12, 0, 5, 2, 15, 13, 10, 14, 3, 6, 7, 1, 9, 4 },
			{ 7, 9, 3, 1, 13, 12, 11, 14, 2, 6, 5, 10, 4, 0, 15, 8 },
			{ 9, 0, 5, 7, 2, 4, 10, 15, 14, 1, 11, 12, 6, 8, 3, 13 },
			{ 2, 12, 6, 10, 0, 11, 8, 3, 4, 13, 7, 5, 15, 14, 1, 9 },
			{ 12, 5, 1, 15, 14, 13, 4, 10, 0, 7, 6, 3, 9, 2, 8, 11 },
			{ 13, 11, 7, 14, 12, 1, 3, 9, 5, 0, 15, 4, 8, 6, 2, 10 },
			{ 6, 15, 14, 9, 11, 3, 0, 8, 12, 2, 13, 7, 1, 4, 10, 5 },
			{ 10, 2, 8, 4, 7, 6, 1, 5, 15, 11, 9, 14, 3, 12, 13, 0 }
		};

		private readonly int outputLength;
		private readonly ulong[] state = new ulong[8];
		private readonly ulong[] work = new ulong[16];
		private readonly ulong[] message = new ulong[16];
		private readonly byte[] buffer = new byte[128];
		private int bufferLength;
		private ulong countLow;
		private ulong countHigh;

		public Blake2bAlgorithm() : this(64)
		{
		}

		internal Blake2bAlgorithm(int outputBytes)
		{
			if (outputBytes < 1 || outputBytes > 64)
			{
				throw new CryptographicException("Invalid BLAKE2b digest length.");
			}
			outputLength = outputBytes;
			HashSizeValue = outputBytes * 8;
			Initialize();
		}

		public override void Initialize()
		{
			Array.Copy(InitialVector, state, 8);
			state[0] ^= 0x01010000UL ^ (ulong)outputLength;
			Array.Clear(buffer, 0, buffer.Length);
			bufferLength = 0;
			countLow = 0;
			countHigh = 0;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			while (cbSize > 0)
			{
				// The last block is compressed only in HashFinal, so a full buffer waits for more input.
				if (bufferLength == 128)
				{
					AddCount(128);
					Compress(false);
					bufferLength = 0;
				}
				int chunk = Math.Min(cbSize, 128 - bufferLength);
				Buffer.BlockCopy(array, ibStart, buffer, bufferLength, chunk);
				bufferLength += chunk;
				ibStart += chunk;
				cbSize -= chunk;
			}
		}

		protected override byte[] HashFinal()
		{
			AddCount((ulong)bufferLength);
			Array.Clear(buffer, bufferLength, 128 - bufferLength);
			Compress(true);
			byte[] result = new byte[outputLength];
			for (int i = 0; i < outputLength; i++)
			{
				result[i] = (byte)(state[i >> 3] >> (8 * (i & 7)));
			}
			Initialize();
			return result;
		}

		private void AddCount(ulong count)
		{
			countLow += count;
			if (countLow < count)
			{
				countHigh++;
			}
		}

		private void Compress(bool last)
		{
			for (int i = 0; i < 16; i++)
			{
				message[i] = ReadLittleEndian(buffer, i * 8);
			}
			for (int i = 0; i < 8; i++)
			{
				work[i] = state[i];
				work[i + 8] = InitialVector[i];
			}
			work[12] ^= countLow;
			work[13] ^= countHigh;
			if (last)
			{
				work[14] = ~work[14];
			}
			for (int round = 0; round < 12; round++)
			{
				int r = round % 10;
				Mix(0, 4, 8, 12, message[Sigma[r, 0]], message[Sigma[r, 1]]);
				Mix(1, 5, 9, 13, message[Sigma[r, 2]], message[Sigma[r, 3]]);
				Mix(2, 6, 10, 14, message[Sigma[r, 4]], message[Sigma[r, 5]]);
				Mix(3, 7, 11, 15, message[Sigma[r, 6]], message[Sigma[r, 7]]);
				Mix(0, 5, 10, 15, message[Sigma[r, 8]], message[Sigma[r, 9]]);
				Mix(1, 6, 11, 12, message[Sigma[r, 10]], message[Sigma[r, 11]]);
				Mix(2, 7, 8, 13, message[Sigma[r, 12]], message[Sigma[r, 13]]);
				Mix(3, 4, 9, 14, message[Sigma[r, 14]], message[Sigma[r, 15]]);
			}
			for (int i = 0; i < 8; i++)
			{
				state[i] ^= work[i] ^ work[i + 8];
			}
		}

		private void Mix(int a, int b, int c, int d, ulong x, ulong y)
		{
			ulong[] v = work;
			v[a] = v[a] + v[b] + x;
			v[d] = RotateRight(v[d] ^ v[a], 32);
			v[c] = v[c] + v[d];
			v[b] = RotateRight(v[b] ^ v[c], 24);
			v[a] = v[a] + v[b] + y;
			v[d] = RotateRight(v[d] ^ v[a], 16);
			v[c] = v[c] + v[d];
			v[b] = RotateRight(v[b] ^ v[c], 63);
		}

		private static ulong RotateRight(ulong value, int count)
		{
			return (value >> count) | (value << (64 - count));
		}

		private static ulong ReadLittleEndian(byte[] data, int offset)
		{
			ulong value = 0;
			for (int i = 7; i >= 0; i--)
			{
				value = (value << 8) | data[offset + i];
			}
			return value;
		}
	}
}
