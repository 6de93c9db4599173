/*
 * Provides a 512-bit-block symmetric cipher front end and SHA-family hashers. WideBlockCipher
 * holds key, IV, mode and padding settings and hands them, with a starting counter, round count
 * and counter step, to the encryptor or decryptor it creates, and each of those passes every
 * 64-byte block to its own CipherCore. Each hasher fills a fixed-size buffer through HashCore,
 * compresses it in ProcessBlock whenever it fills, and in HashFinal pads once, writes the bit
 * length, and reads the state words out big-endian. The SHA-224 and SHA-384 classes reuse the 256-
 * and 512-bit engines with different starting words and shorter output.
 */
using System;
using System.Security.Cryptography;
namespace Asn1Codec {
	/// <summary>
	/// Cipher settings object; it performs no transform itself and only passes its current fields
	/// to each transform it creates.
	/// </summary>
	internal sealed class WideBlockCipher : CipherBase {
		/// <summary>
		/// Starting counter given to every transform; nothing here changes it from 0.
		/// </summary>
		protected UInt64 initialCounter = 0;
		private int rounds = 0;
		/// <summary>
		/// Step given to every transform along with the counter; fixed at 1 here.
		/// </summary>
		private int counterIncrement = 1;
		public WideBlockCipher() {
			// One range from 128 to 256 in steps of 128, so only 128-bit and 256-bit keys are
			// legal.
			this.LegalKeySizesValue = new KeySizes[]{new KeySizes(128, 256, 128)};
			// Block size is fixed at 512 bits (64 bytes), the same 64 passed as block and IV sizes
			// to the transform base constructors.
			this.LegalBlockSizesValue = new KeySizes[]{new KeySizes(512, 512, 0)};
			this.BlockSizeValue = 512;
			this.FeedbackSizeValue = 512;
			this.KeySizeValue = 256;
			// Round count handed to every transform through CreateEncryptor and CreateDecryptor.
			this.rounds = 20;
			// With no padding, input to a transform is not extended to a block boundary.
			this.PaddingValue = PaddingMode.None;
		}
		/// <summary>
		/// Both accessors go through SetIV and GetIV, so the cloning rule in SetIV also holds for
		/// assignments to IV.
		/// </summary>
		public override byte[] IV {
			set {
				SetIV(value);
			}
			get {
				return GetIV();
			}
		}
		/// <summary>
		/// Stores a copy, so later changes to the caller's array do not alter the IV; a null
		/// argument throws NullReferenceException from Clone.
		/// </summary>
		public override void SetIV(Byte[] rgbIV) {
			this.IVValue = (Byte[])rgbIV.Clone();
		}
		/// <summary>
		/// Returns the stored array itself rather than a copy.
		/// </summary>
		public override Byte[] GetIV() {
			return IVValue;
		}
		/// <summary>
		/// Random key length follows KeySizeValue: 256 bits gives 32 bytes.
		/// </summary>
		public override void GenerateKey() {
			T(CryptoUtil.GenerateRandomBytes(this.KeySizeValue / 8));
		}
		/// <summary>
		/// IV length is taken from FeedbackSizeValue, so the 512-bit default gives a 64-byte IV.
		/// </summary>
		public override void GenerateIV() {
			SetIV(CryptoUtil.GenerateRandomBytes(this.FeedbackSizeValue / 8));
		}
		/// <summary>
		/// Each call builds a new decryptor from the current mode, padding, counter, rounds and
		/// step; later changes to this object do not reach transforms already created.
		/// </summary>
		public override ICryptoTransform CreateDecryptor(Byte[] rgbKey, Byte[] rgbIV) {
			return new WideBlockDecryptor(rgbKey, rgbIV, this.ModeValue, this.PaddingValue, this.initialCounter, this.rounds, this.counterIncrement);
		}
		public override ICryptoTransform CreateEncryptor(Byte[] rgbKey, Byte[] rgbIV) {
			return new WideBlockEncryptor(rgbKey, rgbIV, this.ModeValue, this.PaddingValue, this.initialCounter, this.rounds, this.counterIncrement);
		}
	}
	/// <summary>
	/// Encrypting transform: the base class supplies the block buffering and ProcessBlock hands
	/// each block to the core's J method.
	/// </summary>
	internal sealed class WideBlockEncryptor : CipherModeBase {
		private CipherCore core = new CipherCore();
		/// <summary>
		/// Key, IV, counter, rounds and step go to core.m once, before any block is processed.
		/// </summary>
		internal WideBlockEncryptor(Byte[] rgbKey, Byte[] rgbIV, CipherMode mode, PaddingMode padding, UInt64 counter, Int32 rounds, Int32 counterIncrement) : base(rgbIV, 64, 64, mode, padding, 64) {
			this.core.m(rgbKey, rgbIV, counter, rounds, counterIncrement);
			this.dj = true;
			this.da = true;
			this.db = true;
		}
		protected override void ProcessBlock() {
			this.core.J(this.df);
		}
	}
	/// <summary>
	/// Decrypting counterpart of WideBlockEncryptor; it sets up the core with the same call and
	/// differs only in calling H per block.
	/// </summary>
	internal sealed class WideBlockDecryptor : DecryptModeBase {
		private CipherCore core = new CipherCore();
		internal WideBlockDecryptor(Byte[] rgbKey, Byte[] rgbIV, CipherMode mode, PaddingMode padding, UInt64 counter, Int32 rounds, Int32 counterIncrement) : base(rgbIV, 64, 64, mode, padding, 64) {
			this.core.m(rgbKey, rgbIV, counter, rounds, counterIncrement);
			this.dj = true;
			this.da = true;
			this.db = true;
		}
		protected override void ProcessBlock() {
			this.core.H(this.df);
		}
	}
	/// <summary>
	/// Streaming hasher with 64-byte blocks and 80 rounds, refused outright unless
	/// SecurityProviderBase.AllowWeakAlgorithms is set.
	/// </summary>
	internal sealed class Sha1Hasher : HashAlgorithm {
		private UInt32[] state = new UInt32[20];
		private Int32 bufferLength = 0;
		private Byte[] buffer = new Byte[64];
		/// <summary>
		/// High and low halves together form a 64-bit count of input bits, which Pad writes into
		/// the last block.
		/// </summary>
		private UInt32 highBitCount = 0;
		private UInt32 lowBitCount = 0;
		/// <summary>
		/// Set by HashFinal after padding, so later HashFinal calls reuse the state without padding
		/// again.
		/// </summary>
		private Boolean finalized = false;
		/// <summary>
		/// Per-block message schedule, kept as a field and rewritten in full by each ProcessBlock.
		/// </summary>
		private UInt32[] schedule = new UInt32[80];
		public Sha1Hasher() {
			this.HashSizeValue = 160;
			this.Initialize();
		}
		/// <summary>
		/// Makes an independent hasher carrying the same partial state, so one prefix can be hashed
		/// onward in two directions.
		/// </summary>
		public Object CloneState() {
			Sha1Hasher obj = new Sha1Hasher();
			for (Int32 i = 0; i < 20; i++) obj.state[i] = this.state[i];
			obj.bufferLength = this.bufferLength;
			for (Int32 i = 0; i < this.buffer.Length; i++) obj.buffer[i] = this.buffer[i];
			obj.highBitCount = this.highBitCount;
			obj.lowBitCount = this.lowBitCount;
			obj.finalized = this.finalized;
			for (Int32 i = 0; i < this.schedule.Length; i++) obj.schedule[i] = this.schedule[i];
			return obj;
		}
		/// <summary>
		/// Resets counts and buffer length and loads the five starting words; old buffer bytes stay
		/// but are overwritten before use because bufferLength is 0.
		/// </summary>
		public override void Initialize() {
			this.lowBitCount = 0;
			this.highBitCount = 0;
			this.bufferLength = 0;
			this.state[0] = 0x67452301;
			this.state[1] = 0xEFCDAB89;
			this.state[2] = 0x98BADCFE;
			this.state[3] = 0x10325476;
			this.state[4] = 0xC3D2E1F0;
			this.finalized = false;
		}
		protected override Byte[] HashFinal() {
			// Checked before any work, so with weak algorithms disabled no digest is produced even
			// for already absorbed data.
			Boolean A = SecurityProviderBase.AllowWeakAlgorithms;
			if (!A) {
				throw new ErrorCodeException(0x2BE, "SHA1 is deprecated.");
			}
			A = (this.finalized != true);
			if (A) {
				this.Pad();
				// Buffer and counts are cleared after padding; only the five state words remain
				// for the digest.
				for (Int32 i = 0; i < 64; i++) this.buffer[i] = (Byte)0;
				this.lowBitCount = 0;
				this.highBitCount = 0;
				this.finalized = true;
			}
			this.HashValue = new Byte[20];
			for (Int32 i = 0; i < 20; i++) {
				// Big-endian read-out: for i = 5, state[1] is shifted right by 8 * (3 - 1) = 16,
				// giving its second-highest byte.
				this.HashValue[i] = (Byte)(this.state[i >> 2] >> 8 * (3 - (i & 3)));
			}
			return this.HashValue;
		}
		/// <summary>
		/// Absorbs count bytes of rgb starting at offset i; the weak-algorithm check and null check
		/// both run before any byte is taken.
		/// </summary>
		protected override void HashCore(Byte[] rgb, Int32 i, Int32 A) {
			Boolean B = SecurityProviderBase.AllowWeakAlgorithms;
			if (!B) {
				throw new ErrorCodeException(0x2BE, "SHA1 is deprecated.");
			}
			B = rgb == null;
			if (B) {
				throw new System.ArgumentNullException("data");
			}
			while (A > 0) {
				// Takes as much as fits in the current block; with 60 bytes buffered and 10
				// supplied, the first pass takes 4 and fills the block, the second takes the other
				// 6.
				Int32 C = System.Math.Min(A, 64 - this.bufferLength);
				NetworkHelper.CopyBytes(rgb, i, this.buffer, this.bufferLength, C);
				i += C;
				A -= C;
				this.bufferLength += C;
				// Adds the chunk's bit count to the low word; a sum smaller than the old value
				// means it wrapped, so the high word is carried.
				UInt32 D = this.lowBitCount + (UInt32)(C * 8);
				B = D < this.lowBitCount;
				if (B) {
					this.highBitCount++;
					B = this.highBitCount == 0;
					// If the high word also wraps, the method returns at once without recording
					// the low word or taking the rest of the input.
					if (B) return;
				}
				this.lowBitCount = D;
				B = this.bufferLength == 64;
				if (B) this.ProcessBlock();
			}
		}
		/// <summary>
		/// Compresses the full 64-byte buffer into the five state words and sets bufferLength back
		/// to 0, which HashCore and Pad both rely on.
		/// </summary>
		private void ProcessBlock() {
			// Loads 16 words from the buffer, most significant byte first.
			for (Int32 i = 0; i < 16; i++) {
				this.schedule[i] = ((UInt32)this.buffer[i * 4] << 24) & 0xFF000000;
				this.schedule[i] |= ((UInt32)this.buffer[i * 4 + 1] << 16) & 0xFF0000;
				this.schedule[i] |= ((UInt32)this.buffer[i * 4 + 2] << 8) & 0xFF00;
				this.schedule[i] |= this.buffer[i * 4 + 3] & 0xFFu;
			}
			// Expands to 80 words: each is the XOR of four earlier words rotated left by one.
			for (Int32 i = 16; i < 80; i++) {
				UInt32 A = this.schedule[i - 3] ^ this.schedule[i - 8] ^ this.schedule[i - 14] ^ this.schedule[i - 16];
				this.schedule[i] = (A << 1) | (A >> 31);
			}
			UInt32 B = this.state[0];
			UInt32 C = this.state[1];
			UInt32 D = this.state[2];
			UInt32 E = this.state[3];
			UInt32 F = this.state[4];
			for (Int32 i = 0; i < 20; i++) {
				// First 20 rounds use the choose function: bits of D where C is 1, bits of E where
				// C is 0.
				UInt32 A = ((B << 5) | (B >> 27)) + (C & D | ~C & E) + F + this.schedule[i] + RoundConstants[0];
				F = E;
				E = D;
				D = (C << 30) | (C >> 2);
				C = B;
				B = A;
			}
			for (Int32 i = 20; i < 40; i++) {
				// Rounds 20 to 39 and 60 to 79 share the three-way XOR; only the added constant
				// differs.
				UInt32 A = ((B << 5) | (B >> 27)) + (C ^ D ^ E) + F + this.schedule[i] + RoundConstants[1];
				F = E;
				E = D;
				D = (C << 30) | (C >> 2);
				C = B;
				B = A;
			}
			for (Int32 i = 40; i < 60; i++) {
				// Rounds 40 to 59 use the majority of C, D and E.
				UInt32 A = ((B << 5) | (B >> 27)) + (C & D | C & E | D & E) + F + this.schedule[i] + RoundConstants[2];
				F = E;
				E = D;
				D = (C << 30) | (C >> 2);
				C = B;
				B = A;
			}
			for (Int32 i = 60; i < 80; i++) {
				UInt32 A = ((B << 5) | (B >> 27)) + (C ^ D ^ E) + F + this.schedule[i] + RoundConstants[3];
				F = E;
				E = D;
				D = (C << 30) | (C >> 2);
				C = B;
				B = A;
			}
			// Adds the round result back into the state, so each block builds on every earlier
			// one.
			this.state[0] += B;
			this.state[1] += C;
			this.state[2] += D;
			this.state[3] += E;
			this.state[4] += F;
			this.bufferLength = 0;
		}
		/// <summary>
		/// Appends the 0x80 marker, zeros, and the 64-bit bit count in the last 8 bytes, then
		/// compresses.
		/// </summary>
		private void Pad() {
			// Above 55 bytes there is no room for the marker plus 8 length bytes: with 60
			// buffered, the marker goes at 60, zeros fill 61 to 63, that block is compressed, and
			// a fresh block gets zeros up to 56.
			if (this.bufferLength > 55) {
				this.buffer[bufferLength++] = 0x80;
				while (this.bufferLength < 64) this.buffer[bufferLength++] = 0x0;
				this.ProcessBlock();
				while (this.bufferLength < 56) this.buffer[bufferLength++] = 0x0;
			} else {
				this.buffer[bufferLength++] = 0x80;
				while (this.bufferLength < 56) this.buffer[bufferLength++] = 0x0;
			}
			// High word of the bit count first, then the low word, both big-endian.
			buffer[56] = (Byte)(highBitCount >> 24);
			buffer[57] = (Byte)(highBitCount >> 16);
			buffer[58] = (Byte)(highBitCount >> 8);
			buffer[59] = (Byte)highBitCount;
			buffer[60] = (Byte)(this.lowBitCount >> 24);
			buffer[61] = (Byte)(this.lowBitCount >> 16);
			buffer[62] = (Byte)(this.lowBitCount >> 8);
			buffer[63] = (Byte)this.lowBitCount;
			this.ProcessBlock();
		}
		private static UInt32[] RoundConstants = new UInt32[]{0x5A827999, 0x6ED9EBA1, 0x8F1BBCDC, 0xCA62C1D6};
	}
	/// <summary>
	/// Streaming hasher with 64-byte blocks and eight 32-bit state words; Sha224Hasher derives from
	/// it and changes only the starting words and output length.
	/// </summary>
	internal class Sha256Hasher : HashAlgorithm {
		protected UInt32[] hashState = new UInt32[8];
		private Int32 bufferLength = 0;
		private Byte[] buffer = new Byte[64];
		private UInt32 highBitCount = 0;
		private UInt32 lowBitCount = 0;
		private Boolean finalized = false;
		/// <summary>
		/// Set once the 64-bit bit count wraps; HashCore then stops taking input.
		/// </summary>
		private Boolean overflowed = false;
		public Sha256Hasher() {
			this.HashSizeValue = 256;
			this.Initialize();
		}
		/// <summary>
		/// Copies every field into an existing instance; derived classes use it so their clones
		/// keep their own type and output size.
		/// </summary>
		protected void CopyStateTo(Sha256Hasher algo) {
			for (Int32 i = 0; i < hashState.Length; i++) algo.hashState[i] = this.hashState[i];
			algo.bufferLength = this.bufferLength;
			for (Int32 i = 0; i < buffer.Length; i++) algo.buffer[i] = this.buffer[i];
			algo.highBitCount = this.highBitCount;
			algo.lowBitCount = this.lowBitCount;
			algo.finalized = this.finalized;
			algo.overflowed = this.overflowed;
		}
		public virtual Object CloneHasher() {
			Sha256Hasher uD = new Sha256Hasher();
			this.CopyStateTo(uD);
			return uD;
		}
		public override void Initialize() {
			this.lowBitCount = 0;
			this.highBitCount = 0;
			this.bufferLength = 0;
			this.hashState[0] = 0x6A09E667;
			this.hashState[1] = 0xBB67AE85;
			this.hashState[2] = 0x3C6EF372;
			this.hashState[3] = 0xA54FF53A;
			this.hashState[4] = 0x510E527F;
			this.hashState[5] = 0x9B05688C;
			this.hashState[6] = 0x1F83D9AB;
			this.hashState[7] = 0x5BE0CD19;
			this.finalized = false;
			this.overflowed = false;
		}
		/// <summary>
		/// Rotates right by n; callers pass only constants from 2 to 25.
		/// </summary>
		private UInt32 RotateRight(UInt32 x, Int32 n) {
			return (x >> n) | (x << (32 - n));
		}
		/// <summary>
		/// Output length follows HashSizeValue, so a 224-bit hasher emits 28 bytes and drops the
		/// last state word.
		/// </summary>
		protected override Byte[] HashFinal() {
			Boolean A = (this.finalized != true);
			if (A) {
				this.Pad();
				for (Int32 i = 0; i < buffer.Length; i++) buffer[i] = 0;
				this.lowBitCount = 0;
				this.highBitCount = 0;
				this.finalized = true;
			}
			this.HashValue = new Byte[HashSizeValue / 8];
			for (Int32 i = 0; i < HashValue.Length; i++) {
				// Big-endian read-out: for i = 6, hashState[1] is shifted right by (3 - 2) << 3 =
				// 8.
				HashValue[i] = (Byte)(hashState[i >> 2] >> ((3 - (i & 3)) << 3));
			}
			return this.HashValue;
		}
		/// <summary>
		/// Takes input one byte at a time so that a full block is compressed as soon as its 64th
		/// byte arrives.
		/// </summary>
		protected override void HashCore(Byte[] rgb, Int32 i, Int32 A) {
			Boolean B = rgb == null;
			if (B) {
				throw new System.ArgumentNullException("data");
			}
			while (A > 0 && !this.overflowed) {
				A--;
				buffer[bufferLength++] = rgb[i++];
				this.lowBitCount += 8;
				// Adding 8 at a time reaches exactly 0 when the low word wraps, because 2^32 is a
				// multiple of 8, which is how the carry is detected.
				B = this.lowBitCount == 0;
				if (B) {
					this.highBitCount++;
					B = this.highBitCount == 0;
					if (B) {
						overflowed = true;
					}
				}
				B = bufferLength == 64;
				if (B) this.ProcessBlock();
			}
		}
		/// <summary>
		/// Compresses one 64-byte block, allocating a new 64-word schedule each call.
		/// </summary>
		private void ProcessBlock() {
			UInt32[] A = new UInt32[64];
			UInt32 B, C, E, F, G, H, I, J, K, O, Q, R, T, V;
			for (Int32 i = 0; i < 16; i++) {
				A[i] = ((UInt32)buffer[i * 4] << 24) & 0xFF000000;
				A[i] |= ((UInt32)buffer[i * 4 + 1] << 16) & 0xFF0000;
				A[i] |= ((UInt32)buffer[i * 4 + 2] << 8) & 0xFF00;
				A[i] |= buffer[i * 4 + 3] & 0xFFu;
			}
			// Each new word mixes words i - 16, i - 15, i - 7 and i - 2; O and Q reuse the names
			// later taken by round temporaries.
			for (Int32 i = 16; i < 64; ++i) {
				O = RotateRight(A[i - 15], 7) ^ RotateRight(A[i - 15], 18) ^ (A[i - 15] >> 3);
				Q = RotateRight(A[i - 2], 17) ^ RotateRight(A[i - 2], 19) ^ (A[i - 2] >> 10);
				A[i] = A[i - 16] + O + A[i - 7] + Q;
			}
			B = hashState[0];
			C = hashState[1];
			E = hashState[2];
			F = hashState[3];
			G = hashState[4];
			H = hashState[5];
			I = hashState[6];
			J = hashState[7];
			// B, C, E, F, G, H, I, J hold the eight working words in order; O and T build the
			// left-side sum V, Q and R the right-side sum K.
			for (Int32 i = 0; i < 64; ++i) {
				O = RotateRight(B, 2) ^ RotateRight(B, 13) ^ RotateRight(B, 22);
				T = (B & C) ^ (B & E) ^ (C & E);
				V = O + T;
				Q = RotateRight(G, 6) ^ RotateRight(G, 11) ^ RotateRight(G, 25);
				R = (G & H) ^ (~G & I);
				K = J + Q + R + Sha256RoundConstants[i] + A[i];
				J = I; I = H; H = G;
				// G takes F plus K before F is overwritten on the next line; reordering these
				// assignments would use the wrong word.
				G = F + K;
				F = E; E = C; C = B;
				B = K + V;
			}
			hashState[0] += B;
			hashState[1] += C;
			hashState[2] += E;
			hashState[3] += F;
			hashState[4] += G;
			hashState[5] += H;
			hashState[6] += I;
			hashState[7] += J;
			this.bufferLength = 0;
		}
		/// <summary>
		/// Same scheme as the SHA-1 padding: marker, zeros to byte 56, then the 64-bit bit count
		/// big-endian; above 55 buffered bytes an extra block is compressed first.
		/// </summary>
		private void Pad() {
			Boolean A = this.bufferLength <= 55;
			if (!A) {
				this.buffer[bufferLength++] = 0x80;
				while (this.bufferLength < 64) this.buffer[bufferLength++] = 0x0;
				this.ProcessBlock();
				while (this.bufferLength < 56) this.buffer[bufferLength++] = 0x0;
			} else {
				this.buffer[bufferLength++] = 0x80;
				while (this.bufferLength < 56) this.buffer[bufferLength++] = 0x0;
			}
			buffer[56] = (Byte)(highBitCount >> 24);
			buffer[57] = (Byte)(highBitCount >> 16);
			buffer[58] = (Byte)(highBitCount >> 8);
			buffer[59] = (Byte)highBitCount;
			buffer[60] = (Byte)(this.lowBitCount >> 24);
			buffer[61] = (Byte)(this.lowBitCount >> 16);
			buffer[62] = (Byte)(this.lowBitCount >> 8);
			buffer[63] = (Byte)this.lowBitCount;
			this.ProcessBlock();
		}
		/// <summary>
		/// Round constants, one per round, indexed by the round loop in ProcessBlock.
		/// </summary>
		public static UInt32[] Sha256RoundConstants = new UInt32[]{0x428A2F98, 0x71374491, 0xB5C0FBCF, 0xE9B5DBA5, 0x3956C25B, 0x59F111F1, 0x923F82A4, 0xAB1C5ED5, 0xD807AA98, 0x12835B01, 0x243185BE, 0x550C7DC3, 0x72BE5D74, 0x80DEB1FE, 0x9BDC06A7, 0xC19BF174, 0xE49B69C1, 0xEFBE4786, 0x0FC19DC6, 0x240CA1CC, 0x2DE92C6F, 0x4A7484AA, 0x5CB0A9DC, 0x76F988DA, 0x983E5152, 0xA831C66D, 0xB00327C8, 0xBF597FC7, 0xC6E00BF3, 0xD5A79147, 0x06CA6351, 0x14292967, 0x27B70A85, 0x2E1B2138, 0x4D2C6DFC, 0x53380D13, 0x650A7354, 0x766A0ABB, 0x81C2C92E, 0x92722C85, 0xA2BFE8A1, 0xA81A664B, 0xC24B8B70, 0xC76C51A3, 0xD192E819, 0xD6990624, 0xF40E3585, 0x106AA070, 0x19A4C116, 0x1E376C08, 0x2748774C, 0x34B0BCB5, 0x391C0CB3, 0x4ED8AA4A, 0x5B9CCA4F, 0x682E6FF3, 0x748F82EE, 0x78A5636F, 0x84C87814, 0x8CC70208, 0x90BEFFFA, 0xA4506CEB, 0xBEF9A3F7, 0xC67178F2
		};
	}
	/// <summary>
	/// Reuses the 256-bit engine with different starting words and a 28-byte digest.
	/// </summary>
	internal sealed class Sha224Hasher : Sha256Hasher {
		/// <summary>
		/// Base constructor already ran Initialize through the override; running it again with
		/// HashSizeValue at 224 simply resets once more.
		/// </summary>
		public Sha224Hasher() {
			this.HashSizeValue = 224;
			this.Initialize();
		}
		/// <summary>
		/// Overridden so a clone is a Sha224Hasher and keeps the 224-bit output length.
		/// </summary>
		public override Object CloneHasher() {
			Sha224Hasher sha224 = new Sha224Hasher();
			this.CopyStateTo(sha224);
			return sha224;
		}
		/// <summary>
		/// Base call resets counts, buffer length and flags first; only the eight state words are
		/// then replaced.
		/// </summary>
		public override void Initialize() {
			base.Initialize();
			this.hashState[0] = 0xc1059ed8;
			this.hashState[1] = 0x367cd507;
			this.hashState[2] = 0x3070dd17;
			this.hashState[3] = 0xf70e5939;
			this.hashState[4] = 0xffc00b31;
			this.hashState[5] = 0x68581511;
			this.hashState[6] = 0x64f98fa7;
			this.hashState[7] = 0xbefa4fa4;
		}
	}
	/// <summary>
	/// Same design as Sha256Hasher with 64-bit words, 128-byte blocks, 80 rounds and a 128-bit
	/// length field.
	/// </summary>
	internal class Sha512Hasher : HashAlgorithm {
		protected UInt64[] hashState = new UInt64[8];
		private Int32 bufferLength = 0;
		private Byte[] buffer = new Byte[128];
		/// <summary>
		/// High and low halves form a 128-bit bit count written into the final 16 bytes of the last
		/// block.
		/// </summary>
		private UInt64 highBitCount = 0;
		private UInt64 lowBitCount = 0;
		private Boolean finalized = false;
		private Boolean overflowed = false;
		public Sha512Hasher() {
			this.HashSizeValue = 512;
			this.Initialize();
		}
		protected void CopyStateTo(Sha512Hasher A) {
			for (Int32 i = 0; i < hashState.Length; i++) A.hashState[i] = this.hashState[i];
			A.bufferLength = this.bufferLength;
			for (Int32 i = 0; i < buffer.Length; i++) A.buffer[i] = this.buffer[i];
			A.highBitCount = this.highBitCount;
			A.lowBitCount = this.lowBitCount;
			A.finalized = this.finalized;
			A.overflowed = this.overflowed;
		}
		public virtual Object CloneHasher() {
			Sha512Hasher I = new Sha512Hasher();
			this.CopyStateTo(I);
			return I;
		}
		public override void Initialize() {
			this.lowBitCount = 0;
			this.highBitCount = 0;
			this.bufferLength = 0;
			this.hashState[0] = 0x6a09e667f3bcc908;
			this.hashState[1] = 0xbb67ae8584caa73b;
			this.hashState[2] = 0x3c6ef372fe94f82b;
			this.hashState[3] = 0xa54ff53a5f1d36f1;
			this.hashState[4] = 0x510e527fade682d1;
			this.hashState[5] = 0x9b05688c2b3e6c1f;
			this.hashState[6] = 0x1f83d9abfb41bd6b;
			this.hashState[7] = 0x5be0cd19137e2179;
			this.finalized = false;
			this.overflowed = false;
		}
		/// <summary>
		/// Rotates right by n; callers pass only constants from 1 to 61.
		/// </summary>
		private UInt64 RotateRight(UInt64 x, Int32 n) {
			return (x >> n) | (x << (64 - n));
		}
		protected override Byte[] HashFinal() {
			Boolean A = (this.finalized != true);
			if (A) {
				this.Pad();
				for (Int32 i = 0; i < buffer.Length; i++) buffer[i] = 0;
				this.lowBitCount = 0;
				this.highBitCount = 0;
				this.finalized = true;
			}
			this.HashValue = new Byte[HashSizeValue / 8];
			for (Int32 i = 0; i < HashValue.Length; i++) {
				// Big-endian read-out from 64-bit words: for i = 9, hashState[1] is shifted by (7
				// - 1) << 3 = 48.
				HashValue[i] = (Byte)(hashState[i >> 3] >> ((7 - (i & 7)) << 3));
			}
			return this.HashValue;
		}
		protected override void HashCore(Byte[] rgb, Int32 i, Int32 A) {
			Boolean B = rgb == null;
			if (B) {
				throw new System.ArgumentNullException("data");
			}
			while (A > 0 && !this.overflowed) {
				A--;
				buffer[bufferLength++] = rgb[i++];
				this.lowBitCount += 8;
				// Carry into the high word happens only when the low word wraps exactly to 0 after
				// adding 8.
				B = this.lowBitCount == 0;
				if (B) {
					this.highBitCount++;
					B = this.highBitCount == 0;
					if (B) overflowed = true;
				}
				// Block is full at 128 bytes here, not 64.
				B = bufferLength == 128;
				if (B) this.ProcessBlock();
			}
		}
		private void ProcessBlock() {
			UInt64[] A = new UInt64[80];
			UInt64 B, C, E, F, G, H, I, J, K, O, Q, R, T, V;
			for (Int32 i = 0; i < 16; i++) {
				A[i] = (UInt64)buffer[i * 8] << 56;
				A[i] |= (UInt64)buffer[i * 8 + 1] << 48;
				A[i] |= (UInt64)buffer[i * 8 + 2] << 40;
				A[i] |= (UInt64)buffer[i * 8 + 3] << 32;
				A[i] |= (UInt64)buffer[i * 8 + 4] << 24;
				A[i] |= (UInt64)buffer[i * 8 + 5] << 16;
				A[i] |= (UInt64)buffer[i * 8 + 6] << 8;
				A[i] |= (UInt64)buffer[i * 8 + 7];
			}
			// Schedule expansion to 80 words, each from words i - 16, i - 15, i - 7 and i - 2.
			for (Int32 i = 16; i < 80; ++i) {
				O = RotateRight(A[i - 15], 1) ^ RotateRight(A[i - 15], 8) ^ (A[i - 15] >> 7);
				Q = RotateRight(A[i - 2], 19) ^ RotateRight(A[i - 2], 61) ^ (A[i - 2] >> 6);
				A[i] = A[i - 16] + O + A[i - 7] + Q;
			}
			B = hashState[0];
			C = hashState[1];
			E = hashState[2];
			F = hashState[3];
			G = hashState[4];
			H = hashState[5];
			I = hashState[6];
			J = hashState[7];
			// Same round structure as the 256-bit engine with 64-bit rotations and 80 rounds.
			for (Int32 i = 0; i < 80; ++i) {
				O = RotateRight(B, 28) ^ RotateRight(B, 34) ^ RotateRight(B, 39);
				T = (B & C) ^ (B & E) ^ (C & E);
				V = O + T;
				Q = RotateRight(G, 14) ^ RotateRight(G, 18) ^ RotateRight(G, 41);
				R = (G & H) ^ (~G & I);
				K = J + Q + R + Sha512RoundConstants[i] + A[i];
				J = I; I = H; H = G;
				G = F + K;
				F = E; E = C; C = B;
				B = K + V;
			}
			hashState[0] += B;
			hashState[1] += C;
			hashState[2] += E;
			hashState[3] += F;
			hashState[4] += G;
			hashState[5] += H;
			hashState[6] += I;
			hashState[7] += J;
			this.bufferLength = 0;
		}
		private void Pad() {
			// Above 111 bytes the marker and 16 length bytes no longer fit, so an extra block is
			// compressed before zeros fill up to byte 112.
			if (this.bufferLength > 111) {
				this.buffer[bufferLength++] = 0x80;
				while (this.bufferLength < 128) this.buffer[bufferLength++] = 0x0;
				this.ProcessBlock();
				while (this.bufferLength < 112) this.buffer[bufferLength++] = 0x0;
			} else {
				this.buffer[bufferLength++] = 0x80;
				while (this.bufferLength < 112) this.buffer[bufferLength++] = 0x0;
			}
			// High 64-bit word of the bit count goes in bytes 112 to 119, the low word in 120 to
			// 127, both big-endian.
			buffer[112] = (Byte)(highBitCount >> 56);
			buffer[113] = (Byte)(highBitCount >> 48);
			buffer[114] = (Byte)(highBitCount >> 40);
			buffer[115] = (Byte)(highBitCount >> 32);
			buffer[116] = (Byte)(highBitCount >> 24);
			buffer[117] = (Byte)(highBitCount >> 16);
			buffer[118] = (Byte)(highBitCount >> 8);
			buffer[119] = (Byte)highBitCount;
			buffer[120] = (Byte)(lowBitCount >> 56);
			buffer[121] = (Byte)(lowBitCount >> 48);
			buffer[122] = (Byte)(lowBitCount >> 40);
			buffer[123] = (Byte)(lowBitCount >> 32);
			buffer[124] = (Byte)(lowBitCount >> 24);
			buffer[125] = (Byte)(lowBitCount >> 16);
			buffer[126] = (Byte)(lowBitCount >> 8);
			buffer[127] = (Byte)lowBitCount;
			this.ProcessBlock();
		}
		public static UInt64[] Sha512RoundConstants = new UInt64[]{0x428a2f98d728ae22, 0x7137449123ef65cd, 0xb5c0fbcfec4d3b2f, 0xe9b5dba58189dbbc, 0x3956c25bf348b538, 0x59f111f1b605d019, 0x923f82a4af194f9b, 0xab1c5ed5da6d8118, 0xd807aa98a3030242, 0x12835b0145706fbe, 0x243185be4ee4b28c, 0x550c7dc3d5ffb4e2, 0x72be5d74f27b896f, 0x80deb1fe3b1696b1, 0x9bdc06a725c71235, 0xc19bf174cf692694, 0xe49b69c19ef14ad2, 0xefbe4786384f25e3, 0x0fc19dc68b8cd5b5, 0x240ca1cc77ac9c65, 0x2de92c6f592b0275, 0x4a7484aa6ea6e483, 0x5cb0a9dcbd41fbd4, 0x76f988da831153b5, 0x983e5152ee66dfab, 0xa831c66d2db43210, 0xb00327c898fb213f, 0xbf597fc7beef0ee4, 0xc6e00bf33da88fc2, 0xd5a79147930aa725, 0x06ca6351e003826f, 0x142929670a0e6e70, 0x27b70a8546d22ffc, 0x2e1b21385c26c926, 0x4d2c6dfc5ac42aed, 0x53380d139d95b3df, 0x650a73548baf63de, 0x766a0abb3c77b2a8, 0x81c2c92e47edaee6, 0x92722c851482353b, 0xa2bfe8a14cf10364, 0xa81a664bbc423001, 0xc24b8b70d0f89791, 0xc76c51a30654be30, 0xd192e819d6ef5218, 0xd69906245565a910, 0xf40e35855771202a, 0x106aa07032bbd1b8, 0x19a4c116b8d2d0c8, 0x1e376c085141ab53, 0x2748774cdf8eeb99, 0x34b0bcb5e19b48a8, 0x391c0cb3c5c95a63, 0x4ed8aa4ae3418acb, 0x5b9cca4f7763e373, 0x682e6ff3d6b2b8a3, 0x748f82ee5defb2fc, 0x78a5636f43172f60, 0x84c87814a1f0ab72, 0x8cc702081a6439ec, 0x90befffa23631e28, 0xa4506cebde82bde9, 0xbef9a3f7b2c67915, 0xc67178f2e372532b, 0xca273eceea26619c, 0xd186b8c721c0c207, 0xeada7dd6cde0eb1e, 0xf57d4f7fee6ed178, 0x06f067aa72176fba, 0x0a637dc5a2c898a6, 0x113f9804bef90dae, 0x1b710b35131c471b, 0x28db77f523047d84, 0x32caab7b40c72493, 0x3c9ebe0a15c9bebc, 0x431d67c49c100d4c, 0x4cc5d4becb3e42b6, 0x597f299cfc657e2a, 0x5fcb6fab3ad6faec, 0x6c44198c4a475817
		};
	}
	/// <summary>
	/// Reuses the 512-bit engine with different starting words; HashFinal emits 48 bytes, the first
	/// six state words.
	/// </summary>
	internal sealed class Sha384Hasher : Sha512Hasher {
		public Sha384Hasher() {
			this.HashSizeValue = 384;
			this.Initialize();
		}
		public override Object CloneHasher() {
			Sha384Hasher sha384 = new Sha384Hasher();
			this.CopyStateTo(sha384);
			return sha384;
		}
		/// <summary>
		/// Base call resets counts and flags, then the eight starting words are replaced.
		/// </summary>
		public override void Initialize() {
			base.Initialize();
			this.hashState[0] = 0xcbbb9d5dc1059ed8;
			this.hashState[1] = 0x629a292a367cd507;
			this.hashState[2] = 0x9159015a3070dd17;
			this.hashState[3] = 0x152fecd8f70e5939;
			this.hashState[4] = 0x67332667ffc00b31;
			this.hashState[5] = 0x8eb44a8768581511;
			this.hashState[6] = 0xdb0c2e0d64f98fa7;
			this.hashState[7] = 0x47b5481dbefa4fa4;
		}
	}
}
