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
				using (DSA generator = KeySizeValue > 1024 ? (DSA)new DSACng(KeySizeValue) : new DSACryptoServiceProvider(KeySizeValue))
				{
					parameters = generator.ExportParameters(true);
					DSACryptoServiceProvider csp = generator as DSACryptoServiceProvider;
					if (csp != null)
						csp.PersistKeyInCsp = false;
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
			BigNumber digest = EcKeyAlgorithm.TruncateHash(hash, q);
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
			return EcKeyAlgorithm.EncodeSignature(r, s, signatureFormat, qLength);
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
			if (!EcKeyAlgorithm.DecodeSignature(signature, out r, out s))
				return false;
			if (r.s() <= 0 || s.s() <= 0 || r.eG(q) >= 0 || s.eG(q) >= 0)
				return false;
			BigNumber w = s.H(q);
			BigNumber u1 = EcKeyAlgorithm.TruncateHash(hash, q).m(w).p(q);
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
	}
}
