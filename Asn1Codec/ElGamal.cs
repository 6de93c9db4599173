/*
 * Implements several cryptographic primitives on the System.Security.Cryptography base classes: a
 * two-part public-key cipher over BigNumber values with a padded block layout, a SHA-256 based
 * Hash_DRBG style random generator, an HMAC base class with one subclass per supported hash, and
 * the IDEA block cipher. The public-key cipher keeps its key in BigNumber fields, which
 * ImportParameters fills or ExportParameters fills by generating a pair when none is held; Encrypt
 * and Decrypt need one of these to have run first. The random generator seeds itself on the first
 * non-empty request and keeps its value, constant and counter between calls. HMAC objects buffer
 * input into block-sized pieces between HashCore and HashFinal. The IDEA encryptor and decryptor
 * share one static round function in IdeaCore and differ only in which key schedule they load.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace Asn1Codec 
{
	/// <summary>
	/// Cipher text is modelled as an array of two byte arrays, so Encrypt returns a pair and
	/// Decrypt takes a pair rather than one buffer.
	/// </summary>
	internal abstract class ElGamalBase : AsymmetricAlgorithm
	{
		protected ElGamalBase () {}

		public override void FromXmlString (String xmlString) {}

		public override String ToXmlString (bool includePrivateParameters) { return ""; }
		public abstract byte[] Decrypt (byte[][] rgb);
		public abstract byte[][] Encrypt (byte[] rgb);
		public abstract ElGamalParameters ExportParameters (bool includePrivateParameters);
		public abstract void ImportParameters (ElGamalParameters parameters);
	}

    /// <summary>
    /// The key lives in four BigNumber fields, and generator also serves as the "key present" test
    /// in Encrypt, Decrypt and ExportParameters.
    /// </summary>
    internal sealed class ElGamalCipher : ElGamalBase 
    {
        internal static Char[] SeparatorChars = null;
		private BigNumber prime = null;
        private BigNumber generator = null;
        private BigNumber publicValue = null;
        private BigNumber privateValue = null;
		/// <summary>
		/// When true, ImportParameters rejects a prime whose p.X() fails CryptoUtil.IsValidKeySize
		/// against LegalKeySizesValue; key generation does not consult it.
		/// </summary>
		bool strictKeySize = false;
        public ElGamalCipher() : this(false) {}
        public ElGamalCipher(bool strictKeySize) 
        {
			this.strictKeySize = strictKeySize;
            // Legal sizes run from 512 to 4096 in steps of 64. KeySizeValue 1024 is the size used
            // when ExportParameters has to generate a key.
            LegalKeySizesValue = new KeySizes[1] {new KeySizes(512, 4096, 64)};
			KeySizeValue = 1024;
        }

        public override byte[] Decrypt(byte[][] rgb) 
        {
            return this.DecryptCore(rgb);
        }
        public override byte[][] Encrypt(byte[] rgb) 
        {
            return this.EncryptAndPad(rgb);
        }
		/// <summary>
		/// If no key is held yet, a new pair is generated at KeySizeValue before exporting, so this
		/// call can also create the key. PrivateValue is filled only when requested and otherwise
		/// stays null.
		/// </summary>
		public override ElGamalParameters ExportParameters(bool includePrivateParameters) 
		{
			if (generator == null) 
			{
				this.GenerateKeyPair(true);
			}
			ElGamalParameters parameters = new ElGamalParameters();
			parameters.Prime = CryptoUtil.ExportBigNumberBytes(prime); 
			parameters.Generator = CryptoUtil.ExportBigNumberBytes(generator); 
			parameters.PublicValue = CryptoUtil.ExportBigNumberBytes(publicValue);
			if (includePrivateParameters) 
			{
				parameters.PrivateValue = CryptoUtil.ExportBigNumberBytes(privateValue);
			}
			return parameters;
		}
		public override void ImportParameters(ElGamalParameters parameters) 
		{
			BigNumber p = null;
			// Prime, Generator and PublicValue are all required, and the parsed prime must have a
			// nonzero I(); anything else reaches the CryptographicException below. PrivateValue is
			// optional, so public-only parameters give an object that can encrypt but not decrypt.
			if ((parameters.Prime != null) && (((p = new BigNumber(1, parameters.Prime)).I() != 0) && (parameters.Generator != null) && (parameters.PublicValue != null))) 
			{
				if (strictKeySize && !CryptoUtil.IsValidKeySize(LegalKeySizesValue, (p.X()))) 
				{
					CryptoUtil.ThrowInvalidKeySize(LegalKeySizesValue);			
				}
				// KeySizeValue follows the imported prime, so the ephemeral size in EncryptAndPad
				// follows the imported key rather than the earlier setting.
				KeySizeValue = p.X();
				prime = p;
				generator = new BigNumber(1, parameters.Generator);
				if (parameters.PublicValue != null) 
				{
					publicValue = new BigNumber(1, parameters.PublicValue);
				}
				// When PrivateValue is null, the field keeps whatever value it held before.
				if (parameters.PrivateValue != null) 
				{
					privateValue = new BigNumber(1, parameters.PrivateValue);
				}
			} 
			else 
			{
				throw new CryptographicException("Specified ElGamal parameters are invalid.");
			}
		}
		public override String KeyExchangeAlgorithm 
		{
			get 
			{
            	return null;
			}
		}
		public override String SignatureAlgorithm 
		{
			get 
			{
        	    return "http://www.w3.org/2000/09/xmldsig#elgamal";
			}
		}
        ~ElGamalCipher () 
        {
            Dispose(false);
        }
        protected override void Dispose(bool fDisposing) {}
        /// <summary>
        /// Needs a two-element cipher text and a private value. Element 0 is combined with
        /// privateValue and the prime, that result is combined with element 1, and the bytes of the
        /// resulting number are checked for the layout EncryptAndPad builds.
        /// </summary>
        private byte[] DecryptCore(byte[][] rgb) 
        {
            if (rgb == null)
                throw new ArgumentNullException("rgb");
            if (rgb.Length != 2)
                throw new CryptographicException("Invlid ElGamal data.");
            if (generator == null)
                throw new CryptographicException("ElGamal parameters not set.");
            if (privateValue == null)
                throw new CryptographicException("Cannot decrypt without a private key."); 

            // cb rounds prime.X() up to whole bytes in the same way EncryptAndPad does: 1024 gives
            // 128 and 1025 gives 129.
            int cb = (prime.X() + 7) / 8;

            BigNumber first = new BigNumber(1, rgb[0]);
            BigNumber second = new BigNumber(1, rgb[1]);
            BigNumber message = first.j(prime.G(BigNumber.zl).G(privateValue), prime);
            message = message.m(second).p(prime);

            byte[] decoded = message.F();
            // The decoded bytes must fit in cb, be non-empty and start with a byte of at most 2.
            // The scan below then looks for the first zero after position 0, which ends the
            // padding.
            bool invalid = (decoded.Length > cb) || (decoded.Length == 0) || (decoded[0] > 2);

            int index = 1;
            while ((index < decoded.Length) && (decoded[index] != 0))
                index++;

            // index < 9 means fewer than eight filler bytes precede the zero, and index at the end
            // means no zero was found; both raise the same exception. Example: 127 decoded bytes
            // with the first zero at 106 pass both checks and yield the 20 bytes from 107 on.
            invalid |= (index < 9);
            invalid |= (index >= decoded.Length);

            if (invalid) 
            {
                String error = "Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.";
                throw new CryptographicException(error);
            }

            byte[] clearText = new byte[decoded.Length - index - 1];
            Array.Copy(decoded, index + 1, clearText, 0, clearText.Length);
            return clearText;
        }
        /// <summary>
        /// Builds a cb-byte block of 0x00, 0x02, nonzero random filler, a zero separator, then the
        /// message at the end. The 11-byte allowance covers the two header bytes, at least eight
        /// filler bytes and the separator, matching DecryptCore's index &gt;= 9 check. Example: cb
        /// = 128 and a 20-byte message put filler in 2..106, the separator at 107 and the message
        /// in 108..127.
        /// </summary>
        public byte[][] EncryptAndPad(byte[] rgb) 
        {
            if (rgb == null)
                throw new ArgumentNullException("rgb");
            if (generator == null)
                throw new CryptographicException("ElGamal parameters not set.");

            int cb = (prime.X() + 7) / 8;
            if (rgb.Length > cb - 11)
                throw new CryptographicException("Message too long.");

            byte[] padded = new byte[cb];
            padded[0] = 0x0;
            padded[1] = 0x2;
            CryptoUtil.FillRandomSegment(padded, 2, cb - rgb.Length - 3);
            // Zero filler bytes become 1 so that the first zero DecryptCore finds is the
            // separator. The loop stops before index cb - rgb.Length - 1, which it leaves
            // untouched.
            for (int index = 2; index < cb - rgb.Length - 1; index++)
                if (padded[index] == 0) padded[index] = 0x1;
            Array.Copy(rgb, 0, padded, cb - rgb.Length, rgb.Length);

            BigNumber message = new BigNumber(1, padded);
            // The ephemeral value comes from CryptoUtil.GenerateRandomBytes(KeySizeValue - 1). It
            // is drawn again if its eG comparison with prime.G(BigNumber.zl) is positive.
            BigNumber ephemeral = new BigNumber (1, CryptoUtil.GenerateRandomBytes(KeySizeValue - 1));
            if (ephemeral.eG(prime.G(BigNumber.zl)) > 0) 
            {
                ephemeral = new BigNumber (1, CryptoUtil.GenerateRandomBytes(KeySizeValue - 1));
            }
	        // Element 0 depends only on the generator, the ephemeral value and the prime. Element
	        // 1 mixes the padded message with a value built from publicValue and the same
	        // ephemeral value, and DecryptCore undoes this using element 0 and privateValue.
	        byte[][] result = new byte[2][];

            result[0] = generator.j(ephemeral, prime).F();
            BigNumber sharedSecret = publicValue.j(ephemeral, prime);
            result[1] = message.m(sharedSecret).p(prime).F();

            return result;
        }
        /// <summary>
        /// ExportParameters calls this with fGen true, so subgroupBits is KeySizeValue - 1; the
        /// GetSubgroupBits table is used only when fGen is false. Both prime-sized values draw from
        /// a CryptoRandom source.
        /// </summary>
        private void GenerateKeyPair(bool fGen) 
        {
			Random random = new CryptoRandom();
			int subgroupBits = KeySizeValue - 1;

            if (!fGen) 
            {
		        subgroupBits = GetSubgroupBits(KeySizeValue);
            }
            BigNumber subgroupPrime = new BigNumber(subgroupBits, 100, random);
            prime = new BigNumber(KeySizeValue, 100, random);

            BigNumber squareCheck;
            BigNumber orderCheck;

            // The generator is redrawn until neither check value has I() equal to 1. One check
            // combines it with BigNumber.d(2) and the other with subgroupPrime.
            do 
            {
                generator = new BigNumber(KeySizeValue / 2, random); 
                squareCheck = generator.j(BigNumber.d(2), prime);
                orderCheck = generator.j(subgroupPrime, prime);

            } while ((squareCheck.I() == 1) || (orderCheck.I() == 1));
            // privateValue is redrawn until its eG comparison with prime.G(BigNumber.zl) is
            // negative. publicValue is then derived from it, so the two fields always belong
            // together.
            do 
            {
                privateValue = new BigNumber(KeySizeValue, random);
            } while (privateValue.eG(prime.G(BigNumber.zl)) >= 0);

            publicValue = generator.j(privateValue, prime);
        }
        /// <summary>
        /// Maps a key size to a bit count by fixed thresholds, for example 1024 gives 165 and 2048
        /// gives 225. Above 5120 it falls back to keySize / 8 + 200, so 6144 gives 968.
        /// </summary>
        private int GetSubgroupBits(int keySize) 
        {
			if (keySize <= 512) return 119; 
			if (keySize <= 768) return 145; 
			if (keySize <= 1024) return 165; 
			if (keySize <= 1280) return 183; 
			if (keySize <= 1536) return 198; 
			if (keySize <= 1792) return 212; 
			if (keySize <= 2048) return 225; 
			if (keySize <= 2304) return 237; 
			if (keySize <= 2560) return 249; 
			if (keySize <= 2816) return 249; 
			if (keySize <= 3072) return 259; 
			if (keySize <= 3328) return 269; 
			if (keySize <= 3584) return 279; 
			if (keySize <= 3840) return 288; 
			if (keySize <= 4096) return 296; 
			if (keySize <= 4352) return 305; 
			if (keySize <= 4608) return 313; 
			if (keySize <= 4864) return 320; 
			if (keySize <= 5120) return 328; 

			return keySize / 8 + 200;
        }

        /// <summary>
        /// Adapts RandomNumberGenerator to the Random type the BigNumber constructors take, so the
        /// overridden members draw from the cryptographic generator.
        /// </summary>
        private sealed class CryptoRandom : Random
        {
            private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

            protected override double Sample()
            {
                // Eight random bytes are shifted right by 11, keeping 53 bits (a double's
                // precision), and divided by 2^53, so the result lies in [0, 1). With every bit
                // set the result is 1 - 2^-53.
                byte[] data = new byte[8];
                rng.GetBytes(data);
                return (BitConverter.ToUInt64(data, 0) >> 11) / (double)(1UL << 53);
            }
            public override int Next() { return (int)(Sample() * int.MaxValue); }
            /// <summary>
            /// The range width is computed in long so that a span wider than int.MaxValue, such as
            /// int.MinValue to int.MaxValue, does not overflow.
            /// </summary>
            public override int Next(int minValue, int maxValue) { return (int)(minValue + (long)(Sample() * ((long)maxValue - minValue))); }
            public override void NextBytes(byte[] buffer) { rng.GetBytes(buffer); }
        }
    }
	/// <summary>
	/// A plain holder of the key parts as byte arrays. PrivateValue stays null when the key is
	/// exported without private parameters.
	/// </summary>
	internal sealed class ElGamalParameters 
	{
		public byte[] Prime = null;
		public byte[] Generator = null;
		public byte[] PublicValue = null;
		public byte[] PrivateValue = null;
		public ElGamalParameters() {}
	}
	/// <summary>
	/// A mutable bag of fields with no behaviour of its own. Slot starts at -1 and IsFinal at true,
	/// and every other field starts at zero or null.
	/// </summary>
	internal sealed class DigestState 
	{
		public byte[] BlockBuffer = null;
		public byte[] OutputBuffer = null;
		public byte[] WorkBuffer = null;
		public uint Counter = 0;
		public bool IsFinal = true;
		public ulong TotalBits = 0; 
		public ulong Length = 0;
		public byte[] Nonce = null;
		public ulong[] StateWords = null;
		public ulong[] RoundKeys = null; 
		public byte[] Digest = null;
		public uint[] ShiftWords = null;
		public int Position = 0;
		public int Rounds = 0;
		public int Slot = -1;
		public DigestState() {}
	}

    /// <summary>
    /// Random bytes come from hashing successive counters that start at value, a seedLength-bit
    /// state derived through HashDf, alongside a derived constant. value is advanced after every
    /// request. Fresh entropy comes from SecureRandom at instantiation and at reseed.
    /// </summary>
    internal sealed class HashDrbgGenerator : RandomNumberGenerator 
    {
		private static byte[] ZeroByte;
		private static byte[] OneByte;
        private HashAlgorithm hash; 
        private int seedLength;
		private int entropyLength;
        private byte[] nonce;
        private byte[] personalization;
        private bool reseedRequired;
        private byte[] value;
        private byte[] constant;
        private long reseedCounter;
        private SecureRandom entropySource = null;

		public HashDrbgGenerator()
		{
			hash = CryptoUtil.CreateHashAlgorithm("sha256");
            // 440 bits gives a 55-byte value and constant. entropyLength is counted in bytes, so
            // each seeding draws 32 bytes of entropy.
            seedLength = 440;
			this.entropyLength = 32;
			this.nonce = null;
			personalization = null;
			reseedRequired = false;
			reseedCounter = 0;
		}
        /// <summary>
        /// Each zero byte is replaced by drawing single bytes until one is nonzero. Every draw is a
        /// full Generate call that advances the state.
        /// </summary>
        public override void GetNonZeroBytes(byte[] data) 
        {
            GetBytes(data);
            byte[] single = new byte[1];
            for (int i = 0; i < data.Length; i++)
            {
                while (data[i] == 0)
                {
                    GetBytes(single);
                    data[i] = single[0];
                }
            }
        }
        public override void GetBytes(byte[] data) 
        {
            Generate(data, null);
        }
        /// <summary>
        /// Empty output returns before instantiation, so the first non-empty request is what seeds
        /// the generator. Any failure, including the length check in GenerateBlock, is rethrown as
        /// ErrorCodeException carrying only the original message.
        /// </summary>
        public void Generate(byte[] output, byte[] additionalInput) 
        {
            if (output.Length == 0)
                return;
            try 
            {
		        if (entropySource == null) 
                {
                    this.Instantiate();
                }
                GenerateBlock(output, additionalInput);
            } 
            catch (Exception ex) 
            {
		        throw new ErrorCodeException(ex.Message);
            }
        }
        /// <summary>
        /// Seeds from the entropy plus nonce and personalization. Both of those are null here, and
        /// HashDf skips null inputs.
        /// </summary>
        private void Instantiate() 
        {
            entropySource = new SecureRandom();
            byte[] entropy = GetEntropy();
            UpdateState(entropy, this.nonce, personalization, null);
        }
        /// <summary>
        /// Derives a new value from 0x01, the current value, fresh entropy and any additional
        /// input. UpdateState then recomputes constant and resets the counter to 1.
        /// </summary>
        private void Reseed(byte[] additionalInput) 
        {
            byte[] entropy = GetEntropy();
            UpdateState(OneByte, value, entropy, additionalInput);
        }
        /// <summary>
        /// Requests above 524288 bits (65536 bytes) are refused, and a reseed happens once the
        /// counter passes 2^48. With additional input, value first absorbs a hash of 0x02, value
        /// and that input. After output is produced, value is advanced by the hash of 0x03 and
        /// value, then by constant and by the counter, so the next request starts from a different
        /// value.
        /// </summary>
        private void GenerateBlock(byte[] output, byte[] additionalInput) 
        {
            int bitCount = output.Length * 8;
            if (bitCount > 524288) 
			{
				throw new CryptographicException("Invalid data length");
            }
            if (reseedCounter > 281474976710656 || reseedRequired) 
            { 
                Reseed(additionalInput);
            }
            byte[] prefix = new byte[1];
            if (additionalInput != null) 
            {
                prefix[0] = 2;
                hash.Initialize();
                hash.TransformBlock(prefix, 0, 1, null, 0);
                hash.TransformBlock(value, 0, value.Length, null, 0);
                hash.TransformFinalBlock(additionalInput, 0, additionalInput.Length);
                CryptoUtil.GetHashValue(hash);
                AddTo(value, CryptoUtil.GetHashValue(hash));
            }
            this.HashGen(output);
            prefix[0] = 3;
            hash.Initialize();
            hash.TransformBlock(prefix, 0, 1, null, 0);
            hash.TransformFinalBlock(value, 0, value.Length);
            // Only the low 32 bits of reseedCounter are encoded, big-endian, before being added
            // into value.
            byte[] counterBytes = new byte[] {(byte)(reseedCounter >> 24), (byte)(reseedCounter >> 16), (byte)(reseedCounter >> 8), (byte)reseedCounter};
            AddTo(value, CryptoUtil.GetHashValue(hash));
            AddTo(value, constant);
            AddTo(value, counterBytes);
            reseedCounter++;
        }
        /// <summary>
        /// value is derived from the four inputs and constant from 0x00 followed by value, and the
        /// counter restarts at 1. Callers pass null for unused input slots.
        /// </summary>
        private void UpdateState(byte[] input1, byte[] input2, byte[] input3, byte[] input4) 
        {
			value = HashDf(input1, input2, input3, input4);
            constant = HashDf(ZeroByte, value, null, null);
            reseedCounter = 1;
        }
        private byte[] GetEntropy() 
        {
            byte[] entropy = new byte[this.entropyLength];
            entropySource.NextBytes(entropy);
            return entropy;
        }
        /// <summary>
        /// Hashes a working copy of value, adding 1 after each block, so value itself stays
        /// unchanged. Example with a 32-byte hash and 40 requested bytes: blocks is 2, the first
        /// pass copies 32 bytes and the second 8, and a third pass copies 0 because offset has
        /// already reached length.
        /// </summary>
        private void HashGen(byte[] output) 
        {
            int length = output.Length;
            int outLen = CryptoUtil.GetHashSize(hash) / 8;
            int blocks = (length + outLen - 1) / outLen;
            byte[] data = new byte[value.Length];
            Array.Copy(value, 0, data, 0, value.Length);
			hash.Initialize();
            int offset = 0; 
            for (int block = 0; block <= blocks; block++) 
            {
	        	int count = (outLen + offset) > length ? (length - offset) : outLen;
                Array.Copy(hash.ComputeHash(data), 0, output, offset, count);
                offset = offset + count ;
                AddTo (data, OneByte);
            }
        }
        /// <summary>
        /// Each block hashes a counter byte, seedLength as four big-endian bytes (440 is 00 00 01
        /// B8) and the non-null inputs in order, then the counter increments. Blocks are
        /// concatenated and the last is cut to fit, so with a 32-byte hash the 55 bytes need two
        /// blocks: 32 bytes, then 23.
        /// </summary>
        private byte[] HashDf(byte[] input1, byte[] input2, byte[] input3, byte[] input4) 
        {
            byte counter = 0x01;
            int outLen = (CryptoUtil.GetHashSize(hash)) / 8;
            int blocks = ((seedLength / 8) + outLen - 1) / outLen;
            int offset = 0;
			byte[] header = new byte[5];
            byte[] result = new byte[seedLength / 8];
            for (int block = 1; block <= blocks; block++) 
            {
                header[0] = counter;
                header[1] = (byte)(seedLength >> 24);
                header[2] = (byte)(seedLength >> 16);
                header[3] = (byte)(seedLength >>  8);
                header[4] = (byte)(seedLength >>  0);
        		hash.Initialize();
                hash.TransformBlock(header, 0, 5, null, 0);
                if (input1 != null) hash.TransformBlock(input1, 0, input1.Length, null, 0);
                if (input2 != null) hash.TransformBlock(input2, 0, input2.Length, null, 0);
                if (input3 != null) hash.TransformBlock(input3, 0, input3.Length, null, 0);
                if (input4 != null) hash.TransformBlock(input4, 0, input4.Length, null, 0);
                int count = (outLen + offset) > result.Length ? (result.Length - offset) : outLen;
                hash.TransformFinalBlock(new byte[] {}, 0, 0);
                Array.Copy(CryptoUtil.GetHashValue(hash), 0, result, offset, count);
                offset = offset + count;
                counter++;
            }
            return result;
        }
        /// <summary>
        /// Adds addend into target in place as right-aligned big-endian unsigned integers; the
        /// carry runs through the rest of target and a final carry is dropped, so the sum is modulo
        /// 2^(8 * target.Length). addend must not be longer than target. Example: {0x00, 0xFF} plus
        /// {0x01} becomes {0x01, 0x00}, and {0xFF} plus {0x01} becomes {0x00}.
        /// </summary>
        private void AddTo(byte[] target, byte[] addend) 
        {
            int carry = 0;
            int sum;
            for (int i = 1; i <= addend.Length; i++) 
            {
                sum = (target[target.Length - i] & 0xFF) + (addend[addend.Length - i] & 0xFF) + carry;
                carry = (sum > 0xFF) ? 1 : 0;
                target[target.Length - i] = (byte)sum;
            }
            for (int i = addend.Length + 1; i <= target.Length; i++) 
            {
                sum = (target[target.Length - i] & 0xff) + carry;
                carry = (sum > 0xff) ? 1 : 0;
                target[target.Length - i] = (byte)sum;
            }
        }
	    /// <summary>
	    /// ZeroByte and OneByte are the one-byte prefixes for deriving constant and for reseeding.
	    /// OneByte is also the increment used in HashGen.
	    /// </summary>
	    static HashDrbgGenerator() {
		    ZeroByte = new byte[] {0x00};
			OneByte = new byte[] {0x01};
	    }
    }

    /// <summary>
    /// The key is fitted to the hash block size and XORed into inner and outer pads. Message bytes
    /// go through innerHasher after the inner pad, and HashFinal hashes the outer pad followed by
    /// the inner result.
    /// </summary>
    internal abstract class HmacBase : KeyedHashAlgorithm 
    {
        private String hashName;
        private byte[] innerPad;
        private byte[] outerPad;
        private bool hashing = false;
        private HashAlgorithm innerHasher = null;
        private HashAlgorithm outerHasher = null;
        private byte[] buffer = null;
        private int bufferCount = 0;
        private int blockSize = 64;

        /// <summary>
        /// ConfigureBlockSize must run first because it allocates the pads. InitializeHashes must
        /// come before ApplyKey because a key longer than a block is hashed with innerHasher.
        /// </summary>
        protected HmacBase(string name , byte[] key) {
            this.ConfigureBlockSize(name);
            this.InitializeHashes(name);
            this.ApplyKey(key);
        }
        public void ConfigureBlockSize(string name) {
            // The name is compared with each supported hash in turn through TextUtil.W. SHA384 and
            // SHA512 use 128-byte blocks, the others use 64, and any other name throws.
            if (TextUtil.W(name,"SHA1"))
				blockSize = 64;
			else if (TextUtil.W(name,"SHA224"))
				blockSize = 64;
			else if (TextUtil.W(name,"SHA256"))
				blockSize = 64;
			else if (TextUtil.W(name,"SHA384"))
				blockSize = 128;
			else if (TextUtil.W(name,"SHA512"))
				blockSize = 128;
			else if (TextUtil.W(name,"MD5"))
				blockSize = 64;
			else if (TextUtil.W(name,"RIPEMD160"))
				blockSize = 64;
			else 
                throw new CryptographicException("Keyed hash algorithm " + name + " is not supported.");
            innerPad = new byte[blockSize];
            outerPad = new byte[blockSize];
        }
        public void InitializeHashes(string name) {
            hashName = name;
            innerHasher = CreateHashAlgorithm(hashName);
            outerHasher = CreateHashAlgorithm(hashName);
            hashing = false;
            // HashValue is sized from the outer hash, so a reported size of 256 bits gives a
            // 32-byte array.
            HashSizeValue = CryptoUtil.GetHashSize(outerHasher); 
            HashValue = new byte [HashSizeValue / 8];
        }
        protected virtual HashAlgorithm CreateHashAlgorithm (string name) 
        {
			return CryptoUtil.CreateHashAlgorithm(name); 
        }
        /// <summary>
        /// The setter goes through ApplyKey, so the pads always match the key and a change after
        /// hashing has begun throws.
        /// </summary>
        public override byte[] Key 
        {
            get { 
                return base.Key;
            }
            set {
                this.ApplyKey(value);
            }
        }
        /// <summary>
        /// A null key becomes empty, a key longer than blockSize is replaced by its hash, and any
        /// other key is copied. The result is zero-padded to blockSize and XORed with 0x36 for the
        /// inner pad and 0x5C for the outer. Example: a 3-byte key with a 64-byte block gives pads
        /// whose last 61 bytes are plain 0x36 and 0x5C.
        /// </summary>
        public void ApplyKey(byte[] key) 
        {
            if (hashing) 
                throw new CryptographicException("Cannot set key once hashing has begun.");
            if (key == null) {
                KeyValue = new byte[0];
            } else if (key.Length > blockSize) {
                KeyValue = innerHasher.ComputeHash(key);
            } else {
                KeyValue = (byte[]) key.Clone();
            }
            for (int i = 0; i < blockSize; i++) {
                innerPad[i] = outerPad[i] = 0;
            }
            Array.Copy (KeyValue, 0, innerPad, 0, KeyValue.Length);
            Array.Copy (KeyValue, 0, outerPad, 0, KeyValue.Length);
            for (int i = 0; i < blockSize; i++) {
                innerPad[i] ^= 0x36;
                outerPad[i] ^= 0x5C;
            }
        }
        protected override void Dispose (bool disposing) {
            base.Dispose(disposing);
        }
        /// <summary>
        /// Clears the hashing flag, so the next HashCore reapplies the inner pad and the key may be
        /// changed again.
        /// </summary>
        public override void Initialize() {
            hashing = false;
            bufferCount = 0;
            innerHasher.Initialize();
            outerHasher.Initialize();
        }
        /// <summary>
        /// The first call of a message starts innerHasher with the inner pad and allocates a
        /// block-sized buffer. Input is copied into the buffer and each full block is passed on, so
        /// with a 64-byte block and 100 bytes in, 64 are hashed and 36 wait for HashFinal.
        /// </summary>
        protected override void HashCore (byte[] array, int offset, int count) {
            if (!hashing) {
                innerHasher.Initialize();
                innerHasher.TransformBlock(innerPad, 0, blockSize, innerPad, 0);
                buffer = new byte[blockSize];
                hashing = true;
            }
            int chunk;
            for (int i = 0; i < count; i += chunk) {
                chunk = Math.Min(buffer.Length - bufferCount, (count - i));
                Array.Copy (array, offset + i, buffer, bufferCount, chunk);
                bufferCount += chunk;
                if (bufferCount == buffer.Length) {
                    innerHasher.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                    bufferCount = 0;
                }
            }
        }
        /// <summary>
        /// Finishes the inner hash with the buffered bytes, then runs a fresh outer hash over the
        /// outer pad and the inner hash and copies the result into HashValue.
        /// </summary>
        protected override byte[] HashFinal() {
            innerHasher.TransformFinalBlock(buffer, 0, bufferCount);
            bufferCount = 0;
	        byte[] innerHash = CryptoUtil.GetHashValue(innerHasher); 
		
            outerHasher.Initialize();
            outerHasher.TransformBlock(outerPad, 0, blockSize, outerPad, 0);
            outerHasher.TransformFinalBlock(innerHash, 0, innerHash.Length);
            Array.Copy(CryptoUtil.GetHashValue(outerHasher), 0, HashValue, 0, HashSizeValue / 8); 
            return HashValue;
        }
    }

    /// <summary>
    /// Each subclass only fixes the hash name. The parameterless constructor passes a null key,
    /// which ApplyKey turns into an empty key.
    /// </summary>
    internal sealed class HmacMD5 : HmacBase 
    {
        public HmacMD5() : this (null) {}

        public HmacMD5(byte[] key) : base("MD5", key) {}
    }

    internal sealed class HmacRIPEMD160 : HmacBase 
    {
        public HmacRIPEMD160() : this(null) {}
        public HmacRIPEMD160(byte[] key) : base("RIPEMD160", key) {}
	}

    internal sealed class HmacSHA1 : HmacBase 
    {
		public HmacSHA1() : this(null) {}
        public HmacSHA1(byte[] key) : base("SHA1", key) {}
	}

    internal sealed class HmacSHA224 : HmacBase 
    {
		public HmacSHA224() : this(null) {}
        public HmacSHA224(byte[] key) : base("SHA224", key) {}
    }

    internal sealed class HmacSHA256 : HmacBase 
    {
        public HmacSHA256() : this(null) {}
        public HmacSHA256(byte[] key) : base("SHA256", key) {}
	}

    internal sealed class HmacSHA384 : HmacBase 
    {
		public HmacSHA384() : this(null) {}
        public HmacSHA384(byte[] key) : base("SHA384", key) {}
    }

    internal sealed class HmacSHA512 : HmacBase 
    {
		public HmacSHA512() : this(null) {}
        public HmacSHA512(byte[] key) : base("SHA512", key) {}
	}

    /// <summary>
    /// Fixes a 128-bit key and a 64-bit block, defaults to CBC with no padding, and creates
    /// IdeaEncryptor and IdeaDecryptor transforms.
    /// </summary>
    internal class IdeaAlgorithm : CipherBase 
    {
        public IdeaAlgorithm() 
        {
            LegalKeySizesValue = new KeySizes[1];
            LegalKeySizesValue[0] = new KeySizes (128, 128, 0);
			LegalBlockSizesValue = new KeySizes[1];
			LegalBlockSizesValue[0] = new KeySizes (64, 64, 0);
            BlockSizeValue = 64;   
            FeedbackSizeValue = 64; 
            KeySizeValue = 128; 
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }
        public override System.Security.Cryptography.ICryptoTransform CreateDecryptor (byte[] rgbKey, byte[] rgbIV) 
        {
			return new IdeaDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
		}
        public override System.Security.Cryptography.ICryptoTransform CreateEncryptor (byte[] rgbKey, byte[] rgbIV) 
        {
            return new IdeaEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }
        /// <summary>
        /// Both methods draw from CryptoUtil.GenerateRandomBytes with the size divided by 8, which
        /// is 16 for the key and 8 for the IV.
        /// </summary>
        public override void GenerateKey () 
        {
            SetKeyBytes(CryptoUtil.GenerateRandomBytes(KeySizeValue / 8));
        }
		public override void GenerateIV () 
		{
			r(CryptoUtil.GenerateRandomBytes(BlockSizeValue / 8));
		}
        public override void SetKeyBytes(byte[] key) 
        {
			base.SetKeyBytes(key);
        }
    }

	/// <summary>
	/// Expands the key into 52 subkeys once, at construction. Each ProcessBlock call runs the full
	/// cipher in place on df with those subkeys.
	/// </summary>
	internal sealed class IdeaEncryptor : CipherModeBase 
	{
        private ushort[] subkeys = new ushort[52];

		internal IdeaEncryptor (byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
	    {
			IdeaCore.ExpandEncryptionKey(key, subkeys);
			da = true;
			db = true;
		}
		protected override void ProcessBlock () 
		{
			IdeaCore.CipherRounds(df, subkeys);
		}
    }

	internal sealed class IdeaDecryptor : DecryptModeBase 
	{
		internal static Char[] ReservedChars = null;
        private ushort[] subkeys = new ushort[52];

		internal IdeaDecryptor (byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) 
	    {
			// CFB and OFB only run the cipher forward, so they take the encryption schedule. The
			// other modes need the inverted schedule from ComputeDecryptionKey.
			if ((dh == CipherMode.CFB) || (dh == CipherMode.OFB))
				IdeaCore.ExpandEncryptionKey(key, subkeys);
			else
				IdeaCore.ComputeDecryptionKey(key, subkeys);
			da = true;
			db = true;
		}

		protected override void ProcessBlock() 
		{
			IdeaCore.CipherRounds(df, subkeys);
		}
    }

	internal sealed class IdeaCore : IdeaAlgorithm 
	{
        /// <summary>
        /// Reads two bytes as a big-endian word: {0x12, 0x34} gives 0x1234.
        /// </summary>
        private static ushort ReadUInt16 (byte[] data, int offset) 
        {
		    return (ushort)((((ushort)((data[offset]<<8)))&(65280))|((data[offset+1]&(255))));
        }

		private static void WriteUInt16 (ushort value, byte[] data, int offset) 
		{
			data[offset] = (byte)(value >> 8) ;
			data[offset + 1] = (byte)(value) ;
		}

	    /// <summary>
	    /// The first eight subkeys are the key's 16 bytes read as big-endian words. Subkey j of
	    /// each later group of eight is word j+1 of the previous group shifted left 9, joined with
	    /// word j+2 shifted right 7, indices mod 8, which matches rotating the 128-bit key left by
	    /// 25 bits. So subkey 8 uses words 1 and 2, and subkey 15 uses words 0 and 1.
	    /// </summary>
	    internal static void ExpandEncryptionKey(byte[] rgbKey, ushort[] subkeys)
	    {
		    for(int i=0;i<subkeys.Length;i++)
		    {
				if (i < (rgbKey.Length / 2)) 
				{
			    	subkeys[i] = ReadUInt16 (rgbKey, i * 2);
				} else {
		            uint r = subkeys[(i+1)%8!=0?i-7:i-15]&0xffffu;
		            uint a = subkeys[(i+2)%8<2?i-14:i-6]&0xffffu;
					subkeys[i] = (ushort)((((r<<9)|(a>>7)))& 0xffffu );
				}
		    }
	    }

	    /// <summary>
	    /// Reads the encryption subkeys from the start and fills the decryption slots from the end.
	    /// Multiply keys become inverses mod 65537, add keys become negatives mod 65536, and the
	    /// two keys at slots i+4 and i+5 are copied unchanged. Slots 48 to 51 and 0 to 3 keep their
	    /// add keys in order, while the rounds between swap them, because CipherRounds swaps x2 and
	    /// x3 after each round.
	    /// </summary>
	    internal static void ComputeDecryptionKey(byte[] rgbKey, ushort[] subkeys)
	    {
            ushort[] encryptionKeys = new ushort[52];
            ExpandEncryptionKey(rgbKey, encryptionKeys);
		    int index=0;
		    subkeys[48]=MultiplicativeInverse(encryptionKeys[index++]);subkeys[49]=(ushort)(-encryptionKeys[index++]&0xffff);
		    subkeys[50]=(ushort)(-encryptionKeys[index++]&0xffff);subkeys[51]=MultiplicativeInverse(encryptionKeys[index++]);

		    for(int i=42;i>=0;i-=6)
		    {
		      subkeys[i+4]=encryptionKeys[index++];subkeys[i+5]=encryptionKeys[index++];
			  subkeys[i]=MultiplicativeInverse(encryptionKeys[index++]);

			  if (i > 0) {
			      subkeys[i+2]=(ushort)(-encryptionKeys[index++] & 0xffff);
			      subkeys[i+1]=(ushort)(-encryptionKeys[index++] & 0xffff);
			  } else {
			      subkeys[1]=(ushort)(-encryptionKeys[index++] & 0xffff);
			      subkeys[2]=(ushort)(-encryptionKeys[index++] & 0xffff);
			  }
	
			  subkeys[i + 3]=MultiplicativeInverse(encryptionKeys[index++]);
		    }
	    }

	    /// <summary>
	    /// Works in place on 8 bytes read as four big-endian 16-bit words. Eight rounds each take
	    /// six subkeys, 48 in all, and the output step takes subkeys 48 to 51. That step writes x3
	    /// before x2, which undoes the swap made at the end of the eighth round.
	    /// </summary>
	    internal static void CipherRounds(byte[] block, ushort[] subkeys)
	    {
			ushort x1 = ReadUInt16 (block, 0);
			ushort x2 = ReadUInt16(block, 2);
			ushort x3 = ReadUInt16(block, 4);
			ushort x4 = ReadUInt16(block, 6);

	        int index = 0;
			ushort r, t;
	        for(int i=8;i>0;i--)
		    {
				x1 = (ushort) (Multiply(x1,subkeys[index++]));
				x2 = (ushort) (x2+subkeys[index++] & 0xffff);
				x3 = (ushort) (x3+subkeys[index++] & 0xffff);
				x4 = (ushort) (Multiply(x4,subkeys[index++]));
								
				r = (ushort)(x1 ^ x3);
				r = (ushort)(Multiply(r,subkeys[index++]));
				t = (ushort)(r+(x2^x4) & 0xffff);
				t = (ushort)(Multiply(t,subkeys[index++]));
				r = (ushort)(t+r & 0xffff);	
				
				x1 = (ushort)(x1 ^ t);
				x4 = (ushort)(x4 ^ r);
				r=(ushort)(r ^ x2);
				x2 = (ushort)(x3 ^ t);
				x3=r;
		    }

			x1 = Multiply(x1, subkeys[index++]);
			WriteUInt16(x1, block, 0);
			WriteUInt16((ushort)(x3+subkeys[index++]),block,2);
			WriteUInt16((ushort)(x2+subkeys[index++]),block,4);
			x4 = Multiply(x4, subkeys[index]) ;
			WriteUInt16(x4,block,6);
	    }

	    /// <summary>
	    /// Multiplies modulo 65537 with 0 meaning 65536. Subtracting 1 from each operand and adding
	    /// back the cross terms gives the true product in x; the result is the low 16 bits minus
	    /// the high 16, plus 1 when low does not exceed high. Example: 2 × 3 gives x = 6 and
	    /// returns 6. With both operands 0, x is 2^32 and wraps to 0 in a uint; low and high are
	    /// both 0, the equal case adds 1, and 65536² mod 65537 is indeed 1.
	    /// </summary>
	    private static ushort Multiply(ushort b1, ushort b2)
	    {
			b1 = (ushort)(((b1&0xffff) -  1) & 0xffff);
			ushort b2p = (ushort)((b2&0xffff) -  1 & 0xffff);

			uint x = (b1&0xffffu) * (b2p&0xffffu) + (b1&0xffffu) + (b2p&0xffffu) + 1;

			b1 = (ushort)(x & 0xffffu);
		    
		    b2p=(ushort)(x>>16 & 0xffffu);	    
			b1=(ushort)((b1&0xffff) - (b2p&0xffff) + ((b1&0xffff)>(b2p&0xffff) ? 0: 1) & 0xffff);

		    return b1;
	    }

	    /// <summary>
	    /// Runs extended Euclid against 65537, with t1 tracking the coefficient of value; a
	    /// negative result is brought into range by adding 65537. 0 and 1 return unchanged, since 0
	    /// means 65536 and both values are their own inverses. Example: 2 takes two passes, t1
	    /// becomes -32768, and adding 65537 gives 32769, since 2 × 32769 = 65538 ≡ 1.
	    /// </summary>
	    private static ushort MultiplicativeInverse(ushort value)
	    {
		    int x1=0x10001;

		    int y1 = value & 0xffff;
		    int t0=0;
		    int t1 = 1;
		    int q, y;
		    if (y1 <= 1) return value;

		    while(true)
		    {
		        q = x1 % y1;
		        y = (x1 / y1);

		        if (q == 0) 
				{
                    if (t1 < 0) t1 += 0x10001;
		    	    return (ushort)t1;
				}
		        x1 = y1;
		        y1 = q;

		        q = t1;
		        t1 = t0 - y * t1;
		        t0 = q;
		    }
	    }
    }
}
