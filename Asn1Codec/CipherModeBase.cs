namespace Asn1Codec {
	internal abstract class CipherModeBase : SymmetricTransformBase {

		/// <summary>
		/// Counter mode, which has no member of its own in <see cref="System.Security.Cryptography.CipherMode" />.
		/// </summary>
		internal const System.Security.Cryptography.CipherMode CounterMode = (System.Security.Cryptography.CipherMode)6;

		/// <summary>
		/// Encrypts one block in place in the work block.
		/// Implementing classes provide the cipher itself.
		/// </summary>
		protected abstract void ProcessBlock();

		protected CipherModeBase(byte[] iv, int inputBlockSize, int outputBlockSize, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize) {

		}

		/// <summary>
		/// Encrypts ECB mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void ProcessBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			while (count > 0) {
				System.Array.Copy(input, inputOffset, WorkBlock, 0, BlockSizeBytes);
				inputOffset += BlockSizeBytes;
				ProcessBlock();
				System.Array.Copy(WorkBlock, 0, output, outputOffset, BlockSizeBytes);
				outputOffset += BlockSizeBytes;
				count -= BlockSizeBytes;
			}
		}

		/// <summary>
		/// Encrypts CBC mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			while (count > 0) {
				// XOR each byte of feedback with the data.
				for (int i = 0; i < BlockSizeBytes; i++) {
					WorkBlock[i] ^= input[inputOffset++];
				}
				ProcessBlock();
				// Send the cipher text to the destination array.
				System.Array.Copy(WorkBlock, 0, output, outputOffset, BlockSizeBytes);
				outputOffset += BlockSizeBytes;
				count -= BlockSizeBytes;
			}
			// Save the last block sent as feedback.
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Encrypts OFB mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			while (count > 0) {
				ProcessBlock();
				// XOR each byte in block with data (this is encryption).
				int chunk = System.Math.Min(count, BlockSizeBytes);
				for (int i = 0; i < chunk; i++) {
					output[outputOffset++] = (byte)(WorkBlock[i] ^ input[inputOffset++]);
					count--;
				}
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Encrypts OFB8 mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			byte[] previous = new byte[BlockSizeBytes];
			while (count > 0) {
				System.Array.Copy(WorkBlock, 0, previous, 0, BlockSizeBytes);
				ProcessBlock();
				output[outputOffset++] = (byte)(WorkBlock[0] ^ input[inputOffset++]);
				count--;
				// Append the first encrypted byte at the end of the block, and shift the rest to the top.
				WorkBlock[BlockSizeBytes - 1] = WorkBlock[0];
				System.Array.Copy(previous, 1, WorkBlock, 0, BlockSizeBytes - 1);
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Encrypts CFB8 mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			byte[] previous = new byte[BlockSizeBytes];
			while (count > 0) {
				System.Array.Copy(WorkBlock, 0, previous, 0, BlockSizeBytes);
				ProcessBlock();
				// The cipher text byte becomes the last byte of the feedback.
				byte value = (byte)(WorkBlock[0] ^ input[inputOffset++]);
				WorkBlock[BlockSizeBytes - 1] = value;
				output[outputOffset++] = value;
				count--;
				System.Array.Copy(previous, 1, WorkBlock, 0, BlockSizeBytes - 1);
			}
			// Save block as feedback.
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Encrypts CFB mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			while (count > 0) {
				ProcessBlock();
				// XOR each byte in block with data (this is encryption).
				int chunk = System.Math.Min(count, BlockSizeBytes);
				for (int i = 0; i < chunk; i++) {
					byte value = (byte)(WorkBlock[i] ^ input[inputOffset++]);
					WorkBlock[i] = value;
					output[outputOffset++] = value;
					count--;
				}
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Encrypts a single block of the given length.
		/// </summary>
		/// <param name="input">Plain text goes here</param>
		/// <param name="inputOffset">The starting point in input.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			// Lazy instantiation.
			if (WorkBlock == null || WorkBlock.Length != count) WorkBlock = new byte[count];
			System.Array.Copy(input, inputOffset, WorkBlock, 0, count);
			ProcessBlock();
			System.Array.Copy(WorkBlock, 0, output, outputOffset, count);
		}

		/// <summary>
		/// Encrypt CTS mode data.
		/// </summary>
		/// <param name="input">The buffer that contains the data to encrypt.</param>
		/// <param name="inputOffset">The index of the first byte from input that should be encrypted.</param>
		/// <param name="count">The number of bytes to be encrypted.</param>
		/// <returns>An array that contains the encrypted form of the input data.</returns>
		protected override byte[] TransformCts(byte[] input, int inputOffset, int count) {
			byte[] leading = new byte[count + PendingCount];
			int written = this.TransformHoldingLast(input, inputOffset, count, leading, 0);
			if (PendingCount <= BlockSizeBytes) throw new System.Exception("CTS require the plaintext to be longer than one block.");
			byte[] lastFull = new byte[BlockSizeBytes];
			TransformCbc(PendingBytes, 0, BlockSizeBytes, lastFull, 0);
			// Set the unused bytes to zero.
			for (int i = PendingCount; i < PendingBytes.Length; i++) {
				PendingBytes[i] = 0;
			}
			byte[] last = new byte[BlockSizeBytes];
			TransformCbc(PendingBytes, BlockSizeBytes, BlockSizeBytes, last, 0);
			byte[] result = new byte[written + PendingCount];
			System.Array.Copy(leading, 0, result, 0, written);
			System.Array.Copy(last, 0, result, written, last.Length);
			System.Array.Copy(lastFull, 0, result, written + last.Length, PendingCount - BlockSizeBytes);
			return result;
		}

		/// <summary>
		/// Encrypts counter mode data, continuing a partly used key stream block.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCfbPartial(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			while (count > 0) {
				if (KeystreamOffset == 0) {
					System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
					ProcessBlock();
				}
				int start = KeystreamOffset;
				int length = BlockSizeBytes - start;
				if (length <= count) {
					IncrementCounter(FeedbackRegister);
					KeystreamOffset = 0;
				} else {
					length = count;
					KeystreamOffset += length;
				}
				int end = start + length;
				for (int i = start; i < end; i++) {
					output[outputOffset++] = (byte)(WorkBlock[i] ^ input[inputOffset++]);
				}
				count -= length;
			}
		}

		public virtual void ProcessFinalBlock(byte[] input, byte[] output, int length) {
		}

		/// <summary>
		/// Finishes the encryption, adding padding where needed.
		/// </summary>
		/// <param name="inputBuffer">The buffer.</param>
		/// <param name="inputOffset">The offset.</param>
		/// <param name="inputCount">Number of bytes to encrypt.</param>
		/// <returns>The encrypted bytes.</returns>
		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			if (inputOffset + inputCount > inputBuffer.Length) throw new System.Exception("Offset and length combination goes beyond bounds of array.");
			if (DirectMode) {
				byte[] direct = new byte[inputCount];
				TransformEcb(inputBuffer, inputOffset, inputCount, direct, 0);
				return direct;
			}
			if (ModeValue == System.Security.Cryptography.CipherMode.CTS) return TransformCts(inputBuffer, inputOffset, inputCount);
			int remainder = inputCount % BlockSizeBytes;
			if (ModeValue != System.Security.Cryptography.CipherMode.OFB) {
				if (remainder > 0 && PaddingValue == System.Security.Cryptography.PaddingMode.None && ModeValue != System.Security.Cryptography.CipherMode.CFB
					&& ModeValue != CounterMode) throw new System.Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
				if (PaddingValue != System.Security.Cryptography.PaddingMode.None) {
					int padLength = BlockSizeBytes - remainder;
					if (padLength > 0) {
						byte[] padded = new byte[inputCount + padLength];
						System.Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
						byte padValue = 0;
						switch (PaddingValue) {
						case System.Security.Cryptography.PaddingMode.PKCS7:
						case System.Security.Cryptography.PaddingMode.ANSIX923:
						case System.Security.Cryptography.PaddingMode.ISO10126:
							padValue = (byte)padLength;
							break;
						case System.Security.Cryptography.PaddingMode.Zeros:
							padValue = 0;
							break;
						}
						byte[] randomPad = null;
						if (PaddingValue == System.Security.Cryptography.PaddingMode.ISO10126) {
							if (!SecurityProviderBase.AllowWeakAlgorithms) throw new ErrorCodeException(702, "ISO10126 is deprecated.");
							randomPad = CryptoUtil.GenerateRandomBytes(BlockSizeBytes);
						}
						for (int i = inputCount; i < inputCount + padLength; i++) {
							byte value = padValue;
							// Every byte but the last is filled according to the padding mode.
							if (i < inputCount + padLength - 1) {
								if (PaddingValue == System.Security.Cryptography.PaddingMode.ANSIX923) value = 0;
								if (PaddingValue == System.Security.Cryptography.PaddingMode.ISO10126) value = randomPad[i % BlockSizeBytes];
							}
							padded[i] = value;
						}
						inputBuffer = padded;
						inputOffset = 0;
						inputCount += padLength;
					}
				}
			}
			byte[] result = new byte[inputCount];
			this.TransformData(inputBuffer, inputOffset, inputCount, result, 0);
			return result;
		}
	}

	/// <summary>
	/// AES implementation of the <see cref="CipherModeBase" /> class.
	/// </summary>
	internal sealed class AesEncryptor : CipherModeBase {
		/// <summary>
		/// Expanded encryption key.
		/// </summary>
		private uint[] roundKeys = new uint[64];

		/// <summary>
		/// How many times to run the cipher algorithm.
		/// </summary>
		private int rounds = 10;

		/// <summary>
		/// Initializes a new instance of the <see cref="AesEncryptor" /> class.
		/// </summary>
		/// <param name="key">Encryption key.</param>
		/// <param name="iv">Initialization vector.</param>
		/// <param name="mode">Cipher mode enum, see .NET docs.</param>
		/// <param name="padding">Padding mode enum, see .NET docs.</param>
		/// <param name="feedbackSize">Feedback size.</param>
		internal AesEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize)
			: base(iv, 16, 16, mode, padding, feedbackSize) {
			rounds = AesCore.ExpandKey(key, 0, key.Length, roundKeys, new uint[64]);
			// Ordinarily this is what happens in the parent's constructor, but it cannot
			// be done before the key schedule is initialized.
			IsInitialized = true;
			IsKeySet = true;
		}

		protected override void ProcessBlock() {
			AesCore.EncryptBlock(WorkBlock, roundKeys, rounds);
		}
	}

	internal abstract class DecryptModeBase : SymmetricTransformBase {
		/// <summary>
		/// Decrypts one block in place in the work block.
		/// Implementing classes provide the cipher itself.
		/// </summary>
		protected abstract void ProcessBlock();

		/// <summary>
		/// Constructor for the <see cref="DecryptModeBase" /> class.
		/// </summary>
		/// <param name="iv">The initialization vector.</param>
		/// <param name="inputBlockSize">The input block size.</param>
		/// <param name="outputBlockSize">The output block size.</param>
		/// <param name="mode">The cipher mode (ECB, CBC, etc.) to use.</param>
		/// <param name="padding">The padding mode to use.</param>
		/// <param name="feedbackSize">The size of the feedback buffer in bits (needed for some modes).</param>
		protected DecryptModeBase(byte[] iv, int inputBlockSize, int outputBlockSize, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize)
			: base(iv, inputBlockSize, outputBlockSize, mode, padding, feedbackSize) {

		}

		/// <summary>
		/// Process blocks of ECB mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void ProcessBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			while (count > 0) {
				System.Array.Copy(input, inputOffset, WorkBlock, 0, BlockSizeBytes);
				inputOffset += BlockSizeBytes;
				ProcessBlock();
				System.Array.Copy(WorkBlock, 0, output, outputOffset, BlockSizeBytes);
				outputOffset += BlockSizeBytes;
				count -= BlockSizeBytes;
			}
		}

		/// <summary>
		/// Decrypts CBC mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			while (count > 0) {
				System.Array.Copy(input, inputOffset, WorkBlock, 0, BlockSizeBytes);
				ProcessBlock();
				for (int i = 0; i < BlockSizeBytes; i++) {
					WorkBlock[i] ^= FeedbackRegister[i];
					FeedbackRegister[i] = input[inputOffset++];
				}
				System.Array.Copy(WorkBlock, 0, output, outputOffset, BlockSizeBytes);
				outputOffset += BlockSizeBytes;
				count -= BlockSizeBytes;
			}
		}

		/// <summary>
		/// Decrypts OFB mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			while (count > 0) {
				ProcessBlock();
				// XOR each byte in block with data.
				int chunk = System.Math.Min(count, BlockSizeBytes);
				for (int i = 0; i < chunk; i++) {
					output[outputOffset++] = (byte)(WorkBlock[i] ^ input[inputOffset++]);
					count--;
				}
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Decrypts OFB8 mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			byte[] previous = new byte[BlockSizeBytes];
			while (count > 0) {
				System.Array.Copy(WorkBlock, 0, previous, 0, BlockSizeBytes);
				ProcessBlock();
				output[outputOffset++] = (byte)(WorkBlock[0] ^ input[inputOffset++]);
				count--;
				WorkBlock[BlockSizeBytes - 1] = WorkBlock[0];
				System.Array.Copy(previous, 1, WorkBlock, 0, BlockSizeBytes - 1);
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Decrypts CFB8 mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			byte[] previous = new byte[BlockSizeBytes];
			while (count > 0) {
				System.Array.Copy(WorkBlock, 0, previous, 0, BlockSizeBytes);
				ProcessBlock();
				// The cipher text byte, not the output, is fed back.
				byte value = (byte)(WorkBlock[0] ^ input[inputOffset]);
				WorkBlock[BlockSizeBytes - 1] = input[inputOffset++];
				output[outputOffset++] = value;
				count--;
				System.Array.Copy(previous, 1, WorkBlock, 0, BlockSizeBytes - 1);
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Decrypts CFB mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
			while (count > 0) {
				ProcessBlock();
				// XOR each byte in block with data.
				int chunk = System.Math.Min(count, BlockSizeBytes);
				for (int i = 0; i < chunk; i++) {
					byte value = (byte)(WorkBlock[i] ^ input[inputOffset]);
					WorkBlock[i] = input[inputOffset++];
					output[outputOffset++] = value;
					count--;
				}
			}
			System.Array.Copy(WorkBlock, 0, FeedbackRegister, 0, BlockSizeBytes);
		}

		/// <summary>
		/// Single block decryption.
		/// </summary>
		/// <param name="input">Cipher text goes here</param>
		/// <param name="inputOffset">The starting point in input.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			// Lazy instantiation.
			if (WorkBlock == null || WorkBlock.Length != count) WorkBlock = new byte[count];
			System.Array.Copy(input, inputOffset, WorkBlock, 0, count);
			ProcessBlock();
			System.Array.Copy(WorkBlock, 0, output, outputOffset, count);
		}

		/// <summary>
		/// Decrypts CTS mode data.
		/// </summary>
		/// <param name="input">The byte buffer to decrypt.</param>
		/// <param name="inputOffset">The offset in the byte buffer.</param>
		/// <param name="count">Number of bytes from the buffer to decrypt.</param>
		/// <returns>An array that contains the decrypted data.</returns>
		protected override byte[] TransformCts(byte[] input, int inputOffset, int count) {
			byte[] leading = new byte[count + PendingCount];
			int written = this.TransformHoldingLast(input, inputOffset, count, leading, 0);
			if (PendingCount <= BlockSizeBytes) throw new System.Exception("CTS require the cipher text to be longer than one block.");
			byte[] savedFeedback = new byte[BlockSizeBytes];
			// Back up current decryption IV.
			System.Array.Copy(FeedbackRegister, 0, savedFeedback, 0, BlockSizeBytes);
			System.Array.Copy(PendingBytes, BlockSizeBytes, FeedbackRegister, 0, PendingCount - BlockSizeBytes);
			for (int i = PendingCount - BlockSizeBytes; i < BlockSizeBytes; i++) {
				FeedbackRegister[i] = 0;
			}
			byte[] lastPlain = new byte[BlockSizeBytes];
			TransformCbc(PendingBytes, 0, BlockSizeBytes, lastPlain, 0);
			// Restore.
			System.Array.Copy(savedFeedback, 0, FeedbackRegister, 0, BlockSizeBytes);
			byte[] rebuilt = new byte[BlockSizeBytes];
			System.Array.Copy(PendingBytes, BlockSizeBytes, rebuilt, 0, PendingCount - BlockSizeBytes);
			System.Array.Copy(lastPlain, PendingCount - BlockSizeBytes, rebuilt, PendingCount - BlockSizeBytes, 2 * BlockSizeBytes - PendingCount);
			byte[] previousPlain = new byte[BlockSizeBytes];
			TransformCbc(rebuilt, 0, BlockSizeBytes, previousPlain, 0);
			byte[] result = new byte[written + PendingCount];
			System.Array.Copy(leading, 0, result, 0, written);
			System.Array.Copy(previousPlain, 0, result, written, previousPlain.Length);
			System.Array.Copy(lastPlain, 0, result, written + previousPlain.Length, PendingCount - BlockSizeBytes);
			return result;
		}

		/// <summary>
		/// Decrypts counter mode data.
		/// </summary>
		/// <param name="input">Data to be transformed.</param>
		/// <param name="inputOffset">The starting point in input of requested data.</param>
		/// <param name="count">Length of data to be transformed.</param>
		/// <param name="output">Transformed data will be in this array</param>
		/// <param name="outputOffset">Data will be placed in output[outputOffset].</param>
		protected override void TransformCfbPartial(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
			while (count > 0) {
				System.Array.Copy(FeedbackRegister, 0, WorkBlock, 0, BlockSizeBytes);
				ProcessBlock();
				int length = BlockSizeBytes;
				// Partial block at the end.
				if (count < BlockSizeBytes) length = count;
				for (int i = 0; i < length; i++) {
					output[outputOffset++] = (byte)(WorkBlock[i] ^ input[inputOffset++]);
				}
				count -= length;
				IncrementCounter(FeedbackRegister);
			}
		}

		public virtual void FinishDecryption(byte[] input, byte[] output, byte[] feedback, int blockNumber) {
		}

		/// <summary>
		/// Processes the last block of data and removes the padding.
		/// </summary>
		/// <param name="inputBuffer">Data buffer.</param>
		/// <param name="inputOffset">Data offset.</param>
		/// <param name="inputCount">Length of the data.</param>
		/// <returns>The decrypted output without padding.</returns>
		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			if (inputOffset + inputCount > inputBuffer.Length) throw new System.Exception("Offset and length combination goes beyond bounds of array.");
			if (DirectMode) {
				byte[] direct = new byte[inputCount];
				TransformEcb(inputBuffer, inputOffset, inputCount, direct, 0);
				return direct;
			}
			if (ModeValue == System.Security.Cryptography.CipherMode.CTS) return TransformCts(inputBuffer, inputOffset, inputCount);
			bool streamMode = ModeValue == System.Security.Cryptography.CipherMode.OFB || ModeValue == System.Security.Cryptography.CipherMode.CFB && PaddingValue == System.Security.Cryptography.PaddingMode.None;
			if (!streamMode) {
				if (inputCount % BlockSizeBytes != 0) throw new System.Exception("Length must be a multiple of InputBlockSize.");
			}
			byte[] plain = new byte[inputCount];
			this.TransformData(inputBuffer, inputOffset, inputCount, plain, 0);
			if (ModeValue != System.Security.Cryptography.CipherMode.OFB) {
				int padLength = 0;
				switch (PaddingValue) {
				case System.Security.Cryptography.PaddingMode.PKCS7:
				case System.Security.Cryptography.PaddingMode.ANSIX923:
				case System.Security.Cryptography.PaddingMode.ISO10126:
					padLength = plain[plain.Length - 1];
					if (padLength == 0 || padLength > BlockSizeBytes) throw new System.Security.Cryptography.CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
					if (PaddingValue == System.Security.Cryptography.PaddingMode.PKCS7) {
						for (int i = plain.Length - padLength; i < plain.Length; i++) {
							if (plain[i] != padLength) throw new System.Security.Cryptography.CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
						}
					}
					break;
				case System.Security.Cryptography.PaddingMode.Zeros:
					while (plain.Length > padLength && plain[plain.Length - (1 + padLength)] == 0) {
						padLength++;
					}
					break;
				}
				if (padLength < 0 || padLength > plain.Length) throw new System.Security.Cryptography.CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
				if (padLength > 0) {
					byte[] trimmed = new byte[plain.Length - padLength];
					System.Array.Copy(plain, 0, trimmed, 0, trimmed.Length);
					plain = trimmed;
				}
			}
			return plain;
		}
	}

	/// <summary>
	/// AES implementation of the <see cref="DecryptModeBase" /> class.
	/// </summary>
	internal sealed class AesDecryptor : DecryptModeBase {
		/// <summary>
		/// Expanded key used by the block function.
		/// </summary>
		private uint[] roundKeys = new uint[64];

		/// <summary>
		/// How many times to run the cipher algorithm.
		/// </summary>
		private int rounds = 10;

		/// <summary>
		/// Initializes a new instance of the <see cref="AesDecryptor" /> class.
		/// </summary>
		/// <param name="key">Encryption key.</param>
		/// <param name="iv">Initialization vector.</param>
		/// <param name="mode">Cipher mode enum, see .NET docs.</param>
		/// <param name="padding">Padding mode enum, see .NET docs.</param>
		/// <param name="feedbackSize">Feedback size.</param>
		internal AesDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize)
			: base(iv, 16, 16, mode, padding, feedbackSize) {
			// Stream modes decrypt with the encryption direction of the block cipher.
			if (ModeValue == System.Security.Cryptography.CipherMode.CFB || ModeValue == System.Security.Cryptography.CipherMode.OFB || ModeValue == CipherModeBase.CounterMode) rounds = AesCore.ExpandKey(key, 0, key.Length, roundKeys, new uint[64]);
			else rounds = AesCore.ExpandKey(key, 0, key.Length, new uint[64], roundKeys);
			// Ordinarily this is what happens in the parent's constructor, but it cannot
			// be done before the key schedule is initialized.
			IsInitialized = true;
			IsKeySet = true;
		}

		protected override void ProcessBlock() {
			if (ModeValue == System.Security.Cryptography.CipherMode.CFB || ModeValue == System.Security.Cryptography.CipherMode.OFB || ModeValue == CipherModeBase.CounterMode) AesCore.EncryptBlock(WorkBlock, roundKeys, rounds);
			else AesCore.DecryptBlock(WorkBlock, roundKeys, rounds);
		}
	}

	/// <summary>
	/// Base class for authenticated ciphers that take associated data and produce a tag.
	/// </summary>
	internal abstract class AeadCipher : CipherBase {
		private int tagLength;
		protected byte[] TagValue = new byte[0];
		private byte[] associatedData = new byte[0];
		protected System.Security.Cryptography.KeySizes[] LegalTagSizes = null;

		public abstract IDigestTransform CreateEncryptorInternal(byte[] key, byte[] iv, byte[] associatedData);
		public abstract IDigestTransform CreateDecryptorInternal(byte[] key, byte[] iv, byte[] associatedData, byte[] tag);

		public virtual void SetAssociatedData(byte[] data) {
			associatedData = (byte[])data.Clone();
		}

		public virtual byte[] GetAssociatedData() {
			return associatedData;
		}

		public virtual void SetTag(byte[] tag) {
			TagValue = tag;
		}

		public virtual byte[] GetTag() {
			return TagValue;
		}

		public virtual int GetTagLength() {
			return tagLength;
		}

		public virtual void SetTagLength(int bits) {
			if (!(bits == 0 ? true : IsLegalTagSize(bits))) {
				throw new System.Security.Cryptography.CryptographicException("Tag length is not valid.");
			}
			tagLength = bits;
		}

		public override void SetIV(byte[] iv) {
			IVValue = (byte[])iv.Clone();
		}

		public virtual bool TrySetIV(byte[] iv) {
			if (this.IsValidNonceSize(iv.Length * 8)) {
				IVValue = (byte[])iv.Clone();
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Creates a symmetric encryptor object with the current key and initialization vector (IV).
		/// </summary>
		/// <returns>
		/// A symmetric encryptor object.
		/// </returns>
		public override System.Security.Cryptography.ICryptoTransform CreateEncryptor() {
			if (KeyValue == null) {
				GenerateKey();
			}
			return CreateEncryptorFor(KeyValue, IVValue, associatedData);
		}

		/// <summary>
		/// Creates a symmetric decryptor object with the current key and initialization vector (IV).
		/// </summary>
		/// <returns>
		/// A symmetric decryptor object.
		/// </returns>
		public override System.Security.Cryptography.ICryptoTransform CreateDecryptor() {
			return CreateDecryptorFor(KeyValue, IVValue, associatedData);
		}

		/// <summary>
		/// Creates a symmetric encryptor object with the specific key and initialization vector (IV).
		/// </summary>
		/// <param name="rgbKey">
		/// The secret key to be used for the symmetric algorithm.
		/// </param>
		/// <param name="rgbIV">
		/// The IV to be used for the symmetric algorithm.
		/// </param>
		/// <returns>
		/// A symmetric encryptor object.
		/// </returns>
		public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
			return this.CreateEncryptorInternal(rgbKey, rgbIV, associatedData);
		}

		/// <summary>
		/// Creates a symmetric decryptor object with the specific key and initialization vector (IV).
		/// </summary>
		/// <param name="rgbKey">
		/// The secret key to be used for the symmetric algorithm.
		/// </param>
		/// <param name="rgbIV">
		/// The IV to be used for the symmetric algorithm.
		/// </param>
		/// <returns>
		/// A symmetric decryptor object.
		/// </returns>
		public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
			return CreateDecryptorInternal(rgbKey, rgbIV, associatedData, TagValue);
		}

		/// <summary>
		/// Creates a transform that encrypts with the authenticated algorithm.
		/// </summary>
		/// <param name="key">
		/// The AES key to be used for the symmetric algorithm.
		/// </param>
		/// <param name="iv">
		/// The IV to be used for the symmetric algorithm.
		/// </param>
		/// <param name="data">
		/// The additional authenticated data to be used for the symmetric algorithm.
		/// </param>
		public IDigestTransform CreateEncryptorFor(byte[] key, byte[] iv, byte[] data) {
			return this.CreateEncryptorInternal(key, iv, data);
		}

		/// <summary>
		/// Creates a transform that decrypts with the authenticated algorithm.
		/// </summary>
		/// <param name="key">
		/// The AES key to be used for the symmetric algorithm.
		/// </param>
		/// <param name="iv">
		/// The IV to be used for the symmetric algorithm.
		/// </param>
		/// <param name="data">
		/// The additional authenticated data to be used for the symmetric algorithm.
		/// </param>
		public IDigestTransform CreateDecryptorFor(byte[] key, byte[] iv, byte[] data) {
			return CreateDecryptorInternal(key, iv, data, TagValue);
		}

		private bool IsLegalTagSize(int bits) {
			for (int i = 0; i < LegalTagSizes.Length; i++) {
				System.Security.Cryptography.KeySizes sizes = LegalTagSizes[i];
				for (int size = sizes.MinSize; size <= sizes.MaxSize; size += sizes.SkipSize) {
					if (size == bits) return true;
				}
			}
			return false;
		}

		protected virtual bool IsValidNonceSize(int bits) {
			return true;
		}

		protected AeadCipher() {
		}

		public static string AesGcmName = "AES-GCM";
		public static string ChaCha20Poly1305Name = "CHACHA20-POLY1305";
		public static string InvalidName = "Invalid";
	}

	/// <summary>
	/// AES authenticated cipher with its encrypting and decrypting transforms.
	/// </summary>
	internal class AesGcm : AeadCipher {
		public AesGcm() {
			LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(128, 128, 0) };
			LegalKeySizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(128, 256, 64) };
			LegalTagSizes = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(8, 128, 8) };
			KeySizeValue = 256;
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			SetTagLength(128);
		}

		public override IDigestTransform CreateEncryptorInternal(byte[] key, byte[] iv, byte[] associatedData) {
			return new AesGcm.CipherTransformBase(key, iv, associatedData, GetTagLength(), FeedbackSizeValue);
		}

		public override IDigestTransform CreateDecryptorInternal(byte[] key, byte[] iv, byte[] associatedData, byte[] tag) {
			return new AesGcm.GcmDecryptTransform(key, iv, associatedData, tag, GetTagLength(), FeedbackSizeValue);
		}

		/// <summary>
		/// Generates a key using the system random number generator. After
		/// generation, the key, IV and associated data can still be set.
		/// </summary>
		public override void GenerateKey() {
			SetKey(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
		}

		/// <summary>
		/// Generates a random nonce, see <see cref="GenerateKey" />.
		/// </summary>
		public override void GenerateIV() {
			SetIV(CryptoUtil.GenerateRandomBytes(11));
		}

		/// <summary>
		/// Parameters of one authenticated encryption or decryption.
		/// </summary>
		internal sealed class GcmParameters {
			public byte[] Key = null;
			public byte[] Nonce = null;
			public byte[] AssociatedData = null;
			public byte[] Tag = null;
			public int TagSize = 12;

			public GcmParameters() {
			}
		}

		/// <summary>
		/// Encrypting transform; the data is collected and processed as a whole when the final block is given.
		/// </summary>
		internal sealed class CipherTransformBase : CipherModeBase, IDigestTransform, System.Security.Cryptography.ICryptoTransform, System.IDisposable {
			private ByteBuffer buffer = new ByteBuffer();
			private AesGcm.GcmParameters parameters = new AesGcm.GcmParameters();

			internal CipherTransformBase(byte[] key, byte[] nonce, byte[] associatedData, int tagLength, int feedbackSize) : base(nonce, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize) {
				IsInitialized = true;
				IsKeySet = true;
				DirectMode = true;
				parameters.Nonce = nonce;
				parameters.Key = key;
				parameters.AssociatedData = associatedData;
				parameters.TagSize = tagLength / 8;
			}

			protected override void ProcessBlock() {
				// This is handled in TransformFinalBlock.
			}

			public byte[] GetDigest() {
				return parameters.Tag;
			}

			public void SetKey(byte[] tag) {
				parameters.Tag = tag;
			}

			protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
				this.buffer.Append(input, inputOffset, count);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
				this.buffer.Append(inputBuffer, inputOffset, inputCount);
				parameters.Tag = new byte[parameters.TagSize];
				GcmProcessor.ProcessGcm(parameters, this.buffer.GetBuffer(), 0, this.buffer.GetLength(), true);
				return this.buffer.ToArray();
			}
		}

		/// <summary>
		/// Decrypting transform; the data is collected and checked against the tag when the final block is given.
		/// </summary>
		internal sealed class GcmDecryptTransform : DecryptModeBase, IDigestTransform, System.Security.Cryptography.ICryptoTransform, System.IDisposable {
			private ByteBuffer buffer = new ByteBuffer();
			private AesGcm.GcmParameters parameters = new AesGcm.GcmParameters();

			internal GcmDecryptTransform(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagLength, int feedbackSize) : base(nonce, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize) {
				IsInitialized = true;
				IsKeySet = true;
				DirectMode = true;
				this.parameters.Nonce = nonce;
				this.parameters.Key = key;
				this.parameters.AssociatedData = associatedData;
				this.parameters.TagSize = tagLength / 8;
				this.parameters.Tag = tag;
			}

			protected override void ProcessBlock() {
				// This is handled in TransformFinalBlock.
			}

			public byte[] GetDigest() {
				return this.parameters.Tag;
			}

			public void SetKey(byte[] tag) {
				this.parameters.Tag = tag;
			}

			protected override void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
				this.buffer.Append(input, inputOffset, count);
			}

			public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
				this.buffer.Append(inputBuffer, inputOffset, inputCount);
				GcmProcessor.ProcessGcm(this.parameters, this.buffer.GetBuffer(), 0, this.buffer.GetLength(), false);
				return this.buffer.ToArray();
			}
		}
	}

	internal sealed class GcmProcessor : AesGcm {
		public GcmProcessor() {
		}

		/// <summary>
		/// Encrypts or decrypts the data in place with counter mode and a CBC-MAC tag.
		/// </summary>
		internal static void ProcessGcm(AesGcm.GcmParameters parameters, byte[] data, int offset, int length, bool encrypt) {
			// Validate parameters.
			if (!(parameters.Nonce != null && parameters.Nonce.Length >= 7 && parameters.Nonce.Length <= 13)) throw new System.Security.Cryptography.CryptographicException("Invalid nonce.");
			if (!(parameters.Tag != null && parameters.Tag.Length == parameters.TagSize)) throw new System.Security.Cryptography.CryptographicException("Invalid parameter: tag.");
			int lengthSize = 15 - parameters.Nonce.Length;
			if (!(lengthSize >= 4 || length < (1 << 8 * lengthSize))) throw new System.Security.Cryptography.CryptographicException("The data is too large.");
			byte[] counter = new byte[16];
			counter[0] = (byte)((lengthSize - 1) & 7);
			System.Array.Copy(parameters.Nonce, 0, counter, 1, parameters.Nonce.Length);
			AesCore cipher = new AesCore();
			cipher.SetKey(parameters.Key);
			cipher.SetIV(counter);
			cipher.Mode = CipherModeBase.CounterMode;
			cipher.Padding = System.Security.Cryptography.PaddingMode.None;
			CbcMac mac = new CbcMac(new AesCore(), parameters.Key);
			mac.Initialize();
			int position = offset;
			int blockSize = cipher.GetBlockSize() / 8;
			if (encrypt) {
				System.Security.Cryptography.ICryptoTransform encryptor = cipher.CreateEncryptor();
				byte[] tag = GcmProcessor.BuildAuthenticationBlocks(parameters, mac, data, offset, length);
				try {
					encryptor.TransformBlock(tag, 0, tag.Length, tag, 0);
				} catch (System.Exception ex) {
					throw new System.Security.Cryptography.CryptographicException(ex.ToString());
				}
				System.Array.Copy(tag, 0, parameters.Tag, 0, parameters.TagSize);
				while (position < offset + length - blockSize) {
					try {
						encryptor.TransformBlock(data, position, tag.Length, data, position);
					} catch (System.Exception ex) {
						throw new System.Security.Cryptography.CryptographicException(ex.ToString());
					}
					position += blockSize;
				}
				int remaining = length + offset - position;
				byte[] last;
				if (remaining > 0) {
					last = new byte[blockSize];
					System.Array.Copy(data, position, last, 0, length + offset - position);
				} else {
					last = new byte[0];
				}
				try {
					last = encryptor.TransformFinalBlock(last, 0, last.Length);
				} catch (System.Exception ex) {
					throw new System.Security.Cryptography.CryptographicException(ex.ToString());
				}
				System.Array.Copy(last, 0, data, position, length + offset - position);
			} else {
				System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor();
				byte[] receivedTag = new byte[blockSize];
				try {
					System.Array.Copy(parameters.Tag, 0, receivedTag, 0, parameters.TagSize);
					decryptor.TransformBlock(receivedTag, 0, receivedTag.Length, receivedTag, 0);
					position += decryptor.TransformBlock(data, offset, length, data, offset);
					int remaining = length - position + offset;
					byte[] lastBlock = new byte[blockSize];
					System.Array.Copy(data, position, lastBlock, 0, remaining);
					byte[] plain = decryptor.TransformFinalBlock(lastBlock, 0, blockSize);
					System.Array.Copy(plain, 0, data, position, remaining);
				} catch (System.Exception ex) {
					throw new System.Security.Cryptography.CryptographicException(ex.ToString());
				}
				byte[] expectedTag = GcmProcessor.BuildAuthenticationBlocks(parameters, mac, data, offset, length);
				bool valid = true;
				for (int i = 0; i < parameters.TagSize; i++) {
					if (expectedTag[i] != receivedTag[i]) {
						valid = false;
					}
				}
				if (!valid) throw new System.Security.Cryptography.CryptographicException("Failed to decrypt. Invalid Mac.");
			}
		}

		/// <summary>
		/// Feeds the header, the additional authenticated data and the message into the MAC and returns it.
		/// </summary>
		internal static byte[] BuildAuthenticationBlocks(AesGcm.GcmParameters parameters, CbcMac mac, byte[] data, int offset, int length) {
			byte[] header = new byte[16];
			bool hasAssociatedData = parameters.AssociatedData != null && parameters.AssociatedData.Length > 0;
			if (hasAssociatedData) {
				header[0] |= (byte)64;
			}
			header[0] |= (byte)((((parameters.TagSize - 2) / 2) & 7) << 3);
			header[0] |= (byte)((15 - parameters.Nonce.Length - 1) & 7);
			System.Array.Copy(parameters.Nonce, 0, header, 1, parameters.Nonce.Length);
			int remaining = length;
			int index = 1;
			while (remaining > 0) {
				header[header.Length - index] = (byte)(remaining & 255);
				remaining >>= 8;
				index++;
			}
			mac.TransformBlock(header, 0, header.Length, null, 0);
			if (hasAssociatedData) {
				int prefixLength;
				if (parameters.AssociatedData.Length < 65280) {
					prefixLength = 2;
					mac.AppendByte((byte)(parameters.AssociatedData.Length >> 8));
					mac.AppendByte((byte)parameters.AssociatedData.Length);
				} else {
					prefixLength = 6;
					mac.AppendByte(255);
					mac.AppendByte(254);
					mac.AppendByte((byte)(parameters.AssociatedData.Length >> 24));
					mac.AppendByte((byte)(parameters.AssociatedData.Length >> 16));
					mac.AppendByte((byte)(parameters.AssociatedData.Length >> 8));
					mac.AppendByte((byte)parameters.AssociatedData.Length);
				}
				mac.TransformBlock(parameters.AssociatedData, 0, parameters.AssociatedData.Length, null, 0);
				int used = (prefixLength + parameters.AssociatedData.Length) % 16;
				if (used != 0) {
					for (int i = used; i != 16; i++) {
						mac.AppendByte(0);
					}
				}
			}
			mac.TransformFinalBlock(data, offset, length);
			return mac.Hash;
		}
	}
}
