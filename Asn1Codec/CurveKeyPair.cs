using System;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Key material of an elliptic-curve key, as the engine passes it around (the "EC parameters" of a key store).
	/// <see cref="AlgorithmId"/> names the curve: 0 P-256, 1 P-384, 2 P-521, 7 secp160k1, 8 secp192k1,
	/// 9 secp224k1, 10 secp256k1 (Weierstrass curves), 3 Ed25519, 4 Ed448, 5 X25519, 6 X448 (Edwards and
	/// Montgomery curves). A Weierstrass key keeps its public point in <see cref="SignatureR"/> (x) and
	/// <see cref="SignatureS"/> (y), unsigned big-endian of the field length, and its private scalar in
	/// <see cref="SecretKey"/>; an Edwards/Montgomery key keeps the raw RFC 8032/RFC 7748 strings in
	/// <see cref="PublicKey"/> and <see cref="PrivateKey"/>.
	/// </summary>
	internal sealed class CurveKeyPair
	{
		public const string OidPrime256v1 = "1.2.840.10045.3.1.7";
		public const string OidSecp384r1 = "1.3.132.0.34";
		public const string OidSecp521r1 = "1.3.132.0.35";
		public const string OidSecp256k1 = "1.3.132.0.10";
		/// <summary>secp224k1.</summary>
		public const string OidCurve32 = "1.3.132.0.32";
		/// <summary>secp192k1.</summary>
		public const string OidCurve31 = "1.3.132.0.31";
		/// <summary>secp160k1.</summary>
		public const string OidCurve9 = "1.3.132.0.9";
		public const string OidX25519 = "1.3.101.110";
		public const string OidX448 = "1.3.101.111";
		public const string OidEd25519 = "1.3.101.112";
		public const string OidEd448 = "1.3.101.113";

		/// <summary>The curve code (see the class summary).</summary>
		public int AlgorithmId;

		/// <summary>A name or comment carried with the key.</summary>
		public string Curve;

		/// <summary>x coordinate of the public point of a Weierstrass key.</summary>
		public byte[] SignatureR;

		/// <summary>y coordinate of the public point of a Weierstrass key.</summary>
		public byte[] SignatureS;

		/// <summary>Private scalar of a Weierstrass key.</summary>
		public byte[] SecretKey;

		/// <summary>Raw private key of an Edwards/Montgomery key.</summary>
		public byte[] PrivateKey;

		/// <summary>Raw public key of an Edwards/Montgomery key.</summary>
		public byte[] PublicKey;

		/// <summary>The object identifier of a curve code, or "" for an unknown code.</summary>
		public static string GetOidFromAlgorithmId(int algorithmId)
		{
			switch (algorithmId)
			{
				case 0:
					return OidPrime256v1;
				case 1:
					return OidSecp384r1;
				case 2:
					return OidSecp521r1;
				case 3:
					return OidEd25519;
				case 4:
					return OidEd448;
				case 5:
					return OidX25519;
				case 6:
					return OidX448;
				case 7:
					return OidCurve9;
				case 8:
					return OidCurve31;
				case 9:
					return OidCurve32;
				case 10:
					return OidSecp256k1;
				default:
					return "";
			}
		}

		/// <summary>The curve code of an object identifier, or -1 for an unknown one.</summary>
		public static int AlgorithmIdFromOid(string oid)
		{
			for (int algorithmId = 0; algorithmId <= 10; algorithmId++)
			{
				if (GetOidFromAlgorithmId(algorithmId).Equals(oid))
					return algorithmId;
			}
			return -1;
		}

		/// <summary>
		/// Byte length of the keys of a curve: the field length of a Weierstrass curve, the raw key length of an
		/// Edwards/Montgomery curve; 0 for an unknown code.
		/// </summary>
		public static int GetByteLengthFor(int algorithmId)
		{
			switch (algorithmId)
			{
				case 0:
				case 3:
				case 5:
				case 10:
					return 32;
				case 1:
					return 48;
				case 2:
					return 66;
				case 4:
					return 57;
				case 6:
					return 56;
				case 7:
					return 20;
				case 8:
					return 24;
				case 9:
					return 28;
				default:
					return 0;
			}
		}

		/// <summary>
		/// An unsigned big-endian number brought to <paramref name="length"/> bytes: zeros are put in front of a
		/// shorter one and leading zero bytes are taken off a longer one. Null stays null.
		/// </summary>
		public static byte[] NormalizeLength(byte[] value, int length)
		{
			if (value == null || value.Length == length)
				return value;
			if (value.Length < length)
			{
				byte[] padded = new byte[length];
				Array.Copy(value, 0, padded, length - value.Length, value.Length);
				return padded;
			}
			int start = 0;
			while (value.Length - start > length && value[start] == 0)
				start++;
			byte[] trimmed = new byte[value.Length - start];
			Array.Copy(value, start, trimmed, 0, trimmed.Length);
			return trimmed;
		}

		public string GetAlgorithmOid()
		{
			return GetOidFromAlgorithmId(AlgorithmId);
		}

		public void SetAlgorithmOid(string oid)
		{
			AlgorithmId = AlgorithmIdFromOid(oid);
		}

		public int GetCurveCode()
		{
			return AlgorithmId;
		}

		public int GetKeyByteLength()
		{
			return GetByteLengthFor(AlgorithmId);
		}

		/// <summary>Ed25519, Ed448, X25519 or X448: keys kept as raw strings.</summary>
		public bool IsEdwardsCurve()
		{
			return AlgorithmId >= 3 && AlgorithmId <= 6;
		}

		/// <summary>A short Weierstrass prime curve (P-256, P-384, P-521, secp160k1 .. secp256k1).</summary>
		public bool IsWeierstrassCurve()
		{
			return (AlgorithmId >= 0 && AlgorithmId <= 2) || (AlgorithmId >= 7 && AlgorithmId <= 10);
		}

		public bool IsCurve25519Family()
		{
			return AlgorithmId == 3 || AlgorithmId == 5;
		}

		public bool IsCurve448Family()
		{
			return AlgorithmId == 4 || AlgorithmId == 6;
		}

		public bool HasPublicKey()
		{
			if (IsEdwardsCurve())
				return PublicKey != null && PublicKey.Length > 0;
			return SignatureR != null && SignatureR.Length > 0 && SignatureS != null && SignatureS.Length > 0;
		}

		public bool HasPrivateKey()
		{
			if (IsEdwardsCurve())
				return PrivateKey != null && PrivateKey.Length > 0;
			return SecretKey != null && SecretKey.Length > 0;
		}

		/// <summary>
		/// Reads an encoded public point (SEC 1: 0x04 || x || y) into <see cref="SignatureR"/> and
		/// <see cref="SignatureS"/>.
		/// </summary>
		public void ImportSignature(byte[] encoded)
		{
			if (encoded == null || encoded.Length < 3)
				throw new CryptographicException("Invalid EC point.");
			if (encoded[0] != 4 || (encoded.Length & 1) == 0)
				throw new CryptographicException("Unsupported EC point encoding (only uncompressed points are supported).");
			int length = (encoded.Length - 1) / 2;
			SignatureR = new byte[length];
			SignatureS = new byte[length];
			Array.Copy(encoded, 1, SignatureR, 0, length);
			Array.Copy(encoded, 1 + length, SignatureS, 0, length);
		}

		/// <summary>
		/// The public point in SEC 1 form: 0x04 || x || y, or with <paramref name="compressed"/> 0x02/0x03 (the
		/// parity of y) || x; coordinates have the field length of the curve.
		/// </summary>
		public byte[] EncodeSignature(bool compressed)
		{
			int length = GetKeyByteLength();
			if (length == 0)
				length = Math.Max(SignatureR.Length, SignatureS.Length);
			byte[] x = NormalizeLength(SignatureR, length);
			byte[] y = NormalizeLength(SignatureS, length);
			if (compressed)
			{
				byte[] shortForm = new byte[1 + x.Length];
				shortForm[0] = (byte) (2 + (y[y.Length - 1] & 1));
				Array.Copy(x, 0, shortForm, 1, x.Length);
				return shortForm;
			}
			byte[] longForm = new byte[1 + x.Length + y.Length];
			longForm[0] = 4;
			Array.Copy(x, 0, longForm, 1, x.Length);
			Array.Copy(y, 0, longForm, 1 + x.Length, y.Length);
			return longForm;
		}

		/// <summary>Computes the public part of the key from its private part.</summary>
		public void DerivePublicKey()
		{
			EcKeyAlgorithm algorithm = new EcKeyAlgorithm();
			algorithm.N(this);
			CurveKeyPair full = (CurveKeyPair) algorithm.I(true);
			SignatureR = full.SignatureR;
			SignatureS = full.SignatureS;
			PublicKey = full.PublicKey;
		}

		/// <summary>Copies the curve and public part of <paramref name="other"/>, and its private part when asked.</summary>
		public void CopyFrom(CurveKeyPair other, bool includePrivate)
		{
			AlgorithmId = other.AlgorithmId;
			Curve = other.Curve;
			SignatureR = other.SignatureR;
			SignatureS = other.SignatureS;
			PublicKey = other.PublicKey;
			if (includePrivate)
			{
				SecretKey = other.SecretKey;
				PrivateKey = other.PrivateKey;
			}
			else
			{
				SecretKey = null;
				PrivateKey = null;
			}
		}
	}
}
