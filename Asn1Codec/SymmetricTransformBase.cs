using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Common state and plumbing of the managed block cipher transforms: the work block, the feedback register
	/// (the IV), the cipher and padding mode, the bytes held back for cipher text stealing, and the
	/// <see cref="ICryptoTransform" /> members. <see cref="CipherModeBase" /> (encryption) and
	/// <see cref="DecryptModeBase" /> (decryption) implement the modes; the cipher classes implement the block
	/// function on <see cref="WorkBlock" />.
	/// Several transforms were written against other names for the same members; those names are kept as
	/// properties that read and write the same state.
	/// </summary>
	internal abstract class SymmetricTransformBase : ICryptoTransform, IDisposable
	{
		/// <summary>Block size in bytes.</summary>
		protected int BlockSizeBytes;

		/// <summary>The block the block function encrypts or decrypts in place.</summary>
		protected byte[] WorkBlock;

		/// <summary>The chaining value: the IV at first, then the last cipher block (or the counter in counter mode).</summary>
		protected byte[] FeedbackRegister;

		/// <summary>The cipher mode (ECB, CBC, OFB, CFB, CTS, or <see cref="CipherModeBase.CounterMode" />).</summary>
		protected CipherMode ModeValue;

		/// <summary>The padding mode applied by the final block.</summary>
		protected PaddingMode PaddingValue;

		/// <summary>
		/// Stream ciphers and authenticated ciphers set this: every call hands the whole input to
		/// <see cref="TransformEcb" />, whatever its length, and no padding is applied.
		/// </summary>
		protected bool DirectMode;

		/// <summary>Reported as <see cref="ICryptoTransform.CanReuseTransform" />; set once the key schedule is ready.</summary>
		protected bool canReuseTransform;

		/// <summary>Reported as <see cref="ICryptoTransform.CanTransformMultipleBlocks" />; set once the key schedule is ready.</summary>
		protected bool canTransformMultipleBlocks;

		/// <summary>Bytes held back for cipher text stealing: the last full block and the partial block after it.</summary>
		protected byte[] PendingBytes;

		/// <summary>How many bytes of <see cref="PendingBytes" /> are held.</summary>
		protected int PendingCount;

		/// <summary>How much of the current key stream block counter mode has used.</summary>
		protected int KeystreamOffset;

		private readonly int outputBlockSize;
		private readonly int feedbackSize;

		/// <summary>
		/// Sets up the transform state.
		/// </summary>
		/// <param name="iv">Initialization vector; may be null for ECB. Copied into the feedback register, as much as fits.</param>
		/// <param name="inputBlockSize">Block size in bytes.</param>
		/// <param name="outputBlockSize">Output block size in bytes.</param>
		/// <param name="mode">Cipher mode.</param>
		/// <param name="padding">Padding mode.</param>
		/// <param name="feedbackSize">Feedback size in bits; 8 selects the 8-bit CFB and OFB variants.</param>
		protected SymmetricTransformBase(byte[] iv, int inputBlockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
			BlockSizeBytes = inputBlockSize;
			this.outputBlockSize = outputBlockSize;
			this.feedbackSize = feedbackSize;
			ModeValue = mode;
			PaddingValue = padding;
			WorkBlock = new byte[inputBlockSize];
			FeedbackRegister = new byte[inputBlockSize];
			if (iv != null)
			{
				Array.Copy(iv, 0, FeedbackRegister, 0, Math.Min(iv.Length, inputBlockSize));
			}
			PendingBytes = new byte[2 * inputBlockSize];
			PendingCount = 0;
			KeystreamOffset = 0;
		}

		/// <summary>ECB over whole blocks.</summary>
		protected abstract void ProcessBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>CBC over whole blocks.</summary>
		protected abstract void TransformCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>OFB with a full-block feedback.</summary>
		protected abstract void TransformOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>OFB with an 8-bit feedback.</summary>
		protected abstract void TransformOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>CFB with an 8-bit feedback.</summary>
		protected abstract void TransformCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>CFB with a full-block feedback.</summary>
		protected abstract void TransformCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>Runs the block function once over <paramref name="count" /> bytes (the direct, unchained path).</summary>
		protected abstract void TransformEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>Finishes a CBC message with cipher text stealing.</summary>
		protected abstract byte[] TransformCts(byte[] input, int inputOffset, int count);

		/// <summary>Counter mode.</summary>
		protected abstract void TransformCfbPartial(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		/// <summary>Transforms the last data, adding or removing padding.</summary>
		public abstract byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount);

		/// <summary>
		/// Transforms <paramref name="count" /> bytes in the current mode. For the block modes the count is a whole
		/// number of blocks; the stream modes take any count.
		/// </summary>
		protected void TransformData(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (count <= 0)
			{
				return;
			}
			switch (ModeValue)
			{
				case CipherMode.ECB:
					ProcessBlocks(input, inputOffset, count, output, outputOffset);
					break;
				case CipherMode.CBC:
				case CipherMode.CTS:
					TransformCbc(input, inputOffset, count, output, outputOffset);
					break;
				case CipherMode.OFB:
					if (feedbackSize == 8)
					{
						TransformOfb8(input, inputOffset, count, output, outputOffset);
					}
					else
					{
						TransformOfb(input, inputOffset, count, output, outputOffset);
					}
					break;
				case CipherMode.CFB:
					if (feedbackSize == 8)
					{
						TransformCfb8(input, inputOffset, count, output, outputOffset);
					}
					else
					{
						TransformCfb(input, inputOffset, count, output, outputOffset);
					}
					break;
				case CipherModeBase.CounterMode:
					TransformCfbPartial(input, inputOffset, count, output, outputOffset);
					break;
				default:
					throw new CryptographicException("Unsupported cipher mode.");
			}
		}

		/// <summary>
		/// Cipher text stealing: transforms (in CBC) the held bytes and the input except the last full block and
		/// the partial block after it, which are kept in <see cref="PendingBytes" /> for the final block.
		/// </summary>
		/// <returns>The number of bytes written to <paramref name="output" />.</returns>
		protected int TransformHoldingLast(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			int total = PendingCount + count;
			int keep = total <= 2 * BlockSizeBytes ? total : ((total - 1) % BlockSizeBytes) + 1 + BlockSizeBytes;
			int process = total - keep;
			byte[] combined = new byte[total];
			Array.Copy(PendingBytes, 0, combined, 0, PendingCount);
			Array.Copy(input, inputOffset, combined, PendingCount, count);
			if (process > 0)
			{
				TransformCbc(combined, 0, process, output, outputOffset);
			}
			PendingBytes = new byte[2 * BlockSizeBytes];
			Array.Copy(combined, process, PendingBytes, 0, keep);
			PendingCount = keep;
			return process;
		}

		/// <summary>
		/// Adds one to a big-endian counter block.
		/// </summary>
		protected static void IncrementCounter(byte[] counter)
		{
			for (int i = counter.Length - 1; i >= 0; i--)
			{
				if (++counter[i] != 0)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Transforms the whole blocks of the input (any length in the direct and 8-bit feedback modes); in CTS
		/// mode the last two blocks are held back for the final block.
		/// </summary>
		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			if (inputOffset + inputCount > inputBuffer.Length)
			{
				throw new CryptographicException("Offset and length combination goes beyond bounds of array.");
			}
			if (DirectMode)
			{
				TransformEcb(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				return inputCount;
			}
			if (ModeValue == CipherMode.CTS)
			{
				return TransformHoldingLast(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			}
			int length = inputCount;
			bool byteFeedback = feedbackSize == 8 && (ModeValue == CipherMode.CFB || ModeValue == CipherMode.OFB);
			if (!byteFeedback)
			{
				length -= inputCount % BlockSizeBytes;
			}
			TransformData(inputBuffer, inputOffset, length, outputBuffer, outputOffset);
			return length;
		}

		public int InputBlockSize
		{
			get
			{
				return BlockSizeBytes;
			}
		}

		public int OutputBlockSize
		{
			get
			{
				return outputBlockSize;
			}
		}

		public bool CanTransformMultipleBlocks
		{
			get
			{
				return canTransformMultipleBlocks;
			}
		}

		public bool CanReuseTransform
		{
			get
			{
				return canReuseTransform;
			}
		}

		/// <summary>
		/// Clears the work block, the feedback register and the held bytes.
		/// </summary>
		public void Dispose()
		{
			if (WorkBlock != null)
			{
				Array.Clear(WorkBlock, 0, WorkBlock.Length);
			}
			if (FeedbackRegister != null)
			{
				Array.Clear(FeedbackRegister, 0, FeedbackRegister.Length);
			}
			if (PendingBytes != null)
			{
				Array.Clear(PendingBytes, 0, PendingBytes.Length);
			}
			PendingCount = 0;
			GC.SuppressFinalize(this);
		}

		/// <summary>Same as <see cref="ModeValue" />.</summary>
		protected CipherMode Mode
		{
			get
			{
				return ModeValue;
			}
		}

		/// <summary>Same as <see cref="ModeValue" />.</summary>
		protected CipherMode dh
		{
			get
			{
				return ModeValue;
			}
		}

		/// <summary>Same as <see cref="ModeValue" />.</summary>
		protected CipherMode cipherMode
		{
			get
			{
				return ModeValue;
			}
		}

		/// <summary>Same as <see cref="ModeValue" />.</summary>
		protected CipherMode BlockMode
		{
			get
			{
				return ModeValue;
			}
		}

		/// <summary>Same as <see cref="WorkBlock" />.</summary>
		protected byte[] df
		{
			get
			{
				return WorkBlock;
			}
			set
			{
				WorkBlock = value;
			}
		}

		/// <summary>Same as <see cref="WorkBlock" />.</summary>
		protected byte[] block
		{
			get
			{
				return WorkBlock;
			}
			set
			{
				WorkBlock = value;
			}
		}

		/// <summary>Same as <see cref="WorkBlock" />.</summary>
		protected byte[] CurrentBlock
		{
			get
			{
				return WorkBlock;
			}
			set
			{
				WorkBlock = value;
			}
		}

		/// <summary>Same as <see cref="WorkBlock" />.</summary>
		protected byte[] encryptInBlock
		{
			get
			{
				return WorkBlock;
			}
			set
			{
				WorkBlock = value;
			}
		}

		/// <summary>Same as <see cref="WorkBlock" />.</summary>
		protected byte[] decryptInBlock
		{
			get
			{
				return WorkBlock;
			}
			set
			{
				WorkBlock = value;
			}
		}

		/// <summary>Same as <see cref="DirectMode" />.</summary>
		protected bool dj
		{
			get
			{
				return DirectMode;
			}
			set
			{
				DirectMode = value;
			}
		}

		/// <summary>Same as <see cref="canReuseTransform" />.</summary>
		protected bool IsInitialized
		{
			get
			{
				return canReuseTransform;
			}
			set
			{
				canReuseTransform = value;
			}
		}

		/// <summary>Same as <see cref="canTransformMultipleBlocks" />.</summary>
		protected bool IsKeySet
		{
			get
			{
				return canTransformMultipleBlocks;
			}
			set
			{
				canTransformMultipleBlocks = value;
			}
		}

		/// <summary>Same as <see cref="canReuseTransform" />.</summary>
		protected bool da
		{
			get
			{
				return canReuseTransform;
			}
			set
			{
				canReuseTransform = value;
			}
		}

		/// <summary>Same as <see cref="canTransformMultipleBlocks" />.</summary>
		protected bool db
		{
			get
			{
				return canTransformMultipleBlocks;
			}
			set
			{
				canTransformMultipleBlocks = value;
			}
		}

		/// <summary>Same as <see cref="canReuseTransform" />.</summary>
		protected bool AllowOfb
		{
			get
			{
				return canReuseTransform;
			}
			set
			{
				canReuseTransform = value;
			}
		}

		/// <summary>Same as <see cref="canTransformMultipleBlocks" />.</summary>
		protected bool AllowCfb
		{
			get
			{
				return canTransformMultipleBlocks;
			}
			set
			{
				canTransformMultipleBlocks = value;
			}
		}

		/// <summary>Same as <see cref="canReuseTransform" />.</summary>
		protected bool output_OTF
		{
			get
			{
				return canReuseTransform;
			}
			set
			{
				canReuseTransform = value;
			}
		}

		/// <summary>Same as <see cref="canTransformMultipleBlocks" />.</summary>
		protected bool input_OTF
		{
			get
			{
				return canTransformMultipleBlocks;
			}
			set
			{
				canTransformMultipleBlocks = value;
			}
		}
	}
}
