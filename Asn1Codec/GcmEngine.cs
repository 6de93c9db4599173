/*
 * Runs AES-GCM as a staged state machine over one shared DigestState. At Rounds 0, UpdateAad
 * buffers nonce bytes. The first AbsorbCiphertext call turns them into the initial counter block,
 * moves to Rounds 1 and hashes additional data. The first CryptData call moves to Rounds 2, starts
 * the counter-mode keystream and encrypts or decrypts while hashing the ciphertext. FinalizeTag
 * closes GHASH and writes the tag. InitializeState must run first, and it reads the AES schedule
 * (ShiftWords, Position) to build the tables, so that schedule must already be set. Counter
 * carries partial blocks between calls, so input may arrive in pieces of any size.
 */
using System;
using System.Security.Cryptography;

namespace Asn1Codec {

	/// <summary>
	///  GHASH and counter mode handling for AES-GCM.
	/// </summary>
	internal sealed class GcmEngine : GcmBase {
		public GcmEngine() {
		}

		// Initializes/Resets the context.
		internal static void InitializeState(DigestState state) {
			// BlockBuffer is the running GHASH accumulator, Nonce holds buffered input or the
			// current keystream block, OutputBuffer is the counter block, and WorkBuffer keeps the
			// initial counter block for the tag.
			state.BlockBuffer = new byte[16];
			state.OutputBuffer = new byte[16];
			state.WorkBuffer = new byte[16];
			state.Nonce = new byte[16];
			//it is OK to use uint as it will be only at most 16
			state.Counter = 0;
			state.Rounds = 0;
			state.IsFinal = true;
			state.TotalBits = 0;
			state.Length = 0;
			state.StateWords = new ulong[16];
			state.RoundKeys = new ulong[16];
			state.Digest = null;
			// IncrementCounter throws only when Slot has been counted down to exactly 0, so this
			// starting value sets how many counter steps are allowed.
			state.Slot = -1; //we cannot have 0xFFFFFFFFFFFFFFFF blocks.
			// Must come after StateWords and RoundKeys are freshly allocated, because BuildTables
			// relies on entry 0 of both staying zero.
			BuildTables(state);
		}

		/// <summary>
		///  Method to generate tables used in Multiply function.
		/// </summary>
		private static void BuildTables(DigestState state) {
			// Encrypting an all-zero block yields the hash key H from which every table entry is
			// derived.
			byte[] y = new byte[16];
			AesCore.EncryptBlock(y, state.ShiftWords, state.Position);

			// Bytes 0-7 and 8-15 of H are read big-endian into two 64-bit halves, and entry 8
			// holds H itself.
			ulong hh = ReadUInt32(y, 0);
			ulong ll = ReadUInt32(y, 4);
			ulong vl = hh << 32 | ll;
			hh = ReadUInt32(y, 8);
			ll = ReadUInt32(y, 12);
			ulong vh = hh << 32 | ll;

			state.StateWords[8] = vh;
			state.RoundKeys[8] = vl;
			// Entries 4, 2 and 1 are H shifted right by one, two and three bits across the full
			// 128 bits, and each shift folds the dropped low bit back in with a constant.
			for (int i = 4; i > 0; i >>= 1) {
				ulong t = (vh & 1UL) * 3774873600UL;
				vh = (vl << 63 | vh >> 1);
				vl = (vl >> 1 ^ t << 32);
				state.StateWords[i] = vh;
				state.RoundKeys[i] = vl;
			}
			// Each remaining entry is the XOR of the power-of-two entries for its set bits; for
			// example, i=4 and j=1 give entry 5 = entry 4 ^ entry 1.
			for (int i = 2; i <= 8; i *= 2) {
				vh = state.StateWords[i];
				vl = state.RoundKeys[i];
				for (int j = 0; j < i; j++) {
					state.StateWords[i + j] = (vh ^ state.StateWords[j]);
					state.RoundKeys[i + j] = (vl ^ state.RoundKeys[j]);
				}
			}
		}

