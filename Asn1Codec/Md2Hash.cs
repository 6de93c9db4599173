using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The MD2 message digest (RFC 1319), a 128-bit hash kept for old certificates signed with md2WithRSAEncryption.
	/// </summary>
	internal sealed class Md2Hash : HashAlgorithm
	{
		private static readonly byte[] PiSubstitution = new byte[]
		{
			41, 46, 67, 201, 162, 216, 124, 1, 61, 54, 84, 161, 236, 240, 6, 19,
			98, 167, 5, 243, 192, 199, 115, 140, 152, 147, 43, 217, 188, 76, 130, 202,
			30, 155, 87, 60, 253, 212, 224, 22, 103, 66, 111, 24, 138, 23, 229, 18,
			190, 78, 196, 214, 218, 158, 222, 73, 160, 251, 245, 142, 187, 47, 238, 122,
			169, 104, 121, 145, 21, 178, 7, 63, 148, 194, 16, 137, 11, 34, 95, 33,
			128, 127, 93, 154, 90, 144, 50, 39, 53, 62, 204, 231, 191, 247, 151, 3,
			255, 25, 48, 179, 72, 165, 181, 209, 215, 94, 146, 42, 172, 86, 170, 198,
			79, 184, 56, 210, 150, 164, 125, 182, 118, 252, 107, 226, 156, 116, 4, 241,
			69, 157, 112, 89, 100, 113, 135, 32, 134, 91, 207, 101, 230, 45, 168, 2,
			27, 96, 37, 173, 174, 176, 185, 246, 28, 70, 97, 105, 52, 64, 126, 15,
			85, 71, 163, 35, 221, 81, 175, 58, 195, 92, 249, 206, 186, 197, 234, 38,
			44, 83, 13, 110, 133, 40, 132, 9, 211, 223, 205, 244, 65, 129, 77, 82,
			106, 220, 55, 200, 108, 193, 171, 250, 36, 225, 123, 8, 12, 189, 177, 74,
			120, 136, 149, 139, 227, 99, 232, 109, 233, 203, 213, 254, 59, 0, 29, 57,
			242, 239, 183, 14, 102, 88, 208, 228, 166, 119, 114, 248, 235, 117, 75, 10,
			49, 68, 80, 180, 143, 237, 31, 26, 219, 153, 141, 51, 159, 17, 131, 20
		};

		private readonly byte[] state = new byte[48];
		private readonly byte[] checksum = new byte[16];
		private readonly byte[] buffer = new byte[16];
		private int bufferLength;

		public Md2Hash()
		{
			HashSizeValue = 128;
			Initialize();
		}

		public override void Initialize()
		{
			Array.Clear(state, 0, state.Length);
			Array.Clear(checksum, 0, checksum.Length);
			Array.Clear(buffer, 0, buffer.Length);
			bufferLength = 0;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			while (cbSize > 0)
			{
				int chunk = Math.Min(cbSize, 16 - bufferLength);
				Buffer.BlockCopy(array, ibStart, buffer, bufferLength, chunk);
				bufferLength += chunk;
				ibStart += chunk;
				cbSize -= chunk;
				if (bufferLength == 16)
				{
					ProcessBlock(buffer);
					bufferLength = 0;
				}
			}
		}

		protected override byte[] HashFinal()
		{
			int padLength = 16 - bufferLength;
			for (int i = bufferLength; i < 16; i++)
			{
				buffer[i] = (byte)padLength;
			}
			ProcessBlock(buffer);
			byte[] finalBlock = (byte[])checksum.Clone();
			ProcessBlock(finalBlock);
			byte[] result = new byte[16];
			Buffer.BlockCopy(state, 0, result, 0, 16);
			Initialize();
			return result;
		}

		private void ProcessBlock(byte[] block)
		{
			for (int j = 0; j < 16; j++)
			{
				state[16 + j] = block[j];
				state[32 + j] = (byte)(state[16 + j] ^ state[j]);
			}
			int t = 0;
			for (int j = 0; j < 18; j++)
			{
				for (int k = 0; k < 48; k++)
				{
					state[k] ^= PiSubstitution[t];
					t = state[k];
				}
				t = (t + j) & 0xFF;
			}
			int last = checksum[15];
			for (int j = 0; j < 16; j++)
			{
				checksum[j] ^= PiSubstitution[block[j] ^ last];
				last = checksum[j];
			}
		}
	}
}
