using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The ChaCha20-Poly1305 authenticated cipher of RFC 8439 section 2.8 (256-bit key, 96-bit nonce, 128-bit tag),
	/// as TLS_CHACHA20_POLY1305_SHA256 uses it, with the transforms of <see cref="AeadMessage" />.
	/// </summary>
	internal sealed class ChaCha20Poly1305Algorithm : AeadCipher
	{
		private const int NonceLength = 12;
		private const int TagLength = 16;

		public ChaCha20Poly1305Algorithm()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(256, 256, 0) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(512, 512, 0) };
			LegalTagSizes = new KeySizes[] { new KeySizes(128, 128, 0) };
			KeySizeValue = 256;
			BlockSizeValue = 512;
			FeedbackSizeValue = 512;
			PaddingValue = PaddingMode.None;
			SetTagLength(128);
		}

		public override IDigestTransform CreateEncryptorInternal(byte[] key, byte[] iv, byte[] associatedData)
		{
			return new AeadMessage.Encryptor(new MessageState(key), iv, associatedData, 0, 64, FeedbackSizeValue);
		}

		public override IDigestTransform CreateDecryptorInternal(byte[] key, byte[] iv, byte[] associatedData, byte[] tag)
		{
			return new AeadMessage.Decryptor(new MessageState(key), iv, associatedData, tag, 0, 64, FeedbackSizeValue);
		}

		public override void GenerateIV()
		{
			SetIV(CryptoUtil.GenerateRandomBytes(NonceLength));
		}

		protected override bool IsValidNonceSize(int bits)
		{
			return bits == NonceLength * 8;
		}

		/// <summary>
		/// The state of one message: key stream from block 1 on, and the Poly1305 MAC over
		/// AAD || pad16 || ciphertext || pad16 || len(AAD) || len(ciphertext).
		/// </summary>
		private sealed class MessageState : AeadMessage
		{
			private readonly byte[] key;
			private readonly uint[] state = new uint[16];
			private readonly uint[] work = new uint[16];
			private readonly byte[] block = new byte[64];
			private int position;
			private Poly1305 mac;
			private long associatedLength;
			private long dataLength;
			private bool active;

			internal MessageState(byte[] key)
			{
				if (key == null || key.Length != 32)
				{
					throw new CryptographicException("ChaCha20-Poly1305 needs a 256-bit key.");
				}
				this.key = (byte[])key.Clone();
			}

			internal override int TagBytes
			{
				get
				{
					return TagLength;
				}
			}

			/// <summary>
			/// Only a 96-bit nonce starts a message.
			/// </summary>
			internal override bool CanStart(byte[] nonce)
			{
				return nonce != null && nonce.Length == NonceLength;
			}

			/// <summary>
			/// Only a 128-bit expected tag is checked.
			/// </summary>
			internal override bool AcceptsTagLength(int length)
			{
				return length == TagLength;
			}

			/// <summary>
			/// Starts a message; the tag length is always 128 bits.
			/// </summary>
			internal override void Start(byte[] nonce, byte[] associatedData, int tagBits)
			{
				ChaCha20Algorithm.SetupState(state, key, nonce, 0);
				ChaCha20Algorithm.ComputeBlock(state, work, block);
				byte[] oneTimeKey = new byte[32];
				Buffer.BlockCopy(block, 0, oneTimeKey, 0, 32);
				mac = new Poly1305(oneTimeKey);
				Array.Clear(oneTimeKey, 0, oneTimeKey.Length);
				state[12] = 1;
				position = 64;
				associatedLength = 0;
				dataLength = 0;
				if (associatedData != null && associatedData.Length > 0)
				{
					mac.Update(associatedData, 0, associatedData.Length);
					associatedLength = associatedData.Length;
				}
				mac.PadToBlock();
				active = true;
			}

			internal override void Process(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool encrypt)
			{
				if (!active)
				{
					throw new CryptographicException("ChaCha20-Poly1305: no nonce is set for this message.");
				}
				if (!encrypt)
				{
					mac.Update(input, inputOffset, count);
				}
				for (int i = 0; i < count; i++)
				{
					if (position == 64)
					{
						ChaCha20Algorithm.ComputeBlock(state, work, block);
						state[12]++;
						position = 0;
					}
					output[outputOffset + i] = (byte)(input[inputOffset + i] ^ block[position++]);
				}
				if (encrypt)
				{
					mac.Update(output, outputOffset, count);
				}
				dataLength += count;
			}

			internal override byte[] Finish()
			{
				if (!active)
				{
					throw new CryptographicException("ChaCha20-Poly1305: no nonce is set for this message.");
				}
				active = false;
				mac.PadToBlock();
				byte[] lengths = new byte[16];
				for (int i = 0; i < 8; i++)
				{
					lengths[i] = (byte)(associatedLength >> (8 * i));
					lengths[8 + i] = (byte)(dataLength >> (8 * i));
				}
				mac.Update(lengths, 0, 16);
				return mac.Final();
			}
		}

		/// <summary>
		/// The Poly1305 one-time authenticator of RFC 8439 section 2.5, with 26-bit limbs.
		/// </summary>
		private sealed class Poly1305
		{
			private const uint Mask = 0x3FFFFFF;
			private readonly uint r0, r1, r2, r3, r4;
			private readonly uint s1, s2, s3, s4;
			private readonly uint pad0, pad1, pad2, pad3;
			private uint h0, h1, h2, h3, h4;
			private readonly byte[] buffer = new byte[16];
			private int bufferLength;

			internal Poly1305(byte[] key)
			{
				r0 = ReadWord(key, 0) & 0x3FFFFFF;
				r1 = (ReadWord(key, 3) >> 2) & 0x3FFFF03;
				r2 = (ReadWord(key, 6) >> 4) & 0x3FFC0FF;
				r3 = (ReadWord(key, 9) >> 6) & 0x3F03FFF;
				r4 = (ReadWord(key, 12) >> 8) & 0x00FFFFF;
				s1 = r1 * 5;
				s2 = r2 * 5;
				s3 = r3 * 5;
				s4 = r4 * 5;
				pad0 = ReadWord(key, 16);
				pad1 = ReadWord(key, 20);
				pad2 = ReadWord(key, 24);
				pad3 = ReadWord(key, 28);
			}

			internal void Update(byte[] data, int offset, int count)
			{
				while (count > 0)
				{
					if (bufferLength == 0 && count >= 16)
					{
						Block(data, offset, 1u << 24);
						offset += 16;
						count -= 16;
						continue;
					}
					int chunk = Math.Min(count, 16 - bufferLength);
					Buffer.BlockCopy(data, offset, buffer, bufferLength, chunk);
					bufferLength += chunk;
					offset += chunk;
					count -= chunk;
					if (bufferLength == 16)
					{
						Block(buffer, 0, 1u << 24);
						bufferLength = 0;
					}
				}
			}

			/// <summary>
			/// Fills a started block with zero bytes (the pad16 of the AEAD construction).
			/// </summary>
			internal void PadToBlock()
			{
				if (bufferLength > 0)
				{
					Array.Clear(buffer, bufferLength, 16 - bufferLength);
					Block(buffer, 0, 1u << 24);
					bufferLength = 0;
				}
			}

			internal byte[] Final()
			{
				if (bufferLength > 0)
				{
					buffer[bufferLength] = 1;
					Array.Clear(buffer, bufferLength + 1, 15 - bufferLength);
					Block(buffer, 0, 0);
					bufferLength = 0;
				}
				uint c = h1 >> 26;
				h1 &= Mask;
				h2 += c;
				c = h2 >> 26;
				h2 &= Mask;
				h3 += c;
				c = h3 >> 26;
				h3 &= Mask;
				h4 += c;
				c = h4 >> 26;
				h4 &= Mask;
				h0 += c * 5;
				c = h0 >> 26;
				h0 &= Mask;
				h1 += c;

				uint g0 = h0 + 5;
				c = g0 >> 26;
				g0 &= Mask;
				uint g1 = h1 + c;
				c = g1 >> 26;
				g1 &= Mask;
				uint g2 = h2 + c;
				c = g2 >> 26;
				g2 &= Mask;
				uint g3 = h3 + c;
				c = g3 >> 26;
				g3 &= Mask;
				uint g4 = h4 + c - (1u << 26);

				// Take g (h - p) when it did not go negative.
				uint select = (g4 >> 31) - 1;
				h0 = (h0 & ~select) | (g0 & select);
				h1 = (h1 & ~select) | (g1 & select);
				h2 = (h2 & ~select) | (g2 & select);
				h3 = (h3 & ~select) | (g3 & select);
				h4 = (h4 & ~select) | (g4 & select);

				uint w0 = h0 | (h1 << 26);
				uint w1 = (h1 >> 6) | (h2 << 20);
				uint w2 = (h2 >> 12) | (h3 << 14);
				uint w3 = (h3 >> 18) | (h4 << 8);

				ulong f = (ulong)w0 + pad0;
				w0 = (uint)f;
				f = (ulong)w1 + pad1 + (f >> 32);
				w1 = (uint)f;
				f = (ulong)w2 + pad2 + (f >> 32);
				w2 = (uint)f;
				f = (ulong)w3 + pad3 + (f >> 32);
				w3 = (uint)f;

				byte[] result = new byte[16];
				WriteWord(result, 0, w0);
				WriteWord(result, 4, w1);
				WriteWord(result, 8, w2);
				WriteWord(result, 12, w3);
				return result;
			}

			private void Block(byte[] data, int offset, uint highBit)
			{
				h0 += ReadWord(data, offset) & Mask;
				h1 += (ReadWord(data, offset + 3) >> 2) & Mask;
				h2 += (ReadWord(data, offset + 6) >> 4) & Mask;
				h3 += (ReadWord(data, offset + 9) >> 6) & Mask;
				h4 += (ReadWord(data, offset + 12) >> 8) | highBit;

				ulong d0 = (ulong)h0 * r0 + (ulong)h1 * s4 + (ulong)h2 * s3 + (ulong)h3 * s2 + (ulong)h4 * s1;
				ulong d1 = (ulong)h0 * r1 + (ulong)h1 * r0 + (ulong)h2 * s4 + (ulong)h3 * s3 + (ulong)h4 * s2;
				ulong d2 = (ulong)h0 * r2 + (ulong)h1 * r1 + (ulong)h2 * r0 + (ulong)h3 * s4 + (ulong)h4 * s3;
				ulong d3 = (ulong)h0 * r3 + (ulong)h1 * r2 + (ulong)h2 * r1 + (ulong)h3 * r0 + (ulong)h4 * s4;
				ulong d4 = (ulong)h0 * r4 + (ulong)h1 * r3 + (ulong)h2 * r2 + (ulong)h3 * r1 + (ulong)h4 * r0;

				ulong carry = d0 >> 26;
				h0 = (uint)d0 & Mask;
				d1 += carry;
				carry = d1 >> 26;
				h1 = (uint)d1 & Mask;
				d2 += carry;
				carry = d2 >> 26;
				h2 = (uint)d2 & Mask;
				d3 += carry;
				carry = d3 >> 26;
				h3 = (uint)d3 & Mask;
				d4 += carry;
				carry = d4 >> 26;
				h4 = (uint)d4 & Mask;
				h0 += (uint)carry * 5;
				uint c = h0 >> 26;
				h0 &= Mask;
				h1 += c;
			}

			private static uint ReadWord(byte[] data, int offset)
			{
				return (uint)(data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16) | (data[offset + 3] << 24));
			}

			private static void WriteWord(byte[] target, int offset, uint value)
			{
				target[offset] = (byte)value;
				target[offset + 1] = (byte)(value >> 8);
				target[offset + 2] = (byte)(value >> 16);
				target[offset + 3] = (byte)(value >> 24);
			}
		}
	}
}