		// Absorbs input before the initial counter block is derived.
		// Input of other than 12 bytes is run through GHASH.
		public static void UpdateAad(DigestState state, byte[] data) {
			// Nonce input is accepted only until AbsorbCiphertext moves Rounds to 1.
			if (state.Rounds != 0) {
				throw new CryptographicException("Invalid call.");
			}
			if (state.Counter < 0 || state.Counter >= 16) {
				throw new CryptographicException("Invalid arguments.");
			}
			if (data == null) data = new byte[0];
			// IsFinal stays true only while the nonce totals at most 12 bytes; a longer nonce
			// forces the GHASH derivation of the counter block later.
			if ((long)data.Length + (long)state.Counter > 12L) {
				state.IsFinal = false;
			}
			int i = 0, j = 0;
			// With nothing buffered, whole 16-byte blocks are hashed directly, and j continues
			// from where that loop stopped.
			if (state.Counter == 0) {
				for (i = 0; i < (data.Length & -16); i += 16) {
					for (int k = 0; k < 16; k++) {
						state.BlockBuffer[k] ^= data[i + k];
					}
					Multiply(state, state.BlockBuffer);
					state.TotalBits += 128L;
				}
				j += i;
			}
			// Leftover bytes are buffered in Nonce and hashed once 16 have gathered; a 20-byte
			// input with an empty buffer hashes one block and leaves Counter at 4.
			for (; i < data.Length; i++) {
				state.Nonce[state.Counter] = data[j];
				j++;
				state.Counter += 1;
				if (state.Counter == 16) {
					for (int k = 0; k < 16; k++) {
						state.BlockBuffer[k] ^= state.Nonce[k];
					}
					Multiply(state, state.BlockBuffer);
					state.Counter = 0;
					state.TotalBits += 128L;
				}
			}
		}

		// On the first call derives the initial counter block, then absorbs
		// the data into GHASH.
		public static void AbsorbCiphertext(DigestState state, byte[] data) {
			if (state.Counter > 16 || state.Counter < 0) {
				throw new CryptographicException("Invalid arguments.");
			}
			if (state.Rounds == 0) {
				// A 12-byte nonce becomes the counter block directly, with the 32-bit counter
				// value 1 appended.
				if (state.IsFinal && state.Counter == 12) {
					Array.Copy(state.Nonce, 0, state.OutputBuffer, 0, 12);
					state.OutputBuffer[12] = 0;
					state.OutputBuffer[13] = 0;
					state.OutputBuffer[14] = 0;
					state.OutputBuffer[15] = 1;
				} else {
					// Any other nonce has its partial bytes hashed (XORing fewer bytes acts as
					// zero padding), then a block of 64 zero bits and the nonce's bit length is
					// hashed, and the GHASH result is the counter block.
					for (int i = 0; i < state.Counter; i++) {
						state.BlockBuffer[i] ^= state.Nonce[i];
					}
					if (state.Counter != 0) {
						state.TotalBits += (ulong)(state.Counter * 8);
						Multiply(state, state.BlockBuffer);
					}
					for (int i = 0; i < 8; i++) {
						state.Nonce[i] = 0;
					}
					WriteUInt32((uint)(state.TotalBits >> 32), state.Nonce, 8);
					WriteUInt32((uint)state.TotalBits, state.Nonce, 12);
					for (int i = 0; i < 16; i++) {
						state.BlockBuffer[i] ^= state.Nonce[i];
					}
					Multiply(state, state.BlockBuffer);
					Array.Copy(state.BlockBuffer, 0, state.OutputBuffer, 0, 16);
					state.BlockBuffer = new byte[16];
				}
				// WorkBuffer keeps the initial counter block for FinalizeTag, and the reset fields
				// now start counting additional data.
				Array.Copy(state.OutputBuffer, 0, state.WorkBuffer, 0, 16);
				state.Nonce = new byte[16];
				state.Counter = 0;
				state.TotalBits = 0L;
				state.Rounds = 1;
			}
			// Additional data must come before any CryptData call, because that call sets Rounds
			// to 2.
			if (state.Rounds != 1 || state.Counter >= 16) {
				throw new CryptographicException("Invalid arguments.");
			}
			if (data == null) data = new byte[0];
			int j = 0, k = 0;
			if (state.Counter == 0) {
				for (j = 0; j < (data.Length & -16); j += 16) {
					for (int m = 0; m < 16; m++) {
						state.BlockBuffer[m] ^= data[j + m];
					}
					Multiply(state, state.BlockBuffer);
					state.TotalBits += 128L;
				}
				k += j;
			}
			// Bytes are XORed straight into the accumulator, and a partial block is finished later
			// by CryptData; TotalBits ends up as the additional data's bit length.
			for (; j < data.Length; j++) {
				state.BlockBuffer[state.Counter] ^= data[k];
				k++;
				state.Counter += 1;
				if (state.Counter == 16) {
					Multiply(state, state.BlockBuffer);
					state.Counter = 0;
					state.TotalBits += 128L;
				}
			}
		}

