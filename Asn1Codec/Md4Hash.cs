using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The MD4 message digest (RFC 1320), a 128-bit hash. Its buffering, padding, length encoding and initial
	/// state are also those of MD5 (<see cref="Md5Hash" />), which has its own compression function.
	/// </summary>
	internal class Md4Hash : HashAlgorithm
	{
		/// <summary>The four chaining words A, B, C, D.</summary>
		protected readonly uint[] state = new uint[4];
		/// <summary>The 64-byte block being compressed, as 16 little-endian words.</summary>
		protected readonly uint[] words = new uint[16];
		private readonly byte[] buffer = new byte[64];
		private int bufferLength;
		private long totalLength;

		public Md4Hash()
		{
			HashSizeValue = 128;
			Initialize();
		}

		public override void Initialize()
		{
			state[0] = 0x67452301;
			state[1] = 0xEFCDAB89;
			state[2] = 0x98BADCFE;
			state[3] = 0x10325476;
			Array.Clear(buffer, 0, buffer.Length);
			bufferLength = 0;
			totalLength = 0;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			totalLength += cbSize;
			while (cbSize > 0)
			{
				int chunk = Math.Min(cbSize, 64 - bufferLength);
				Buffer.BlockCopy(array, ibStart, buffer, bufferLength, chunk);
				bufferLength += chunk;
				ibStart += chunk;
				cbSize -= chunk;
				if (bufferLength == 64)
				{
					ProcessBlock();
					bufferLength = 0;
				}
			}
		}

		protected override byte[] HashFinal()
		{
			long bitLength = totalLength * 8;
			buffer[bufferLength++] = 0x80;
			if (bufferLength > 56)
			{
				Array.Clear(buffer, bufferLength, 64 - bufferLength);
				ProcessBlock();
				bufferLength = 0;
			}
			Array.Clear(buffer, bufferLength, 56 - bufferLength);
			for (int i = 0; i < 8; i++)
			{
				buffer[56 + i] = (byte)(bitLength >> (8 * i));
			}
			ProcessBlock();
			byte[] result = new byte[16];
			for (int i = 0; i < 16; i++)
			{
				result[i] = (byte)(state[i >> 2] >> (8 * (i & 3)));
			}
			Initialize();
			return result;
		}

		private static uint Rotate(uint value, int count)
		{
			return (value << count) | (value >> (32 - count));
		}

		private void ProcessBlock()
		{
			for (int i = 0; i < 16; i++)
			{
				words[i] = (uint)(buffer[i * 4] | (buffer[i * 4 + 1] << 8) | (buffer[i * 4 + 2] << 16) | (buffer[i * 4 + 3] << 24));
			}
			Compress();
		}

		/// <summary>
		/// The compression function: adds the rounds over <see cref="words" /> to <see cref="state" />.
		/// </summary>
		protected virtual void Compress()
		{
			uint a = state[0];
			uint b = state[1];
			uint c = state[2];
			uint d = state[3];
			for (int i = 0; i < 16; i += 4)
			{
				a = Rotate(a + ((b & c) | (~b & d)) + words[i], 3);
				d = Rotate(d + ((a & b) | (~a & c)) + words[i + 1], 7);
				c = Rotate(c + ((d & a) | (~d & b)) + words[i + 2], 11);
				b = Rotate(b + ((c & d) | (~c & a)) + words[i + 3], 19);
			}
			for (int i = 0; i < 4; i++)
			{
				a = Rotate(a + ((b & c) | (b & d) | (c & d)) + words[i] + 0x5A827999, 3);
				d = Rotate(d + ((a & b) | (a & c) | (b & c)) + words[i + 4] + 0x5A827999, 5);
				c = Rotate(c + ((d & a) | (d & b) | (a & b)) + words[i + 8] + 0x5A827999, 9);
				b = Rotate(b + ((c & d) | (c & a) | (d & a)) + words[i + 12] + 0x5A827999, 13);
			}
			int[] order = RoundThreeOrder;
			for (int i = 0; i < 16; i += 4)
			{
				a = Rotate(a + (b ^ c ^ d) + words[order[i]] + 0x6ED9EBA1, 3);
				d = Rotate(d + (a ^ b ^ c) + words[order[i + 1]] + 0x6ED9EBA1, 9);
				c = Rotate(c + (d ^ a ^ b) + words[order[i + 2]] + 0x6ED9EBA1, 11);
				b = Rotate(b + (c ^ d ^ a) + words[order[i + 3]] + 0x6ED9EBA1, 15);
			}
			state[0] += a;
			state[1] += b;
			state[2] += c;
			state[3] += d;
		}

		private static readonly int[] RoundThreeOrder = new int[] { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
	}
}
