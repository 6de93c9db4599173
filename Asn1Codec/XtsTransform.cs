/*
 * Encrypts or decrypts with AES in XTS form. The first half of the key drives the block cipher,
 * and the second half encrypts a per-sector tweak that is XORed in before and after every block.
 * Data is cut into sectors of SectorSize bytes. sectorNumber, blockInSector and tweak persist
 * across TransformBlock calls, so one stream can span many calls. TransformFinalBlock may end on a
 * partial block, handled by ciphertext stealing, and then resets the position to sector 0.
 */
using System;
using System.Security.Cryptography;

namespace Asn1Codec {

	/// <summary>
	/// XTS-AES transform with ciphertext stealing.
	/// </summary>
	internal sealed class XtsTransform : ICryptoTransform, IDisposable {
		private long sectorNumber = 0;
		private int blockInSector = 0;
		private bool encrypting;

		private uint[] cryptKeys = new uint[64];
		private int rounds = 10;

		private uint[] tweakKeys = null;
		private byte[] tweak = null;
		protected byte[] WorkBlock = null;
		public int SectorSize = 512;

		private bool disposed = false;

		// Constructors
		internal XtsTransform(byte[] key, bool encrypt) {
			encrypting = encrypt;
			// Both halves are equally long, so the rounds count from the data key also fits the
			// tweak key.
			int half = key.Length / 2;
			tweakKeys = new uint[64];
			uint[] scratch = new uint[64];
			WorkBlock = new byte[16];
			if (encrypt) {
				rounds = AesCore.ExpandKey(key, 0, half, cryptKeys, scratch);
			} else {
				// When decrypting, the schedule filled into ExpandKey's last argument is kept
				// instead; the tweak key is used only for encryption.
				rounds = AesCore.ExpandKey(key, 0, half, scratch, cryptKeys);
			}
			AesCore.ExpandKey(key, half, half, tweakKeys, scratch);
		}

		public bool IsReusable() {
			return true;
		}

		public bool SupportsMultipleBlocks() {
			return true;
		}

		public int GetInputBlockBytes() {
			return 16;
		}

		public int GetOutputBlockBytes() {
			return 16;
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			// Rounding down to whole blocks keeps partial data out of Transform, and the returned
			// count tells the caller how much was consumed.
			inputCount = ((inputCount / 16) * 16);
			Transform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			return inputCount;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			byte[] output = new byte[inputCount];
			Transform(inputBuffer, inputOffset, inputCount, output, 0, true);
			// The next message starts again at sector 0 with a freshly computed tweak.
			tweak = null;
			sectorNumber = 0;
			blockInSector = 0;
			return output;
		}

		private void ComputeTweak() {
			// The sector number is written into the tweak buffer and encrypted with the tweak key,
			// giving the tweak for that sector's first block.
			TextUtil.WriteInt64(sectorNumber, tweak, 0, 16);
			AesCore.EncryptBlock(tweak, tweakKeys, rounds);
		}

		private void MultiplyTweak() {
			byte carry = 0;
			byte nextCarry = 0;
			// Doubles the tweak as a 128-bit value with byte 0 least significant; for example,
			// byte 0 = 0x80 becomes 0x00 and byte 1 gains 1.
			for (int i = 0; i < 16; i++) {
				nextCarry = (byte)((tweak[i] >> 7) & 1);
				tweak[i] = (byte)((tweak[i] << 1) + carry);
				carry = nextCarry;
			}
			// A bit carried out of byte 15 is folded back into byte 0 with a fixed constant.
			if (nextCarry != 0) tweak[0] ^= 135;
		}

		private void CryptBlock() {
			if (encrypting) {
				AesCore.EncryptBlock(WorkBlock, cryptKeys, rounds);
			}
			else {
				AesCore.DecryptBlock(WorkBlock, cryptKeys, rounds);
			}
		}