		// Encrypts or decrypts the data in CTR mode and absorbs the
		// ciphertext into GHASH.
		public static void CryptData(DigestState state, byte[] plainText, byte[] cipherText, bool encrypt) {
			if (state.Counter > 16 || state.Counter < 0) {
				throw new CryptographicException("Invalid arguments.");
			}
			// First call: hashes any pending additional-data block, steps the counter past the
			// initial block and encrypts it into Nonce as the first keystream block.
			if (state.Rounds == 1) {
				if (state.Counter != 0) {
					state.TotalBits += (ulong)(state.Counter * 8);
					Multiply(state, state.BlockBuffer);
				}
				IncrementCounter(state);
				Array.Copy(state.OutputBuffer, 0, state.Nonce, 0, 16);
				AesCore.EncryptBlock(state.Nonce, state.ShiftWords, state.Position);
				state.Counter = 0;
				state.Rounds = 2;
			}
			if (state.Rounds != 2) {
				throw new CryptographicException("Invalid arguments.");
			}
			if (plainText == null) plainText = new byte[0];
			int i = 0;
			if (state.Counter == 0) {
				// The whole-block fast path runs only when no partial block is pending, and it
				// refreshes the keystream after each block so Counter stays 0. In both directions,
				// the ciphertext is what enters GHASH.
				if (encrypt) {
					for (i = 0; i < (plainText.Length & -16); i += 16) {
						for (int k = 0; k < 16; k++) {
							cipherText[i + k] = (byte)(plainText[i + k] ^ state.Nonce[k]);
							state.BlockBuffer[k] ^= cipherText[i + k];
						}
						state.Length += 128L;
						Multiply(state, state.BlockBuffer);
						IncrementCounter(state);
						Array.Copy(state.OutputBuffer, 0, state.Nonce, 0, 16);
						AesCore.EncryptBlock(state.Nonce, state.ShiftWords, state.Position);
					}
				} else {
					for (i = 0; i < (plainText.Length & -16); i += 16) {
						for (int k = 0; k < 16; k++) {
							state.BlockBuffer[k] ^= cipherText[i + k];
							plainText[i + k] = (byte)(cipherText[i + k] ^ state.Nonce[k]);
						}
						state.Length += 128L;
						Multiply(state, state.BlockBuffer);
						IncrementCounter(state);
						Array.Copy(state.OutputBuffer, 0, state.Nonce, 0, 16);
						AesCore.EncryptBlock(state.Nonce, state.ShiftWords, state.Position);
					}
				}
			}
			// The loop runs over plainText.Length, so when decrypting, plainText must be as long
			// as cipherText. A filled block is hashed and the keystream renewed only when the next
			// byte arrives, so a call can end with Counter at 16.
			for (; i < plainText.Length; i++) {
				if (state.Counter == 16) {
					state.Length += 128L;
					Multiply(state, state.BlockBuffer);
					IncrementCounter(state);
					Array.Copy(state.OutputBuffer, 0, state.Nonce, 0, 16);
					AesCore.EncryptBlock(state.Nonce, state.ShiftWords, state.Position);
					state.Counter = 0;
				}
				byte b;
				if (encrypt) {
					cipherText[i] = (byte)(plainText[i] ^ state.Nonce[state.Counter]);
					b = cipherText[i];
				} else {
					b = cipherText[i];
					plainText[i] = (byte)(cipherText[i] ^ state.Nonce[state.Counter]);
				}
				state.BlockBuffer[state.Counter++] ^= b;
			}
		}

