using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// DSA of the engine's default crypto provider (FIPS 186 signatures on keys given as DSAParameters, any size of
	/// p and q), computed with <see cref="BigNumber"/>. Signatures are r || s (each of the length of q) by default,
	/// DER SEQUENCE { r, s } once the signature format is set to 1; verification takes either form. New keys come
	/// from the framework.
	/// </summary>
	internal sealed class DsaSignatureProvider : AsymmetricAlgorithm
	{
		private DSAParameters parameters;
		private bool hasKey;
		private int signatureFormat;

		public DsaSignatureProvider()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(512, 3072, 64) };
			KeySizeValue = 1024;
		}

		public override string KeyExchangeAlgorithm
		{
			get
			{
				return null;
			}
		}

		public override string SignatureAlgorithm
		{
			get
			{
				return "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
			}
		}

		public void ImportParameters(DSAParameters value)
		{
			if (value.P == null || value.Q == null || value.G == null)
				throw new CryptographicException("DSA key is missing its domain parameters.");
			if (value.Y == null && value.X == null)
				throw new CryptographicException("DSA key has neither a public nor a private value.");
			parameters = value;
			hasKey = true;
			KeySizeValue = new BigNumber(1, value.P).X();
		}

		/// <summary>The key in use (a new one of KeySize bits is generated first when none was set).</summary>
		public DSAParameters ExportParameters(bool includePrivateParameters)
		{
			if (!hasKey)
			{
				using (DSACryptoServiceProvider generator = new DSACryptoServiceProvider(KeySizeValue))
				{
					parameters = generator.ExportParameters(true);
					generator.PersistKeyInCsp = false;
				}
				hasKey = true;
			}
			DSAParameters result = new DSAParameters();
			result.P = parameters.P;
			result.Q = parameters.Q;
			result.G = parameters.G;
			result.Y = parameters.Y ?? PublicValue().F();
			result.J = parameters.J;
			result.Seed = parameters.Seed;
			result.Counter = parameters.Counter;
			if (includePrivateParameters)
			{
				if (parameters.X == null)
					throw new CryptographicException("The DSA key has no private part.");
				result.X = parameters.X;
			}
			return result;
		}

		/// <summary>Signature format: 1 gives DER-encoded signatures, anything else r || s.</summary>
		public void SetSignatureFormat(int format)
		{
			signatureFormat = format;
		}

		/// <summary>Signs a hash (its leftmost bits, as many as q has; the hash name does not change the result).</summary>
		public byte[] SignHashWithAlgorithm(byte[] hash, string hashName)
		{
			if (!hasKey || parameters.X == null)
				throw new CryptographicException("The DSA private key is missing.");
			BigNumber p = new BigNumber(1, parameters.P);
			BigNumber q = new BigNumber(1, parameters.Q);
			BigNumber g = new BigNumber(1, parameters.G);
			BigNumber x = new BigNumber(1, parameters.X);
			BigNumber digest = Truncate(hash, q);
			int qLength = (q.X() + 7) / 8;
			BigNumber r, s;
			byte[] buffer = new byte[qLength + 8];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
			{
				while (true)
				{
					generator.GetBytes(buffer);
					BigNumber k = new BigNumber(1, buffer).p(q.G(BigNumber.zl)).t(BigNumber.zl);
					r = g.j(k, p).p(q);
					if (r.s() == 0)
						continue;
					s = k.H(q).m(digest.t(x.m(r))).p(q);
					if (s.s() != 0)
						break;
				}
			}
			if (signatureFormat == 1)
				return EncodeDer(r, s);
			byte[] result = new byte[2 * qLength];
			Array.Copy(CurveKeyPair.NormalizeLength(r.F(), qLength), 0, result, 0, qLength);
			Array.Copy(CurveKeyPair.NormalizeLength(s.F(), qLength), 0, result, qLength, qLength);
			return result;
		}

		/// <summary>Verifies a signature (DER or r || s) of a hash.</summary>
		public bool VerifyHashWithAlgorithm(byte[] hash, string hashName, byte[] signature)
		{
			if (!hasKey)
				throw new CryptographicException("No DSA key has been imported.");
			BigNumber p = new BigNumber(1, parameters.P);
			BigNumber q = new BigNumber(1, parameters.Q);
			BigNumber g = new BigNumber(1, parameters.G);
			BigNumber y = PublicValue();
			BigNumber r, s;
			if (!DecodeSignature(signature, out r, out s))
				return false;
			if (r.s() <= 0 || s.s() <= 0 || r.eG(q) >= 0 || s.eG(q) >= 0)
				return false;
			BigNumber w = s.H(q);
			BigNumber u1 = Truncate(hash, q).m(w).p(q);
			BigNumber u2 = r.m(w).p(q);
			BigNumber v = g.j(u1, p).m(y.j(u2, p)).p(p).p(q);
			return v.Equals(r);
		}

		private BigNumber PublicValue()
		{
			if (parameters.Y != null)
				return new BigNumber(1, parameters.Y);
			return new BigNumber(1, parameters.G).j(new BigNumber(1, parameters.X), new BigNumber(1, parameters.P));
		}

		private static BigNumber Truncate(byte[] hash, BigNumber q)
		{
			int bits = q.X();
			if (hash.Length * 8 <= bits)
				return new BigNumber(1, hash);
			int count = (bits + 7) / 8;
			byte[] head = new byte[count];
			Array.Copy(hash, head, count);
			BigNumber e = new BigNumber(1, head);
			int extra = count * 8 - bits;
			return extra == 0 ? e : e.Divide(BigNumber.d(1L << extra));
		}

		/// <summary>SEQUENCE { INTEGER r, INTEGER s } (short lengths suffice for the sizes of q).</summary>
		private static byte[] EncodeDer(BigNumber r, BigNumber s)
		{
			byte[] first = r.F();
			byte[] second = s.F();
			int contentLength = first.Length + second.Length + 4;
			byte[] result = new byte[contentLength + 2];
			result[0] = 0x30;
			result[1] = (byte) contentLength;
			result[2] = 2;
			result[3] = (byte) first.Length;
			Array.Copy(first, 0, result, 4, first.Length);
			result[4 + first.Length] = 2;
			result[5 + first.Length] = (byte) second.Length;
			Array.Copy(second, 0, result, 6 + first.Length, second.Length);
			return result;
		}

		/// <summary>Reads SEQUENCE { INTEGER r, INTEGER s }, or else r || s split in two halves.</summary>
		private static bool DecodeSignature(byte[] signature, out BigNumber r, out BigNumber s)
		{
			r = s = null;
			if (signature == null || signature.Length < 2)
				return false;
			if (signature[0] == 0x30 && signature[1] < 128 && signature[1] + 2 == signature.Length)
			{
				int position = 2;
				int length;
				if (position + 2 <= signature.Length && signature[position] == 2 && (length = signature[position + 1]) > 0 && length < 128 && position + 2 + length <= signature.Length)
				{
					r = new BigNumber(Slice(signature, position + 2, length));
					position += 2 + length;
					if (position + 2 <= signature.Length && signature[position] == 2 && (length = signature[position + 1]) > 0 && length < 128 && position + 2 + length == signature.Length)
					{
						s = new BigNumber(Slice(signature, position + 2, length));
						return true;
					}
				}
			}
			if ((signature.Length & 1) != 0)
				return false;
			int half = signature.Length / 2;
			r = new BigNumber(1, Slice(signature, 0, half));
			s = new BigNumber(1, Slice(signature, half, half));
			return true;
		}

		private static byte[] Slice(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}
	}
}
