/*
 * Implements RC4 as a stream cipher behind the symmetric-algorithm interface, plus a 128-bit-block
 * cipher that defaults to CBC. Rc4Algorithm hands out transforms only while weak algorithms are
 * allowed. Each RC4 transform keys its own Rc4KeyStream and XORs every 8-byte block with fresh
 * keystream bytes, so encryption and decryption are the same operation. CbcBlockCipher passes its
 * block size in bytes and its feedback size to BlockEncryptor or BlockDecryptor, which expand the
 * key into round keys through BlockCipherCore.
 */
using System.Text;
using System.Security.Cryptography;

namespace Asn1Codec {
	internal class Rc4Algorithm: CipherBase {
		public Rc4Algorithm() {
			LegalKeySizesValue = new KeySizes[1];
			// The minimum key size depends on AllowWeakMacs: 8 bits when it is set, otherwise 112.
			// With a 2048-bit maximum, the default 128-bit key fits either range.
			LegalKeySizesValue[0] = new KeySizes(SecurityProviderBase.AllowWeakMacs?8:112, 2048, 8);
			LegalBlockSizesValue = new KeySizes[1];
			LegalBlockSizesValue[0] = new KeySizes(8, 2048, 8);
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey() {
			// Key size in bits becomes bytes: the default 128 yields 16 random bytes.
			T(CryptoUtil.GenerateRandomBytes(KeySizeValue/8));
		}

		public override void GenerateIV() {
			// The 64-bit block gives an 8-byte IV.
			r(CryptoUtil.GenerateRandomBytes(BlockSizeValue/8));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
			// deprecated algorithm: throw cryptographic exception to fail
			if (!SecurityProviderBase.AllowWeakAlgorithms)
				throw new CryptographicException("RC4 is deprecated.");

			// The flag is checked on every call, so changing it affects only transforms created
			// afterwards.
			return new Rc4Decryptor(rgbKey, rgbIV, ModeValue, PaddingValue);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
			// deprecated algorithm: throw cryptographic exception to fail
			if (!SecurityProviderBase.AllowWeakAlgorithms)
				throw new CryptographicException("RC4 is deprecated.");

			return new Rc4Encryptor(rgbKey, rgbIV, ModeValue, PaddingValue);
		}
	}

	internal sealed class Rc4Encryptor : CipherModeBase {
		/// <summary>
		/// The keystream state advances with each block, so output depends on the order in which
		/// blocks pass through this instance.
		/// </summary>
		private Rc4KeyStream keyStream = new Rc4KeyStream();

		internal Rc4Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding): base(iv, 8, 8, mode, padding, 8) {
			keyStream.KeySchedule(key);
			dj = true;
			da = true;
			db = true;
		}

		protected override void ProcessBlock() {
			Rc4XorHelper.XorWithKeyStream(df, keyStream);
		}
	}

	internal sealed class Rc4Decryptor : DecryptModeBase {
		private Rc4KeyStream keyStream = new Rc4KeyStream();

		internal Rc4Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding): base(iv, 8, 8, mode, padding, 8) {
			keyStream.KeySchedule(key);
			dj = true;
			da = true;
			db = true;
		}

