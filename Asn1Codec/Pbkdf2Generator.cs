using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// PBKDF2 (RFC 8018 section 5.2) with an HMAC pseudo-random function named like "HMACSHA256" or "hmacsha1"
	/// (SHA-3 forms such as "HMACSHA3_512" included).
	/// </summary>
	internal sealed class Pbkdf2Generator
	{
		private string hashName = "SHA1";
		private int keyBits = 256;
		private byte[] salt = new byte[0];
		private int iterations = 1;
		private byte[] password = new byte[0];

		public Pbkdf2Generator()
		{
		}

		/// <summary>
		/// Sets the PRF, e.g. "HMACSHA256"; a bare hash name ("SHA256") means HMAC with that hash.
		/// </summary>
		public void SetHashName(string name)
		{
			hashName = name;
		}

		public void SetKeyBits(int bits)
		{
			keyBits = bits;
		}

		public void SetSalt(byte[] value)
		{
			salt = value == null ? new byte[0] : (byte[])value.Clone();
		}

		public void SetIterations(int count)
		{
			iterations = count;
		}

		public void SetPassword(byte[] value)
		{
			password = value == null ? new byte[0] : (byte[])value.Clone();
		}

		/// <summary>
		/// Derives keyBits / 8 bytes.
		/// </summary>
		public byte[] DeriveKey()
		{
			string digestName = hashName;
			if (digestName.StartsWith("hmac", StringComparison.OrdinalIgnoreCase))
			{
				digestName = digestName.Substring(4).TrimStart('-');
			}
			HashAlgorithm hash = CryptoUtil.CreateHashAlgorithm(digestName);
			int blockLength = GetBlockLength(digestName);
			int hashLength = hash.HashSize / 8;

			byte[] key = password;
			if (key.Length > blockLength)
			{
				key = hash.ComputeHash(key);
			}
			byte[] innerPad = new byte[blockLength];
			byte[] outerPad = new byte[blockLength];
			for (int i = 0; i < blockLength; i++)
			{
				byte k = i < key.Length ? key[i] : (byte)0;
				innerPad[i] = (byte)(k ^ 0x36);
				outerPad[i] = (byte)(k ^ 0x5C);
			}

			int length = keyBits / 8;
			byte[] result = new byte[length];
			byte[] first = new byte[salt.Length + 4];
			Buffer.BlockCopy(salt, 0, first, 0, salt.Length);
			int position = 0;
			for (uint blockIndex = 1; position < length; blockIndex++)
			{
				first[salt.Length] = (byte)(blockIndex >> 24);
				first[salt.Length + 1] = (byte)(blockIndex >> 16);
				first[salt.Length + 2] = (byte)(blockIndex >> 8);
				first[salt.Length + 3] = (byte)blockIndex;
				byte[] u = Hmac(hash, innerPad, outerPad, first);
				byte[] t = (byte[])u.Clone();
				for (int i = 1; i < iterations; i++)
				{
					u = Hmac(hash, innerPad, outerPad, u);
					for (int j = 0; j < hashLength; j++)
					{
						t[j] ^= u[j];
					}
				}
				int take = Math.Min(hashLength, length - position);
				Buffer.BlockCopy(t, 0, result, position, take);
				position += take;
			}
			return result;
		}

		private static byte[] Hmac(HashAlgorithm hash, byte[] innerPad, byte[] outerPad, byte[] message)
		{
			hash.Initialize();
			hash.TransformBlock(innerPad, 0, innerPad.Length, null, 0);
			hash.TransformFinalBlock(message, 0, message.Length);
			byte[] inner = hash.Hash;
			hash.Initialize();
			hash.TransformBlock(outerPad, 0, outerPad.Length, null, 0);
			hash.TransformFinalBlock(inner, 0, inner.Length);
			byte[] outer = hash.Hash;
			hash.Initialize();
			return outer;
		}

		/// <summary>
		/// The HMAC block length of the digest: 64 bytes for MD5, SHA-1, SHA-224 and SHA-256, 128 for SHA-384 and
		/// SHA-512, and the sponge rate for SHA-3.
		/// </summary>
		private static int GetBlockLength(string digestName)
		{
			switch (digestName.Replace("-", "").ToLowerInvariant())
			{
				case "sha384":
				case "sha512":
					return 128;
				case "sha3_224":
					return 144;
				case "sha3_256":
					return 136;
				case "sha3_384":
					return 104;
				case "sha3_512":
					return 72;
				default:
					return 64;
			}
		}
	}
}
