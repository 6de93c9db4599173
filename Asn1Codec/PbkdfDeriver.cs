using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// The PKCS#12 password-based key derivation (RFC 7292 appendix B.2) used by the pbeWithSHAAnd... schemes of PFX
	/// files: it derives the bag encryption key (ID 1), the IV (ID 2) and the MAC key (ID 3).
	/// </summary>
	internal sealed class PbkdfDeriver
	{
		private const byte KeyMaterial = 1;
		private const byte IvMaterial = 2;
		private const byte MacMaterial = 3;

		private byte[] salt = new byte[0];
		private byte[] password = new byte[0];
		private string hashName = "SHA1";

		public PbkdfDeriver()
		{
		}

		public void SetSalt(byte[] value)
		{
			salt = value == null ? new byte[0] : (byte[])value.Clone();
		}

		public void V(byte[] value)
		{
			SetSalt(value);
		}

		public void SetHashAlgorithm(string name)
		{
			hashName = name;
		}

		public void M(string name)
		{
			SetHashAlgorithm(name);
		}

		/// <summary>
		/// Sets the password, which is used as a big-endian BMPString with a two-byte zero terminator.
		/// An empty password gives no bytes at all; "\0" gives the terminator alone, which is what an empty
		/// password yields by the letter of PKCS#12 (the callers try both forms).
		/// </summary>
		public void SetPassword(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				password = new byte[0];
				return;
			}
			int length = value.Length;
			if (value[length - 1] != '\0')
			{
				length++;
			}
			byte[] bytes = new byte[length * 2];
			for (int i = 0; i < value.Length; i++)
			{
				bytes[i * 2] = (byte)(value[i] >> 8);
				bytes[i * 2 + 1] = (byte)value[i];
			}
			password = bytes;
		}

		public void u(string value)
		{
			SetPassword(value);
		}

		/// <summary>
		/// Derives the encryption key (ID 1).
		/// </summary>
		public byte[] DeriveKey(int iterations, int length)
		{
			return Derive(KeyMaterial, iterations, length);
		}

		public byte[] w(int iterations, int length)
		{
			return DeriveKey(iterations, length);
		}

		/// <summary>
		/// Derives the initialization vector (ID 2).
		/// </summary>
		public byte[] DeriveIV(int iterations, int length)
		{
			return Derive(IvMaterial, iterations, length);
		}

		public byte[] U(int iterations, int length)
		{
			return DeriveIV(iterations, length);
		}

		/// <summary>
		/// Derives the integrity (MAC) key (ID 3).
		/// </summary>
		public byte[] t(int iterations, int length)
		{
			return Derive(MacMaterial, iterations, length);
		}

		private byte[] Derive(byte id, int iterations, int length)
		{
			HashAlgorithm hash = CryptoUtil.CreateHashAlgorithm(hashName);
			int hashLength = hash.HashSize / 8;
			int blockLength = GetBlockLength(hashName);

			byte[] d = new byte[blockLength];
			for (int i = 0; i < blockLength; i++)
			{
				d[i] = id;
			}
			byte[] s = Repeat(salt, blockLength);
			byte[] p = Repeat(password, blockLength);
			byte[] input = new byte[s.Length + p.Length];
			Buffer.BlockCopy(s, 0, input, 0, s.Length);
			Buffer.BlockCopy(p, 0, input, s.Length, p.Length);

			byte[] result = new byte[length];
			byte[] dAndI = new byte[blockLength + input.Length];
			Buffer.BlockCopy(d, 0, dAndI, 0, blockLength);
			byte[] b = new byte[blockLength];
			int position = 0;
			while (position < length)
			{
				Buffer.BlockCopy(input, 0, dAndI, blockLength, input.Length);
				byte[] a = hash.ComputeHash(dAndI);
				for (int r = 1; r < iterations; r++)
				{
					a = hash.ComputeHash(a);
				}
				int take = Math.Min(hashLength, length - position);
				Buffer.BlockCopy(a, 0, result, position, take);
				position += take;
				if (position >= length)
				{
					break;
				}
				for (int i = 0; i < blockLength; i++)
				{
					b[i] = a[i % hashLength];
				}
				for (int j = 0; j < input.Length; j += blockLength)
				{
					// I_j = (I_j + B + 1) mod 2^(8v), big-endian.
					int carry = 1;
					for (int k = blockLength - 1; k >= 0; k--)
					{
						int sum = input[j + k] + b[k] + carry;
						input[j + k] = (byte)sum;
						carry = sum >> 8;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Concatenates copies of the value up to the next multiple of the block length (nothing for an empty value).
		/// </summary>
		private static byte[] Repeat(byte[] value, int blockLength)
		{
			if (value.Length == 0)
			{
				return new byte[0];
			}
			int length = blockLength * ((value.Length + blockLength - 1) / blockLength);
			byte[] result = new byte[length];
			for (int i = 0; i < length; i++)
			{
				result[i] = value[i % value.Length];
			}
			return result;
		}

		private static int GetBlockLength(string name)
		{
			string normalized = name.Replace("-", "").ToLowerInvariant();
			if (normalized == "sha384" || normalized == "sha512")
			{
				return 128;
			}
			return 64;
		}
	}
}