		protected override void ProcessBlock() {
			// Decryption needs a stream keyed with the same key and consumed from the same
			// position as the encryptor's.
			Rc4XorHelper.XorDecrypt(df, keyStream);
		}
	}

	internal sealed class Rc4XorHelper : Rc4Algorithm {
		internal static void XorWithKeyStream(byte[] data, Rc4KeyStream stream) {
			// A block of n bytes consumes exactly n keystream bytes.
			byte[] bs = new byte[data.Length];
			stream.GetBytes(bs);
			for (int i=0; i<data.Length; i++)
				data[i]^=bs[i];
		}

		internal static void XorDecrypt(byte[] data, Rc4KeyStream stream) {
			// XORing twice with the same keystream bytes restores the input, so decryption reuses
			// the encrypt routine.
			XorWithKeyStream(data, stream);
		}
	}

	internal sealed class Rc4KeyStream: RandomNumberGenerator {
		/// <summary>
		/// state holds a permutation of 0 to 255, and indices keeps the two stream positions
		/// between calls.
		/// </summary>
		private int[] state = new int[256];
		private int[] indices = new int[2];

		public Rc4KeyStream() { indices[0]=indices[1]=0; }

		public void KeySchedule(byte[] key) {
			// Resetting the positions makes rescheduling restart the stream from its beginning.
			indices[0]=indices[1]=0;
			if (key!=null && key.Length!=0) {
				for (int z=0; z<256; z++) 
					state[z]=z;
				int index1=0;
				int tmp=0;
				for (int z=0; z<256; z++) {
					// Key bytes repeat cyclically: with a 5-byte key, z=7 uses key[2]. The mask
					// keeps index1 in 0 to 255.
					index1=(key[z%key.Length] + state[z] + index1) & 0xFF;
					tmp=state[z];
					state[z] = state[index1];
					state[index1] = tmp;
				}
			}
		}

		public override void GetBytes(byte[] data) {
			GetNonZeroBytes(data);
		}

		public override void GetNonZeroBytes(byte[] data) {
			if (data == null || data.Length <= 0)
				return;
			// Resuming from the saved positions lets consecutive calls continue one unbroken
			// stream.
			int i=indices[0];
			int index1=indices[1];
			int index2=0;
			int pos = 0;

			for (int z=0; z<data.Length; z++) {
				i=(i+1) & 0xFF;
				index1=(index1 + state[i]) & 0xFF;
				index2=state[i];
				state[i] = state[index1];
				state[index1] = index2;
				// Each output byte is state[(state[i]+state[index1]) mod 256], taken after the
				// swap.
				data[pos++]=(byte)(state[(state[i] + state[index1]) & 0xFF] & 0xFF);
			}
			indices[0]=i;
			indices[1]=index1;
		}
	}

	internal class CbcBlockCipher: CipherBase {
		public CbcBlockCipher() {
			LegalKeySizesValue = new KeySizes[1];
			// Key and block sizes can each be 128, 192 or 256 bits.
			LegalKeySizesValue[0] = new KeySizes(128, 256, 64);
			LegalBlockSizesValue = new KeySizes[1];
			LegalBlockSizesValue[0] = new KeySizes(128, 256, 64);
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey() {
			T(CryptoUtil.GenerateRandomBytes(KeySizeValue/8));
		}

		public override void GenerateIV() {
			r(CryptoUtil.GenerateRandomBytes(BlockSizeValue/8));
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
			// The block size goes to the transform in bytes: 128 bits becomes 16.
			return new BlockDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, BlockSizeValue/8, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
			return new BlockEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, BlockSizeValue/8, FeedbackSizeValue);
		}
	}

	internal sealed class BlockEncryptor: CipherModeBase {
		private uint[] roundKeys = new uint[120]; 
		private int blockSize = 16;
		private int rounds = 10;

		internal BlockEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize): base(iv, blockSize, blockSize, mode, padding, feedbackSize) {
			this.blockSize = blockSize;
			// The returned round count is stored, and only the array passed third is kept; the
			// fourth array is discarded.
			rounds = BlockCipherCore.p(key, blockSize, roundKeys, new uint[120]);
			da = true;
			db = true;
		}

		protected override void ProcessBlock() {
			BlockCipherCore.R(df, roundKeys, rounds, blockSize);
		}
	}

	internal sealed class BlockDecryptor: DecryptModeBase {
		private uint[] roundKeys = new uint[120]; 
		private int blockSize = 16;
		private int rounds = 10;

		internal BlockDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize): base(iv, blockSize, blockSize, mode, padding, feedbackSize) {
			this.blockSize = blockSize;
			// In CFB and OFB the decryptor keeps the same schedule slot as the encryptor, because
			// those modes run the cipher only in its forward direction.
			if (dh == CipherMode.CFB || dh == CipherMode.OFB)
				rounds = BlockCipherCore.p(key, blockSize, roundKeys, new uint[120]);
			else
				rounds = BlockCipherCore.p(key, blockSize, new uint[120], roundKeys);
			da = true;
			db = true;
		}

		protected override void ProcessBlock() {
			// The routine chosen here must match the schedule slot picked in the constructor for
			// the same mode.
			if (dh == CipherMode.CFB || dh == CipherMode.OFB)
				BlockCipherCore.R(df, roundKeys, rounds, blockSize);
			else
				BlockCipherCore.V(df, roundKeys, rounds, blockSize);
		}
	}
}