		// Completes GHASH and writes the authentication tag.
		public static void FinalizeTag(DigestState state, byte[] tag) {
			if (state.Counter > 16 || state.Counter < 0) {
				throw new CryptographicException("Invalid arguments.");
			}
			if (state.Rounds != 2) {
				throw new CryptographicException("Invalid arguments.");
			}
			// A pending block is flushed here; a Counter of 16 left by CryptData counts as a full
			// 128-bit block.
			if (state.Counter != 0) {
				state.Length += (ulong)(state.Counter * 8);
				Multiply(state, state.BlockBuffer);
			}
			// The final length block holds the additional-data bit count in its first 64 bits and
			// the data bit count in its last 64 bits.
			WriteUInt32((uint)(state.TotalBits >> 32), state.Nonce, 0);
			WriteUInt32((uint)state.TotalBits, state.Nonce, 4);
			WriteUInt32((uint)(state.Length >> 32), state.Nonce, 8);
			WriteUInt32((uint)state.Length, state.Nonce, 12);
			for (int i = 0; i < 16; i++) {
				state.BlockBuffer[i] ^= state.Nonce[i];
			}
			Multiply(state, state.BlockBuffer);
			// The tag is the encrypted initial counter block XORed with the GHASH result, cut to
			// tag.Length when that is below 16.
			Array.Copy(state.WorkBuffer, 0, state.Nonce, 0, 16);
			AesCore.EncryptBlock(state.Nonce, state.ShiftWords, state.Position);
			for (int i = 0; i < 16 && i < tag.Length; i++) {
				tag[i] = (byte)(state.Nonce[i] ^ state.BlockBuffer[i]);
			}
			// With Rounds back at 0, any further CryptData or FinalizeTag call throws.
			state.Rounds = 0;
		}

		private static ulong ReadUInt32(byte[] data, int offset) {
			return ((ulong)data[offset] << 24) | ((ulong)data[offset + 1] << 16) | ((ulong)data[offset + 2] << 8) | (ulong)data[offset + 3];
		}

		private static void WriteUInt32(uint value, byte[] data, int offset) {
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}

		// Multiplies the block by the hash key in GF(2^128) using the 4-bit tables.
		private static void Multiply(DigestState state, byte[] block) {
			// Walks the block from byte 15 down, low nibble then high nibble. Each step shifts the
			// 128-bit accumulator right four bits, folds the dropped bits back through
			// ReductionTable and XORs in the table entry for the nibble. Byte 15's low nibble only
			// seeds the accumulator, so that first shift is skipped.
			byte low = (byte)(block[15] & 15);
			ulong vl = state.StateWords[(int)low];
			ulong vh = state.RoundKeys[(int)low];
			for (int i = 15; i >= 0; i--) {
				low = (byte)(block[i] & 15);
				byte high = (byte)((block[i] & 255) >> 4);
				int rem;
				if (i != 15) {
					rem = (int)(vl & 15UL);
					vl = (vh << 60 | vl >> 4);
					vh >>= 4;
					vh ^= ReductionTable[rem] << 48;
					vl ^= state.StateWords[(int)low];
					vh ^= state.RoundKeys[(int)low];
				}
				rem = (int)(vl & 15UL);
				vl = (vh << 60 | vl >> 4);
				vh >>= 4;
				vh ^= ReductionTable[rem] << 48;
				vl ^= state.StateWords[(int)high];
				vh ^= state.RoundKeys[(int)high];
			}
			// The product overwrites the input block big-endian, so BlockBuffer becomes the new
			// accumulator.
			WriteUInt32((uint)(vh >> 32), block, 0);
			WriteUInt32((uint)vh, block, 4);
			WriteUInt32((uint)(vl >> 32), block, 8);
			WriteUInt32((uint)vl, block, 12);
		}

		/// <summary>
		/// Increments only bytes 12-15 as a big-endian 32-bit value that wraps within them: 00 00
		/// 00 FF becomes 00 00 01 00, and FF FF FF FF becomes all zero with byte 11 unchanged.
		/// </summary>
		private static void IncrementCounter(DigestState state) {
			if (state.Slot == 0) {
				throw new CryptographicException("Too many blocks.");
			}
			state.Slot--;
			for (int i = 15; i >= 12; i--) {
				if (++state.OutputBuffer[i] != 0) return;
			}
		}

		private static ulong[] ReductionTable = new ulong[]
		{
			0uL,
			7200uL,
			14400uL,
			9312uL,
			28800uL,
			27808uL,
			18624uL,
			21728uL,
			57600uL,
			64800uL,
			55616uL,
			50528uL,
			37248uL,
			36256uL,
			43456uL,
			46560uL
		};
	}
}