		private void Transform(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool final) {
			// Temp data (encrypting or decrypting a partial block) is required to be handled
			// a little differently due to Cipher Text Stealing. 
			if (count == 0) return;
			// At least one full block is required, because a partial block borrows bytes from the
			// block before it.
			if (count < 16) throw new CryptographicException("Invalid Input.");

			int numBlocks = (count / 16);
			int partial = (count % 16);

			if ((!final) && ( partial > 0 ))
				throw new CryptographicException("Invalid Input.");

			// With a partial block, the last full block is held out of the main loop for stealing;
			// 40 bytes gives numBlocks 2, partial 8 and total 1.
			int total = ((partial == 0) ? numBlocks : numBlocks-1);
			if (tweak == null) {
				tweak = new byte[16];
				ComputeTweak();
			}
			int remaining = count;
			int blockIndex = 0;
			while ( (blockIndex < total) && ( remaining > 0 ) ) {
				System.Array.Copy(input, inputOffset, WorkBlock, 0, 16);
				inputOffset += 16;
				// After SectorSize/16 blocks (32 for 512 bytes), the next sector begins with a
				// newly computed tweak.
				if( blockInSector == (SectorSize / 16) ) {
					sectorNumber++;
					ComputeTweak();
					blockInSector = 0;
				}
				
				for (int k = 0; k < 16; k++) WorkBlock[k] ^= tweak[k];
				CryptBlock();
				for (int k = 0; k < 16; k++) WorkBlock[k] ^= tweak[k];
				MultiplyTweak();
				System.Array.Copy(WorkBlock, 0, output, outputOffset, 16);
				outputOffset += 16;
				remaining -= 16;
				blockIndex++;
				blockInSector++;
			}
			// Checked again so that the stolen pair, or the next call, starts with the correct
			// sector's tweak.
			if( blockInSector == (SectorSize / 16) ) {
				sectorNumber++;
				ComputeTweak();
				blockInSector = 0;
			}
			// If we had a partial portion, do it separately, and copy the result
			// back to the end
			if (partial > 0) {
				byte[] savedTweak = new byte[16];
				// Decryption applies the two tweaks in reverse order: the full block takes the
				// next tweak and the merged block takes the current one, saved here.
				if ( !this.encrypting ) {
					System.Array.Copy(tweak, 0, savedTweak, 0, 16);
					MultiplyTweak();
				}
				System.Array.Copy(input, inputOffset, WorkBlock, 0, 16);
				inputOffset += 16;
				for (int k = 0; k < 16; k++) WorkBlock[k] ^= tweak[k];
				CryptBlock();
				for (int k = 0; k < 16; k++) WorkBlock[k] ^= tweak[k];
				if( this.encrypting ) {
					MultiplyTweak();
				}
				// The first partial bytes of the processed block become the short final output.
				// The input's trailing bytes replace them while the block's other bytes stay, and
				// this merged block is processed and written before the tail.
				byte[] tail = new byte[partial];
				System.Array.Copy(WorkBlock, 0, tail, 0, partial);
				System.Array.Copy(input, inputOffset, WorkBlock, 0, partial);
				if ( !this.encrypting ) {
					System.Array.Copy(savedTweak, 0, tweak, 0, 16);
				}
				for (int k = 0; k < 16; k++) WorkBlock[k] ^= tweak[k];
				CryptBlock();
				for (int k = 0; k < 16; k++) WorkBlock[k] ^= tweak[k];
				System.Array.Copy(WorkBlock, 0, output, outputOffset, 16);
				outputOffset += 16;
				System.Array.Copy(tail, 0, output, outputOffset, partial);
			}
		}

		// ICryptoTransform methods
		public bool CanReuseTransform { get { return IsReusable(); } }
		public bool CanTransformMultipleBlocks { get { return this.SupportsMultipleBlocks(); } }
		public int InputBlockSize { get { return GetInputBlockBytes(); } }
		public int OutputBlockSize { get { return this.GetOutputBlockBytes(); } }
		protected void Dispose(bool disposing) {
			if( disposed ) return;
			// Only records the disposal; the key schedules and tweak are left as they are.
			disposed = true;
		}

		//Destructor
		~XtsTransform() {
			this.Dispose(false);
		}

		//Implementation of IDisposable
		public void Dispose() {
			this.Dispose(true);
		}
	}
}
