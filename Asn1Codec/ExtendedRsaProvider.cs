using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// RSA of the engine's default crypto provider: PKCS #1 v1.5 and PSS signatures (with or without a DigestInfo,
	/// any hash the engine knows), PKCS #1 v1.5 and OAEP encryption, on keys given as RSAParameters. The RSA
	/// primitive is done with <see cref="BigNumber"/> (CRT when the key has it); new keys come from the framework.
	/// </summary>
	internal sealed class ExtendedRsaProvider : AsymmetricAlgorithm
	{
		private RSAParameters parameters;
		private bool hasKey;

		public ExtendedRsaProvider()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(384, 16384, 8) };
			KeySizeValue = 2048;
		}

		public override string KeyExchangeAlgorithm
		{
			get
			{
				return "RSA-PKCS1-KeyEx";
			}
		}

		public override string SignatureAlgorithm
		{
			get
			{
				return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
			}
		}

		public void ImportParameters(RSAParameters value)
		{
			if (value.Modulus == null || value.Exponent == null)
				throw new CryptographicException("RSA key is missing the modulus or the public exponent.");
			parameters = value;
			hasKey = true;
			KeySizeValue = new BigNumber(1, value.Modulus).X();
		}

		/// <summary>The key in use (a new one of KeySize bits is generated first when none was set).</summary>
		public RSAParameters ExportParameters(bool includePrivateParameters)
		{
			if (!hasKey)
			{
				using (RSACryptoServiceProvider generator = new RSACryptoServiceProvider(KeySizeValue))
				{
					parameters = generator.ExportParameters(true);
					generator.PersistKeyInCsp = false;
				}
				hasKey = true;
			}
			RSAParameters result = new RSAParameters();
			result.Modulus = parameters.Modulus;
			result.Exponent = parameters.Exponent;
			if (includePrivateParameters)
			{
				if (parameters.D == null)
					throw new CryptographicException("The RSA key has no private part.");
				result.D = parameters.D;
				result.P = parameters.P;
				result.Q = parameters.Q;
				result.DP = parameters.DP;
				result.DQ = parameters.DQ;
				result.InverseQ = parameters.InverseQ;
			}
			return result;
		}

		/// <summary>
		/// Signs a hash: PKCS #1 v1.5 with the DigestInfo of <paramref name="hashName"/> (none for "MD5SHA1" or an
		/// empty name), or PSS with MGF1 over <paramref name="mgfHashName"/> and the given salt length (-1: the hash
		/// length).
		/// </summary>
		public byte[] G(byte[] hash, string hashName, bool usePss, string mgfHashName, int saltLength)
		{
			if (usePss)
				return SignPss(hash, PssHashName(hashName, mgfHashName), PssHashName(mgfHashName, hashName), saltLength);
			return PrivateOperation(EncodePkcs1Signature(hash, DigestInfoPrefix(hashName)));
		}

		/// <summary>Signs a hash without a DigestInfo (PKCS #1 v1.5), or with PSS over <paramref name="mgfHashName"/>.</summary>
		public byte[] l(byte[] hash, bool usePss, string mgfHashName, int saltLength)
		{
			if (usePss)
				return SignPss(hash, PssHashName(null, mgfHashName), PssHashName(mgfHashName, null), saltLength);
			return PrivateOperation(EncodePkcs1Signature(hash, new byte[0]));
		}

		/// <summary>Hashes <paramref name="data"/> with <paramref name="hash"/> and signs it with PKCS #1 v1.5.</summary>
		public byte[] R(byte[] data, HashAlgorithm hash)
		{
			byte[] digest = hash.ComputeHash(data);
			return G(digest, HashNameOf(hash), false, null, -1);
		}

		/// <summary>
		/// Verifies a signature of a hash made by <see cref="G"/> (or by <see cref="l"/> when
		/// <paramref name="useHashName"/> is false). A PSS salt length of -1 accepts any salt length.
		/// </summary>
		public bool q(byte[] hash, string hashName, byte[] signature, bool usePss, string mgfHashName, int saltLength, bool useHashName)
		{
			RequireKey();
			int length = ModulusLength();
			if (signature == null || signature.Length > length)
				return false;
			BigNumber value = new BigNumber(1, signature);
			BigNumber modulus = new BigNumber(1, parameters.Modulus);
			if (value.eG(modulus) >= 0)
				return false;
			byte[] encoded = CurveKeyPair.NormalizeLength(value.j(new BigNumber(1, parameters.Exponent), modulus).F(), length);
			if (usePss)
				return VerifyPss(hash, encoded, PssHashName(useHashName ? hashName : null, mgfHashName), PssHashName(mgfHashName, useHashName ? hashName : null), saltLength);
			byte[] expected = EncodePkcs1Signature(hash, useHashName ? DigestInfoPrefix(hashName) : new byte[0]);
			return FixedTimeEquals(expected, encoded);
		}

		/// <summary>Encrypts with PKCS #1 v1.5 padding, or OAEP (MGF1 and label hash <paramref name="hashName"/>, SHA-1 by default).</summary>
		public byte[] t(byte[] data, bool useOaep, byte[] label, object options, string hashName)
		{
			RequireKey();
			int length = ModulusLength();
			byte[] block = new byte[length];
			if (useOaep)
			{
				HashAlgorithm hash = CryptoUtil.CreateHashAlgorithm(OaepHashName(hashName));
				int hashLength = hash.ComputeHash(new byte[0]).Length;
				if (data.Length > length - 2 * hashLength - 2)
					throw new CryptographicException("Message too long for RSA-OAEP.");
				byte[] labelHash = hash.ComputeHash(label ?? new byte[0]);
				byte[] dataBlock = new byte[length - hashLength - 1];
				Array.Copy(labelHash, dataBlock, hashLength);
				dataBlock[dataBlock.Length - data.Length - 1] = 1;
				Array.Copy(data, 0, dataBlock, dataBlock.Length - data.Length, data.Length);
				byte[] seed = RandomBytes(hashLength, false);
				Xor(dataBlock, Mgf1(hash, seed, dataBlock.Length));
				Xor(seed, Mgf1(hash, dataBlock, hashLength));
				Array.Copy(seed, 0, block, 1, hashLength);
				Array.Copy(dataBlock, 0, block, 1 + hashLength, dataBlock.Length);
			}
			else
			{
				if (data.Length > length - 11)
					throw new CryptographicException("Message too long for RSA PKCS #1 v1.5 encryption.");
				block[1] = 2;
				byte[] padding = RandomBytes(length - data.Length - 3, true);
				Array.Copy(padding, 0, block, 2, padding.Length);
				Array.Copy(data, 0, block, length - data.Length, data.Length);
			}
			BigNumber message = new BigNumber(1, block);
			BigNumber modulus = new BigNumber(1, parameters.Modulus);
			return CurveKeyPair.NormalizeLength(message.j(new BigNumber(1, parameters.Exponent), modulus).F(), length);
		}

		/// <summary>Decrypts what <see cref="t"/> encrypts, with the same padding choice.</summary>
		public byte[] D(byte[] data, bool useOaep, byte[] label, object options, string hashName)
		{
			int length = ModulusLength();
			if (data == null || data.Length > length)
				throw new CryptographicException("Invalid RSA cipher text length.");
			byte[] block = PrivateOperation(data);
			if (useOaep)
			{
				HashAlgorithm hash = CryptoUtil.CreateHashAlgorithm(OaepHashName(hashName));
				int hashLength = hash.ComputeHash(new byte[0]).Length;
				if (length < 2 * hashLength + 2 || block[0] != 0)
					throw new CryptographicException("RSA-OAEP decryption error.");
				byte[] seed = new byte[hashLength];
				byte[] dataBlock = new byte[length - hashLength - 1];
				Array.Copy(block, 1, seed, 0, hashLength);
				Array.Copy(block, 1 + hashLength, dataBlock, 0, dataBlock.Length);
				Xor(seed, Mgf1(hash, dataBlock, hashLength));
				Xor(dataBlock, Mgf1(hash, seed, dataBlock.Length));
				byte[] labelHash = hash.ComputeHash(label ?? new byte[0]);
				for (int index = 0; index < hashLength; index++)
				{
					if (dataBlock[index] != labelHash[index])
						throw new CryptographicException("RSA-OAEP decryption error.");
				}
				int position = hashLength;
				while (position < dataBlock.Length && dataBlock[position] == 0)
					position++;
				if (position >= dataBlock.Length || dataBlock[position] != 1)
					throw new CryptographicException("RSA-OAEP decryption error.");
				position++;
				byte[] message = new byte[dataBlock.Length - position];
				Array.Copy(dataBlock, position, message, 0, message.Length);
				return message;
			}
			if (block[0] != 0 || block[1] != 2)
				throw new CryptographicException("RSA PKCS #1 v1.5 decryption error.");
			int start = 2;
			while (start < length && block[start] != 0)
				start++;
			if (start >= length || start < 10)
				throw new CryptographicException("RSA PKCS #1 v1.5 decryption error.");
			start++;
			byte[] plain = new byte[length - start];
			Array.Copy(block, start, plain, 0, plain.Length);
			return plain;
		}

		private void RequireKey()
		{
			if (!hasKey)
				throw new CryptographicException("No RSA key has been imported.");
		}

		private int ModulusLength()
		{
			return (new BigNumber(1, parameters.Modulus).X() + 7) / 8;
		}

		/// <summary>m^d mod n of a block, as many bytes as the modulus.</summary>
		private byte[] PrivateOperation(byte[] block)
		{
			RequireKey();
			if (parameters.D == null && parameters.P == null)
				throw new CryptographicException("The RSA key has no private part.");
			BigNumber modulus = new BigNumber(1, parameters.Modulus);
			BigNumber input = new BigNumber(1, block);
			if (input.eG(modulus) >= 0)
				throw new CryptographicException("RSA input out of range.");
			BigNumber output;
			if (parameters.P != null && parameters.Q != null && parameters.DP != null && parameters.DQ != null && parameters.InverseQ != null)
			{
				BigNumber p = new BigNumber(1, parameters.P);
				BigNumber q = new BigNumber(1, parameters.Q);
				BigNumber first = input.j(new BigNumber(1, parameters.DP), p);
				BigNumber second = input.j(new BigNumber(1, parameters.DQ), q);
				BigNumber h = first.G(second).m(new BigNumber(1, parameters.InverseQ)).p(p);
				output = second.t(h.m(q));
			}
			else
				output = input.j(new BigNumber(1, parameters.D), modulus);
			return CurveKeyPair.NormalizeLength(output.F(), ModulusLength());
		}

		private byte[] EncodePkcs1Signature(byte[] hash, byte[] prefix)
		{
			int length = ModulusLength();
			int contentLength = prefix.Length + hash.Length;
			if (contentLength > length - 11)
				throw new CryptographicException("The RSA key is too short for this hash.");
			byte[] block = new byte[length];
			block[1] = 1;
			for (int index = 2; index < length - contentLength - 1; index++)
				block[index] = 0xFF;
			Array.Copy(prefix, 0, block, length - contentLength, prefix.Length);
			Array.Copy(hash, 0, block, length - hash.Length, hash.Length);
			return block;
		}

		private byte[] SignPss(byte[] hash, string hashName, string mgfHashName, int saltLength)
		{
			RequireKey();
			HashAlgorithm digest = CryptoUtil.CreateHashAlgorithm(hashName);
			HashAlgorithm maskHash = CryptoUtil.CreateHashAlgorithm(mgfHashName);
			int hashLength = hash.Length;
			if (saltLength < 0)
				saltLength = hashLength;
			int bits = new BigNumber(1, parameters.Modulus).X() - 1;
			int encodedLength = (bits + 7) / 8;
			if (encodedLength < hashLength + saltLength + 2)
				throw new CryptographicException("The RSA key is too short for this PSS encoding.");
			byte[] salt = RandomBytes(saltLength, false);
			byte[] prime = new byte[8 + hashLength + saltLength];
			Array.Copy(hash, 0, prime, 8, hashLength);
			Array.Copy(salt, 0, prime, 8 + hashLength, saltLength);
			byte[] h = digest.ComputeHash(prime);
			byte[] dataBlock = new byte[encodedLength - h.Length - 1];
			dataBlock[dataBlock.Length - saltLength - 1] = 1;
			Array.Copy(salt, 0, dataBlock, dataBlock.Length - saltLength, saltLength);
			Xor(dataBlock, Mgf1(maskHash, h, dataBlock.Length));
			dataBlock[0] &= (byte) (0xFF >> (8 * encodedLength - bits));
			byte[] encoded = new byte[encodedLength];
			Array.Copy(dataBlock, encoded, dataBlock.Length);
			Array.Copy(h, 0, encoded, dataBlock.Length, h.Length);
			encoded[encodedLength - 1] = 0xBC;
			return PrivateOperation(CurveKeyPair.NormalizeLength(encoded, ModulusLength()));
		}

		private bool VerifyPss(byte[] hash, byte[] block, string hashName, string mgfHashName, int saltLength)
		{
			HashAlgorithm digest = CryptoUtil.CreateHashAlgorithm(hashName);
			HashAlgorithm maskHash = CryptoUtil.CreateHashAlgorithm(mgfHashName);
			int hashLength = hash.Length;
			int bits = new BigNumber(1, parameters.Modulus).X() - 1;
			int encodedLength = (bits + 7) / 8;
			byte[] encoded = block;
			if (block.Length > encodedLength)
			{
				if (block[0] != 0)
					return false;
				encoded = new byte[encodedLength];
				Array.Copy(block, block.Length - encodedLength, encoded, 0, encodedLength);
			}
			int digestLength = digest.ComputeHash(new byte[0]).Length;
			if (encodedLength < digestLength + 2 || encoded[encodedLength - 1] != 0xBC)
				return false;
			byte[] dataBlock = new byte[encodedLength - digestLength - 1];
			byte[] h = new byte[digestLength];
			Array.Copy(encoded, dataBlock, dataBlock.Length);
			Array.Copy(encoded, dataBlock.Length, h, 0, digestLength);
			byte topMask = (byte) (0xFF >> (8 * encodedLength - bits));
			if ((dataBlock[0] & ~topMask) != 0)
				return false;
			Xor(dataBlock, Mgf1(maskHash, h, dataBlock.Length));
			dataBlock[0] &= topMask;
			int position = 0;
			while (position < dataBlock.Length && dataBlock[position] == 0)
				position++;
			if (position >= dataBlock.Length || dataBlock[position] != 1)
				return false;
			int foundSalt = dataBlock.Length - position - 1;
			if (saltLength >= 0 && foundSalt != saltLength)
				return false;
			byte[] prime = new byte[8 + hashLength + foundSalt];
			Array.Copy(hash, 0, prime, 8, hashLength);
			Array.Copy(dataBlock, position + 1, prime, 8 + hashLength, foundSalt);
			return FixedTimeEquals(h, digest.ComputeHash(prime));
		}

		private static byte[] Mgf1(HashAlgorithm hash, byte[] seed, int length)
		{
			byte[] mask = new byte[length];
			byte[] input = new byte[seed.Length + 4];
			Array.Copy(seed, input, seed.Length);
			int produced = 0;
			for (uint counter = 0; produced < length; counter++)
			{
				input[seed.Length] = (byte) (counter >> 24);
				input[seed.Length + 1] = (byte) (counter >> 16);
				input[seed.Length + 2] = (byte) (counter >> 8);
				input[seed.Length + 3] = (byte) counter;
				byte[] block = hash.ComputeHash(input);
				int count = Math.Min(block.Length, length - produced);
				Array.Copy(block, 0, mask, produced, count);
				produced += count;
			}
			return mask;
		}

		private static void Xor(byte[] target, byte[] mask)
		{
			for (int index = 0; index < target.Length; index++)
				target[index] ^= mask[index];
		}

		private static bool FixedTimeEquals(byte[] left, byte[] right)
		{
			if (left.Length != right.Length)
				return false;
			int difference = 0;
			for (int index = 0; index < left.Length; index++)
				difference |= left[index] ^ right[index];
			return difference == 0;
		}

		private static byte[] RandomBytes(int count, bool nonZero)
		{
			byte[] data = new byte[count];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
			{
				if (nonZero)
					generator.GetNonZeroBytes(data);
				else
					generator.GetBytes(data);
			}
			return data;
		}

		/// <summary>The first of the two names that is set (a PSS hash falls back on the other one).</summary>
		private static string PssHashName(string preferred, string fallback)
		{
			if (!string.IsNullOrEmpty(preferred))
				return preferred;
			if (!string.IsNullOrEmpty(fallback))
				return fallback;
			throw new CryptographicException("PSS needs a hash algorithm.");
		}

		private static string OaepHashName(string hashName)
		{
			return string.IsNullOrEmpty(hashName) ? "SHA1" : hashName;
		}

		private static string HashNameOf(HashAlgorithm hash)
		{
			if (hash.GetType().Name.IndexOf("md2", StringComparison.OrdinalIgnoreCase) >= 0)
				return "MD2";
			switch (hash.HashSize)
			{
				case 128:
					return "MD5";
				case 160:
					return "SHA1";
				case 224:
					return "SHA224";
				case 256:
					return "SHA256";
				case 384:
					return "SHA384";
				case 512:
					return "SHA512";
				default:
					throw new CryptographicException("Unsupported hash algorithm for RSA signatures.");
			}
		}

		/// <summary>The DER DigestInfo header put in front of a hash of the named algorithm (empty for none).</summary>
		private static byte[] DigestInfoPrefix(string hashName)
		{
			string name = (hashName ?? "").Replace("-", "").ToUpperInvariant();
			switch (name)
			{
				case "":
				case "MD5SHA1":
				case "NONE":
					return new byte[0];
				case "MD2":
					return new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x02, 0x05, 0x00, 0x04, 0x10 };
				case "MD5":
					return new byte[] { 0x30, 0x20, 0x30, 0x0c, 0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x02, 0x05, 0x05, 0x00, 0x04, 0x10 };
				case "SHA1":
					return new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };
				case "SHA224":
					return new byte[] { 0x30, 0x2d, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x04, 0x05, 0x00, 0x04, 0x1c };
				case "SHA256":
					return new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
				case "SHA384":
					return new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 };
				case "SHA512":
					return new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 };
				default:
					throw new CryptographicException("Unsupported hash algorithm for RSA signatures: " + hashName + ".");
			}
		}
	}
}
