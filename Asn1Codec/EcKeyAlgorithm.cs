using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Asn1Codec
{
	/// <summary>
	/// Elliptic-curve algorithm of the engine ("ecdsa", "ecdh", "eddsa" of the crypto providers), working on a
	/// <see cref="CurveKeyPair"/>: ECDSA and ECDH on the Weierstrass prime curves with the engine's own point
	/// arithmetic (BinaryFieldOps over <see cref="BinaryPolynomial"/>), EdDSA (Ed25519, Ed448) and X25519/X448 with
	/// the RFC 8032/RFC 7748 code of BouncyCastle. ECDSA signatures are r || s (each of the order length) by
	/// default, DER SEQUENCE { r, s } once the signature format is set to 1.
	/// </summary>
	internal sealed class EcKeyAlgorithm : AsymmetricAlgorithm
	{
		/// <summary>id-ecPublicKey.</summary>
		public const string OidEcPublicKey = "1.2.840.10045.2.1";

		private const int KdfRawSecret = 99;

		private CurveKeyPair key;
		private int signatureFormat;
		private bool usePlatformApi;

		public EcKeyAlgorithm()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(160, 521, 1) };
			KeySizeValue = 256;
		}

		public override string KeyExchangeAlgorithm
		{
			get
			{
				return "ECDH";
			}
		}

		public override string SignatureAlgorithm
		{
			get
			{
				return "ECDSA";
			}
		}

		/// <summary>
		/// Records whether the operating system's EC implementation is wanted. The curves are computed by managed
		/// code either way (the runtimes this library targets have no platform EC the engine could reach).
		/// </summary>
		public void SetUsePlatformApi(bool value)
		{
			usePlatformApi = value;
		}

		/// <summary>Same as <see cref="SetUsePlatformApi"/>.</summary>
		public void q(bool value)
		{
			SetUsePlatformApi(value);
		}

		/// <summary>Uses <paramref name="curveKey"/> as the key of the following operations.</summary>
		public void N(CurveKeyPair curveKey)
		{
			key = curveKey;
			if (curveKey != null && curveKey.IsWeierstrassCurve())
				KeySizeValue = Domain.For(curveKey.AlgorithmId).FieldBits;
		}

		/// <summary>Generates a new key pair on the curve <paramref name="algorithmId"/> and uses it.</summary>
		public void h(int algorithmId)
		{
			CurveKeyPair generated = new CurveKeyPair();
			generated.AlgorithmId = algorithmId;
			switch (algorithmId)
			{
				case 3:
					generated.PrivateKey = RandomBytes(Ed25519.SecretKeySize);
					break;
				case 4:
					generated.PrivateKey = RandomBytes(Ed448.SecretKeySize);
					break;
				case 5:
					generated.PrivateKey = RandomBytes(X25519.ScalarSize);
					break;
				case 6:
					generated.PrivateKey = RandomBytes(X448.ScalarSize);
					break;
				default:
					Domain domain = Domain.For(algorithmId);
					generated.SecretKey = CurveKeyPair.NormalizeLength(domain.RandomScalar().F(), domain.FieldBytes);
					break;
			}
			N(generated);
			CompletePublic(generated);
		}

		/// <summary>The key in use as a new <see cref="CurveKeyPair"/>; the private part only when asked.</summary>
		public object I(bool includePrivate)
		{
			if (key == null)
				throw new CryptographicException("No EC key has been set or generated.");
			CurveKeyPair full = new CurveKeyPair();
			full.CopyFrom(key, true);
			CompletePublic(full);
			CurveKeyPair result = new CurveKeyPair();
			result.CopyFrom(full, includePrivate);
			return result;
		}

		/// <summary>Signature format: 1 gives DER-encoded ECDSA signatures, anything else r || s.</summary>
		public void D(int format)
		{
			signatureFormat = format;
		}

		/// <summary>Signs a hash (ECDSA); with an Edwards key the bytes are signed as the message (EdDSA).</summary>
		public byte[] R(byte[] hash)
		{
			CurveKeyPair current = RequireKey();
			if (current.IsEdwardsCurve())
				return SignMessage(current, hash);
			return SignHash(current, hash);
		}

		/// <summary>Signs data: EdDSA over the message for an Edwards key, otherwise the same as <see cref="R"/>.</summary>
		public byte[] p(byte[] data)
		{
			return R(data);
		}

		/// <summary>Verifies a signature of a hash (ECDSA, DER or r || s); EdDSA over the bytes for an Edwards key.</summary>
		public bool P(byte[] hash, byte[] signature)
		{
			CurveKeyPair current = RequireKey();
			if (current.IsEdwardsCurve())
				return VerifyMessage(current, hash, signature);
			return VerifyHash(current, hash, signature);
		}

		/// <summary>Verifies a signature of data: the same as <see cref="P(byte[], byte[])"/>.</summary>
		public bool y(byte[] data, byte[] signature)
		{
			return P(data, signature);
		}

		/// <summary>
		/// Key agreement of the key in use with the public key <paramref name="peer"/>; key derivation 99 returns the
		/// raw shared secret (no other derivation is offered).
		/// </summary>
		public byte[] P(CurveKeyPair peer, int keyDerivation, byte[] hmacKey, byte[] secretPrepend, byte[] secretAppend)
		{
			if (keyDerivation != KdfRawSecret)
				throw new CryptographicException("Unsupported key derivation function: " + keyDerivation + ".");
			CurveKeyPair current = RequireKey();
			return u(current.IsWeierstrassCurve() ? current.SecretKey : current.PrivateKey, peer, false);
		}

		/// <summary>
		/// Raw ECDH/X25519/X448 shared secret of the private key <paramref name="privateKey"/> (scalar of a
		/// Weierstrass key, raw key of a Montgomery key) with the public key <paramref name="peer"/>: the x coordinate
		/// of the shared point in field length (the whole point 0x04 || x || y with <paramref name="fullPoint"/>), or
		/// the RFC 7748 output.
		/// </summary>
		public static byte[] u(byte[] privateKey, CurveKeyPair peer, bool fullPoint)
		{
			if (privateKey == null)
				throw new CryptographicException("Private key is missing.");
			if (peer.IsCurve25519Family())
			{
				byte[] shared = new byte[X25519.PointSize];
				X25519.ScalarMult(privateKey, 0, peer.PublicKey, 0, shared, 0);
				return shared;
			}
			if (peer.IsCurve448Family())
			{
				byte[] shared = new byte[X448.PointSize];
				X448.ScalarMult(privateKey, 0, peer.PublicKey, 0, shared, 0);
				return shared;
			}
			Domain domain = Domain.For(peer.AlgorithmId);
			BigNumber peerX = new BigNumber(1, peer.SignatureR);
			BigNumber peerY = new BigNumber(1, peer.SignatureS);
			if (!IsOnCurve(domain, peerX, peerY))
				throw new CryptographicException("Invalid EC public key: the point is not on the curve.");
			BinaryPolynomial x, y;
			domain.Multiply(domain.Words(peerX), domain.Words(peerY), new BigNumber(1, privateKey), out x, out y);
			if (x.T == 0)
				throw new CryptographicException("Invalid EC public key: the shared point is at infinity.");
			byte[] xBytes = BinaryFieldOps.ToBytesPadded(x, domain.FieldBytes);
			if (!fullPoint)
				return xBytes;
			byte[] yBytes = BinaryFieldOps.ToBytesPadded(y, domain.FieldBytes);
			byte[] point = new byte[1 + 2 * domain.FieldBytes];
			point[0] = 4;
			Array.Copy(xBytes, 0, point, 1, xBytes.Length);
			Array.Copy(yBytes, 0, point, 1 + xBytes.Length, yBytes.Length);
			return point;
		}

		private static bool IsOnCurve(Domain domain, BigNumber x, BigNumber y)
		{
			BigNumber p = new BigNumber(1, BinaryFieldOps.ToBytes(domain.P));
			BigNumber a = new BigNumber(1, BinaryFieldOps.ToBytes(domain.A));
			BigNumber gx = new BigNumber(1, BinaryFieldOps.ToBytes(domain.Gx));
			BigNumber gy = new BigNumber(1, BinaryFieldOps.ToBytes(domain.Gy));
			if (x.eG(p) >= 0 || y.eG(p) >= 0)
				return false;
			BigNumber b = gy.m(gy).G(gx.m(gx).m(gx)).G(a.m(gx)).p(p);
			BigNumber left = y.m(y).p(p);
			BigNumber right = x.m(x).m(x).t(a.m(x)).t(b).p(p);
			return left.Equals(right);
		}

		private CurveKeyPair RequireKey()
		{
			if (key == null)
				throw new CryptographicException("No EC key has been set or generated.");
			return key;
		}

		private static byte[] RandomBytes(int count)
		{
			byte[] data = new byte[count];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
				generator.GetBytes(data);
			return data;
		}

		private static void CompletePublic(CurveKeyPair target)
		{
			if (target.HasPublicKey() || !target.HasPrivateKey())
				return;
			CopyPublicFromPrivate(target);
		}

		private static void CopyPublicFromPrivate(CurveKeyPair target)
		{
			if (!target.HasPrivateKey())
				return;
			switch (target.AlgorithmId)
			{
				case 3:
					target.PublicKey = new byte[Ed25519.PublicKeySize];
					Ed25519.GeneratePublicKey(target.PrivateKey, 0, target.PublicKey, 0);
					return;
				case 4:
					target.PublicKey = new byte[Ed448.PublicKeySize];
					Ed448.GeneratePublicKey(target.PrivateKey, 0, target.PublicKey, 0);
					return;
				case 5:
					target.PublicKey = new byte[X25519.PointSize];
					X25519.ScalarMultBase(target.PrivateKey, 0, target.PublicKey, 0);
					return;
				case 6:
					target.PublicKey = new byte[X448.PointSize];
					X448.ScalarMultBase(target.PrivateKey, 0, target.PublicKey, 0);
					return;
			}
			Domain domain = Domain.For(target.AlgorithmId);
			BinaryPolynomial x, y;
			domain.Multiply(domain.Gx, domain.Gy, new BigNumber(1, target.SecretKey), out x, out y);
			target.SignatureR = BinaryFieldOps.ToBytesPadded(x, domain.FieldBytes);
			target.SignatureS = BinaryFieldOps.ToBytesPadded(y, domain.FieldBytes);
		}

		private static byte[] SignMessage(CurveKeyPair current, byte[] message)
		{
			if (!current.HasPrivateKey())
				throw new CryptographicException("The EdDSA private key is missing.");
			if (current.AlgorithmId == 3)
			{
				byte[] signature = new byte[Ed25519.SignatureSize];
				Ed25519.Sign(current.PrivateKey, 0, message, 0, message.Length, signature, 0);
				return signature;
			}
			if (current.AlgorithmId == 4)
			{
				byte[] signature = new byte[Ed448.SignatureSize];
				Ed448.Sign(current.PrivateKey, 0, new byte[0], message, 0, message.Length, signature, 0);
				return signature;
			}
			throw new CryptographicException("The curve of this key cannot sign.");
		}

		private static bool VerifyMessage(CurveKeyPair current, byte[] message, byte[] signature)
		{
			CurveKeyPair full = current;
			if (!full.HasPublicKey())
			{
				full = new CurveKeyPair();
				full.CopyFrom(current, true);
				CopyPublicFromPrivate(full);
			}
			if (full.AlgorithmId == 3)
			{
				return signature.Length == Ed25519.SignatureSize && full.PublicKey.Length == Ed25519.PublicKeySize
					&& Ed25519.Verify(signature, 0, full.PublicKey, 0, message, 0, message.Length);
			}
			if (full.AlgorithmId == 4)
			{
				return signature.Length == Ed448.SignatureSize && full.PublicKey.Length == Ed448.PublicKeySize
					&& Ed448.Verify(signature, 0, full.PublicKey, 0, new byte[0], message, 0, message.Length);
			}
			throw new CryptographicException("The curve of this key cannot verify signatures.");
		}

		private byte[] SignHash(CurveKeyPair current, byte[] hash)
		{
			if (!current.HasPrivateKey())
				throw new CryptographicException("The ECDSA private key is missing.");
			Domain domain = Domain.For(current.AlgorithmId);
			BigNumber privateScalar = new BigNumber(1, current.SecretKey);
			BigNumber digest = TruncateHash(hash, domain.N);
			BigNumber r, s;
			while (true)
			{
				BigNumber nonce = domain.RandomScalar();
				BinaryPolynomial x, y;
				domain.Multiply(domain.Gx, domain.Gy, nonce, out x, out y);
				r = new BigNumber(1, BinaryFieldOps.ToBytes(x)).p(domain.N);
				if (r.s() == 0)
					continue;
				s = nonce.H(domain.N).m(digest.t(r.m(privateScalar))).p(domain.N);
				if (s.s() != 0)
					break;
			}
			return EncodeSignature(r, s, signatureFormat, domain.OrderBytes);
		}

		private static bool VerifyHash(CurveKeyPair current, byte[] hash, byte[] signature)
		{
			Domain domain = Domain.For(current.AlgorithmId);
			CurveKeyPair full = current;
			if (!full.HasPublicKey())
			{
				full = new CurveKeyPair();
				full.CopyFrom(current, true);
				CopyPublicFromPrivate(full);
			}
			BigNumber r, s;
			if (!DecodeSignature(signature, out r, out s))
				return false;
			if (r.s() <= 0 || s.s() <= 0 || r.eG(domain.N) >= 0 || s.eG(domain.N) >= 0)
				return false;
			BigNumber w = s.H(domain.N);
			BigNumber u1 = TruncateHash(hash, domain.N).m(w).p(domain.N);
			BigNumber u2 = r.m(w).p(domain.N);
			BinaryPolynomial x1, y1, x2, y2;
			domain.Multiply(domain.Gx, domain.Gy, u1, out x1, out y1);
			domain.Multiply(domain.Words(new BigNumber(1, full.SignatureR)), domain.Words(new BigNumber(1, full.SignatureS)), u2, out x2, out y2);
			BinaryPolynomial sumX = new BinaryPolynomial(), sumY = new BinaryPolynomial();
			BinaryFieldOps.PointMultiplyStep(x1, y1, x2, y2, domain.P, domain.A, domain.FieldId, ref sumX, ref sumY);
			if (sumX.T == 0)
				return false;
			return new BigNumber(1, BinaryFieldOps.ToBytes(sumX)).p(domain.N).Equals(r);
		}

		/// <summary>
		/// The leftmost bits of a hash, as many as the (sub)group order of DSA or ECDSA has.
		/// </summary>
		internal static BigNumber TruncateHash(byte[] hash, BigNumber order)
		{
			int bits = order.X();
			if (hash.Length * 8 <= bits)
				return new BigNumber(1, hash);
			int count = (bits + 7) / 8;
			BigNumber e = new BigNumber(1, Slice(hash, 0, count));
			int extra = count * 8 - bits;
			return extra == 0 ? e : e.Divide(BigNumber.d(1L << extra));
		}

		/// <summary>
		/// A DSA or ECDSA signature (r, s): DER SEQUENCE { INTEGER r, INTEGER s } for format 1, else r || s, each of
		/// <paramref name="length"/> bytes.
		/// </summary>
		internal static byte[] EncodeSignature(BigNumber r, BigNumber s, int format, int length)
		{
			if (format == 1)
				return EncodeDer(r, s);
			byte[] result = new byte[2 * length];
			Array.Copy(CurveKeyPair.NormalizeLength(r.F(), length), 0, result, 0, length);
			Array.Copy(CurveKeyPair.NormalizeLength(s.F(), length), 0, result, length, length);
			return result;
		}

		private static byte[] EncodeDer(BigNumber r, BigNumber s)
		{
			byte[] first = r.F();
			byte[] second = s.F();
			byte[] body = new byte[first.Length + second.Length + 2 * 5];
			int length = 0;
			length = PutTagged(body, length, 2, first);
			length = PutTagged(body, length, 2, second);
			byte[] content = new byte[length];
			Array.Copy(body, content, length);
			byte[] result = new byte[length + 5];
			return Trim(result, PutTagged(result, 0, 0x30, content));
		}

		private static int PutTagged(byte[] target, int offset, int tag, byte[] content)
		{
			target[offset++] = (byte) tag;
			if (content.Length < 128)
				target[offset++] = (byte) content.Length;
			else if (content.Length < 256)
			{
				target[offset++] = 0x81;
				target[offset++] = (byte) content.Length;
			}
			else
			{
				target[offset++] = 0x82;
				target[offset++] = (byte) (content.Length >> 8);
				target[offset++] = (byte) content.Length;
			}
			Array.Copy(content, 0, target, offset, content.Length);
			return offset + content.Length;
		}

		private static byte[] Trim(byte[] data, int length)
		{
			byte[] result = new byte[length];
			Array.Copy(data, result, length);
			return result;
		}

		/// <summary>
		/// Reads a DSA or ECDSA signature: DER SEQUENCE { INTEGER r, INTEGER s }, or else r || s split in two halves.
		/// </summary>
		internal static bool DecodeSignature(byte[] signature, out BigNumber r, out BigNumber s)
		{
			r = s = null;
			if (signature == null || signature.Length < 2)
				return false;
			int offset = 0;
			int length;
			if (signature[0] == 0x30 && ReadLength(signature, 1, out offset, out length) && offset + length == signature.Length)
			{
				int contentLength;
				int position = offset;
				if (position < signature.Length && signature[position] == 2 && ReadLength(signature, position + 1, out position, out contentLength) && position + contentLength <= signature.Length && contentLength > 0)
				{
					r = new BigNumber(Slice(signature, position, contentLength));
					position += contentLength;
					if (position < signature.Length && signature[position] == 2 && ReadLength(signature, position + 1, out position, out contentLength) && position + contentLength == signature.Length && contentLength > 0)
					{
						s = new BigNumber(Slice(signature, position, contentLength));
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

		private static bool ReadLength(byte[] data, int offset, out int next, out int length)
		{
			next = offset;
			length = 0;
			if (offset >= data.Length)
				return false;
			int first = data[offset];
			if (first < 128)
			{
				length = first;
				next = offset + 1;
				return true;
			}
			int count = first & 127;
			if (count == 0 || count > 2 || offset + count >= data.Length)
				return false;
			for (int index = 1; index <= count; index++)
				length = (length << 8) | data[offset + index];
			next = offset + 1 + count;
			return true;
		}

		private static byte[] Slice(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}

		/// <summary>Domain parameters of a Weierstrass prime curve in the word form of BinaryFieldOps.</summary>
		private sealed class Domain
		{
			private static readonly Domain[] Known = new Domain[11];
			private static readonly object KnownLock = new object();

			public BinaryPolynomial P;
			public BinaryPolynomial A;
			public BinaryPolynomial Gx;
			public BinaryPolynomial Gy;
			public BigNumber N;
			public int FieldId;
			public int FieldBits;
			public int FieldBytes;
			public int OrderBytes;
			private int words;

			private Domain(string p, string a, string gx, string gy, string n, int fieldId)
			{
				BigNumber prime = new BigNumber(p, 16);
				FieldBits = prime.X();
				FieldBytes = (FieldBits + 7) / 8;
				words = (FieldBits + 31) / 32;
				P = Words(prime);
				A = Words(new BigNumber(a, 16));
				Gx = Words(new BigNumber(gx, 16));
				Gy = Words(new BigNumber(gy, 16));
				N = new BigNumber(n, 16);
				OrderBytes = (N.X() + 7) / 8;
				FieldId = fieldId;
			}

			public static Domain For(int algorithmId)
			{
				if (algorithmId < 0 || algorithmId >= Known.Length)
					throw new CryptographicException("Unsupported elliptic curve.");
				lock (KnownLock)
				{
					if (Known[algorithmId] == null)
						Known[algorithmId] = Create(algorithmId);
					return Known[algorithmId];
				}
			}

			private static Domain Create(int algorithmId)
			{
				switch (algorithmId)
				{
					case 0:
						return new Domain(
							"FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF",
							"FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC",
							"6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296",
							"4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5",
							"FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
							24835);
					case 1:
						return new Domain(
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFF",
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFC",
							"AA87CA22BE8B05378EB1C71EF320AD746E1D3B628BA79B9859F741E082542A385502F25DBF55296C3A545E3872760AB7",
							"3617DE4A96262C6F5D9E98BF9292DC29F8F41DBD289A147CE9DA3113B5F0B8C00A60B1CE1D7E819D7A431D7C90EA0E5F",
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC7634D81F4372DDF581A0DB248B0A77AECEC196ACCC52973",
							24836);
					case 2:
						return new Domain(
							"01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF",
							"01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC",
							"00C6858E06B70404E9CD9E3ECB662395B4429C648139053FB521F828AF606B4D3DBAA14B5E77EFE75928FE1DC127A2FFA8DE3348B3C1856A429BF97E7E31C2E5BD66",
							"011839296A789A3BC0045C8A5FB42C7D1BD998F54449579B446817AFBD17273E662C97EE72995EF42640C550B9013FAD0761353C7086A272C24088BE94769FD16650",
							"01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFA51868783BF2F966B7FCC0148F709A5D03BB5C9B8899C47AEBB6FB71E91386409",
							24837);
					case 7:
						return new Domain(
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFAC73",
							"0",
							"3B4C382CE37AA192A4019E763036F4F5DD4D7EBB",
							"938CF935318FDCED6BC28286531733C3F03C4FEE",
							"0100000000000000000001B8FA16DFAB9ACA16B6B3",
							0);
					case 8:
						return new Domain(
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFEE37",
							"0",
							"DB4FF10EC057E9AE26B07D0280B7F4341DA5D1B1EAE06C7D",
							"9B2F2F6D9C5628A7844163D015BE86344082AA88D95E2F9D",
							"FFFFFFFFFFFFFFFFFFFFFFFE26F2FC170F69466A74DEFD8D",
							0);
					case 9:
						return new Domain(
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFE56D",
							"0",
							"A1455B334DF099DF30FC28A169A467E9E47075A90F7E650EB6B7A45C",
							"7E089FED7FBA344282CAFBD6F7E319F7C0B0BD59E2CA4BDB556D61A5",
							"010000000000000000000000000001DCE8D2EC6184CAF0A971769FB1F7",
							0);
					case 10:
						return new Domain(
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F",
							"0",
							"79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798",
							"483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8",
							"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141",
							0);
					default:
						throw new CryptographicException("Unsupported elliptic curve.");
				}
			}

			/// <summary>A field element (or coordinate) in the word form, padded to the field's word count.</summary>
			public BinaryPolynomial Words(BigNumber value)
			{
				BinaryPolynomial result = new BinaryPolynomial();
				byte[] bytes = CurveKeyPair.NormalizeLength(value.F(), words * 4);
				if (bytes.Length > words * 4)
					throw new CryptographicException("EC value out of range.");
				for (int index = 0; index < words; index++)
				{
					int offset = bytes.Length - 4 * (index + 1);
					result.ud[index] = (uint) ((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);
				}
				result.T = words;
				return result;
			}

			/// <summary>scalar * (x, y) in affine coordinates; x.T == 0 marks the point at infinity.</summary>
			public void Multiply(BinaryPolynomial x, BinaryPolynomial y, BigNumber scalar, out BinaryPolynomial resultX, out BinaryPolynomial resultY)
			{
				BigNumber reduced = scalar.p(N);
				BinaryPolynomial k = new BinaryPolynomial();
				byte[] bytes = reduced.F();
				int count = (bytes.Length + 3) / 4;
				byte[] padded = CurveKeyPair.NormalizeLength(bytes, count * 4);
				for (int index = 0; index < count; index++)
				{
					int offset = padded.Length - 4 * (index + 1);
					k.ud[index] = (uint) ((padded[offset] << 24) | (padded[offset + 1] << 16) | (padded[offset + 2] << 8) | padded[offset + 3]);
				}
				k.T = Math.Max(count, 1);
				resultX = new BinaryPolynomial();
				resultY = new BinaryPolynomial();
				BinaryFieldOps.PointScalarMultiply(x, y, P, A, k, FieldId, ref resultX, ref resultY);
			}

			/// <summary>A uniformly random scalar in 1 .. n - 1.</summary>
			public BigNumber RandomScalar()
			{
				BigNumber limit = N.G(BigNumber.zl);
				while (true)
				{
					BigNumber candidate = new BigNumber(1, RandomBytes(OrderBytes + 8)).p(limit).t(BigNumber.zl);
					if (candidate.s() > 0)
						return candidate;
				}
			}
		}
	}
}
