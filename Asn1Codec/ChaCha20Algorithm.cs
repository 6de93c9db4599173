using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The ChaCha20 stream cipher of RFC 8439: a 256-bit key, a 96-bit nonce as the IV, and a block counter that
	/// starts at 0. Encryption and decryption are the same XOR with the key stream. The block function is shared
	/// with <see cref="ChaCha20Poly1305Algorithm" />.
	/// </summary>
	internal sealed class ChaCha20Algorithm : CipherBase
	{
		private const int NonceLength = 12;

		public ChaCha20Algorithm() : base(new KeySizes(256, 256, 0), new KeySizes(512, 512, 0), 256, 512)
		{
		}

		public override byte[] IV
		{
			get
			{
				return GetIV();
			}
			set
			{
				SetIV(value);
			}
		}

		public override void SetIV(byte[] rgbIV)
		{
			IVValue = (byte[])rgbIV.Clone();
		}

		public override byte[] GetIV()
		{
			return IVValue;
		}

		public override void GenerateIV()
		{
			SetIV(CryptoUtil.GenerateRandomBytes(NonceLength));
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateBlockEncryptor(rgbIV, new KeyStream(rgbKey, rgbIV).Apply, true);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			KeyStream keyStream = new KeyStream(rgbKey, rgbIV);
			return CreateBlockDecryptor(rgbIV, keyStream.Apply, keyStream.Apply, true);
		}

		/// <summary>
		/// Lays out the 16-word input block: constants, key, block counter, nonce.
		/// </summary>
		internal static void SetupState(uint[] state, byte[] key, byte[] nonce, uint counter)
		{
			if (key == null || key.Length != 32)
			{
				throw new CryptographicException("ChaCha20 needs a 256-bit key.");
			}
			if (nonce == null || nonce.Length != NonceLength)
			{
				throw new CryptographicException("ChaCha20 needs a 96-bit nonce.");
			}
			state[0] = 0x61707865;
			state[1] = 0x3320646E;
			state[2] = 0x79622D32;
			state[3] = 0x6B206574;
			for (int i = 0; i < 8; i++)
			{
				state[4 + i] = ReadWord(key, i * 4);
			}
			state[12] = counter;
			for (int i = 0; i < 3; i++)
			{
				state[13 + i] = ReadWord(nonce, i * 4);
			}
		}

		/// <summary>
		/// The block function: writes the 64 key stream bytes for the state's current counter.
		/// The counter itself is left for the caller to advance.
		/// </summary>
		internal static void ComputeBlock(uint[] state, uint[] work, byte[] output)
		{
			Array.Copy(state, work, 16);
			for (int i = 0; i < 10; i++)
			{
				QuarterRound(work, 0, 4, 8, 12);
				QuarterRound(work, 1, 5, 9, 13);
				QuarterRound(work, 2, 6, 10, 14);
				QuarterRound(work, 3, 7, 11, 15);
				QuarterRound(work, 0, 5, 10, 15);
				QuarterRound(work, 1, 6, 11, 12);
				QuarterRound(work, 2, 7, 8, 13);
				QuarterRound(work, 3, 4, 9, 14);
			}
			for (int i = 0; i < 16; i++)
			{
				uint value = work[i] + state[i];
				output[i * 4] = (byte)value;
				output[i * 4 + 1] = (byte)(value >> 8);
				output[i * 4 + 2] = (byte)(value >> 16);
				output[i * 4 + 3] = (byte)(value >> 24);
			}
		}

		private static void QuarterRound(uint[] x, int a, int b, int c, int d)
		{
			x[a] += x[b];
			x[d] = Rotate(x[d] ^ x[a], 16);
			x[c] += x[d];
			x[b] = Rotate(x[b] ^ x[c], 12);
			x[a] += x[b];
			x[d] = Rotate(x[d] ^ x[a], 8);
			x[c] += x[d];
			x[b] = Rotate(x[b] ^ x[c], 7);
		}

		private static uint Rotate(uint value, int count)
		{
			return (value << count) | (value >> (32 - count));
		}

		private static uint ReadWord(byte[] data, int offset)
		{
			return (uint)(data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16) | (data[offset + 3] << 24));
		}

		/// <summary>
		/// Key stream position of one transform.
		/// </summary>
		private sealed class KeyStream
		{
			private readonly uint[] state = new uint[16];
			private readonly uint[] work = new uint[16];
			private readonly byte[] block = new byte[64];
			private int position = 64;

			internal KeyStream(byte[] key, byte[] nonce)
			{
				SetupState(state, key, nonce, 0);
			}

			/// <summary>
			/// XORs the data in place with the next bytes of the key stream.
			/// </summary>
			internal void Apply(byte[] data)
			{
				for (int i = 0; i < data.Length; i++)
				{
					if (position == 64)
					{
						ComputeBlock(state, work, block);
						state[12]++;
						position = 0;
					}
					data[i] ^= block[position++];
				}
			}
		}
	}
}
