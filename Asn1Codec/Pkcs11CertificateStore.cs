/*
 * Reads and writes key and certificate material and turns raw key values into key objects.
 * KeyRecord walks a BER-encoded structure into fields. Pkcs11CertificateStore turns a text store
 * into an attribute table and a key container, and back again; the text is a library-path line
 * followed by an armored block of 14 BER elements. The KeyData classes check raw RSA, DSA, EC and
 * EdDSA values and build key objects from them, using KeyType codes 1 to 4 for those algorithms,
 * the same codes KeyStoreContainer uses to choose which parameter slot it checks and exports. Most
 * failures surface as ErrorCodeException: 202 for the store, 280 for bad key data and 288 for
 * exports from the wrong key type.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace Asn1Codec
{
	/// <summary>
	/// Fields filled by Parse from one BER structure. KeyBlobs and Labels grow in step, so index n
	/// of each comes from the same entry. A second Parse call appends to both lists instead of
	/// replacing them.
	/// </summary>
	internal sealed class KeyRecord
	{
		public int Version;
		public string Label;
		public string Alias;
		public string Subject;
		public string Issuer;
		public byte[] Fingerprint;
		public byte[] Payload;
		public ObjectList KeyBlobs = new ObjectList();
		public ObjectList Labels = new ObjectList();

		/// <summary>
		/// Reads the body's children in order with a running index. Each optional element is
		/// detected by peeking at the current child's tag, and the index only advances when that
		/// element is consumed, so later elements shift position when optional ones are absent.
		/// Example: with no version INTEGER, the algorithm sits at child 0 instead of child 1.
		/// </summary>
		public void Parse(byte[] data)
		{
			BerStream root = new BerStream(data);
			root.ParseTree();
			BerStream body = root.GetChild(0);
			// Fingerprint keeps the whole body buffer as GetBuffer returns it, taken before any
			// field is read from it.
			Fingerprint = body.GetBuffer();
			int index = 0;
			// Tag 2 is the ASN.1 INTEGER tag; without it Version stays 0.
			if (body.GetChild(index).GetTag() == 2)
			{
				Version = body.GetChild(index++).ReadIntegerAt(0);
			}
			EmptyDigestParameters algorithm = new EmptyDigestParameters();
			algorithm.Decode(body.GetChild(index++).GetBuffer(), 0);
			Label = algorithm.Algorithm.ObjectId;
			RdnSequence name = new RdnSequence();
			name.DecodeFully(body.GetChild(index++).GetBuffer());
			// Alias holds the name as text, formatted first and then normalized.
			Alias = AsnKeyEncoder.NormalizeDistinguishedName(AsnKeyEncoder.FormatDistinguishedName(name));
			Asn1UtcTime firstTime = new Asn1UtcTime();
			firstTime.DecodeFully(body.GetChild(index++).GetBuffer());
			// Subject receives the date string parsed from the first time element.
			this.Subject = firstTime.ParseDate();
			// Tag 23 is UTCTime; the second time is optional, and Issuer stays null when it is
			// absent.
			if (body.GetChild(index).GetTag() == 23)
			{
				Asn1UtcTime secondTime = new Asn1UtcTime();
				secondTime.DecodeFully(body.GetChild(index++).GetBuffer());
				this.Issuer = secondTime.ParseDate();
			}
			// Tag 48 is a constructed SEQUENCE, taken as the entry list. In each entry, child 0's
			// value goes to KeyBlobs and child 1's time goes to Labels.
			if (body.GetChild(index).GetTag() == 48)
			{
				BerStream entries = body.GetChild(index++);
				for (int n = 0; n < entries.GetChildCount(); n++)
				{
					BerStream entry = entries.GetChild(n);
					byte[] serial = entry.GetChild(0).ReadValueAt(0);
					this.KeyBlobs.Add(serial);
					// The time's raw value bytes pass through TextUtil.kc before Asn1UtcTime gets
					// them.
					Asn1UtcTime entryTime = new Asn1UtcTime(TextUtil.kc(entry.GetChild(1).ReadValueAt(0)));
					string date = entryTime.ParseDate();
					this.Labels.Add(date);
					if (entry.GetChildCount() > 2)
					{
						entry.GetChild(2).ReadValueAt(0);
					}
				}
			}
			// Tag 160 is context-specific [0], constructed.
			if (body.GetChild(index).GetTag() == 160)
			{
				body.GetChild(index++).ReadValueAt(0);
			}
			root.GetChild(1).ReadValueAt(0);
			// Payload is the bit string in the third top-level element, so the root needs at least
			// three children.
			Payload = root.GetChild(2).ReadBitString();
		}
	}

    /// <summary>
    /// Attributes is the one table that Load fills and ExportStore reads. After Load, KeyContainer
    /// holds a reference to this same Hashtable.
    /// </summary>
    internal sealed class Pkcs11CertificateStore
	{
		public CertificateWrapper Certificate = null;
		public KeyStoreContainer KeyContainer = null;
		public Hashtable Attributes = new Hashtable();

		/// <summary>
		/// Input format: the first line is the library path, and the rest contains a SECURITY KEY
		/// block whose decoded BER has exactly 14 children, read by position 0 to 13. Any
		/// exception, including the 202 errors raised inside, is rewrapped as a 202 error whose
		/// message begins with "Failed to parse PKCS11 certificate:".
		/// </summary>
		public void Load(string data, string password)
		{
			try
			{
				// CRLF is replaced before a lone CR; the other order would turn each CRLF into two
				// LFs. After this step a single IndexOf on LF finds the end of the first line
				// whatever line endings the text used.
				data = data.Replace("\r\n", "\n").Replace("\r", "\n");
				int lineEnd = data.IndexOf("\n", StringComparison.Ordinal);
				// Text with no line break at all has no library-path line.
				if (lineEnd < 0)
				{
					throw new ErrorCodeException(202, "Invalid PKCS#11 certificate store: PKCS#11 Cryptoki library missed.");
				}
				string libraryPath = TextUtil.l(data, 0, lineEnd);
				string body = TextUtil.l(data, lineEnd + 1, data.Length);
				byte[] encoded = AsnKeyEncoder.FindBlockBytes(body, "SECURITY KEY");
				BerStream stream = new BerStream(encoded);
				stream.ParseTree();
				// The element count is fixed at 14. The indexes below, and the write order in
				// ExportStore, both depend on it.
				if (stream.GetChildCount() != 14)
				{
					throw new ErrorCodeException(202, "Invalid PKCS#11 certificate store");
				}
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_DLL_PATH", libraryPath);
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_SLOT_ID", stream.GetChild(0).ReadInteger());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_SLOT_DESC", stream.GetChild(1).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_MANUFACTURER_ID", stream.GetChild(2).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_HARDWARE_VERSION", stream.GetChild(3).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_FIRMWARE_VERSION", stream.GetChild(4).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_TOKEN_LABEL", stream.GetChild(5).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_TOKEN_MANUFACTURER_ID", stream.GetChild(6).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_TOKEN_MODEL", stream.GetChild(7).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_SERIAL_NUMBER", stream.GetChild(8).ReadContent());
				// Child 9 is kept as a string; below, it decides whether a certificate or a bare
				// key is loaded.
				string publicKeyPem = TextUtil.kV(stream.GetChild(9).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_PUBLIC_KEY_PEM", publicKeyPem);
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_KEY_ID", stream.GetChild(10).ReadContent());
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_CERT_NAME", TextUtil.kU(stream.GetChild(11).ReadContent()));
				// The two handle children are stored as ulong values built from their content
				// through TextUtil.kV and TextUtil.kw; ExportStore casts them back to ulong.
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_PRIVATE_KEY_HANDLE", (ulong)TextUtil.kw(TextUtil.kV(stream.GetChild(12).ReadContent())));
				NetworkHelper.SetDictionaryValue(Attributes, "PKCS11_PUBLIC_KEY_HANDLE", (ulong)TextUtil.kw(TextUtil.kV(stream.GetChild(13).ReadContent())));
				// Text starting with a certificate header is loaded as a certificate, and the
				// certificate's public key holder becomes the container. Any other text is
				// imported as key text into a new container.
				if (publicKeyPem.StartsWith("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
				{
					Certificate = new CertificateWrapper(TextUtil.C(TextUtil.kH(publicKeyPem), "CERTIFICATE"));
					KeyContainer = Certificate.PublicKeyHolder;
				}
				else
				{
					KeyContainer = new KeyStoreContainer();
					AsnKeyEncoder.ImportKeyText(KeyContainer, publicKeyPem);
				}
				// The container gets this same table, not a copy. A later Reset or SetKeyName on
				// the container therefore changes this store's attributes too.
				KeyContainer.Attributes = Attributes;
			}
			catch (Exception ex)
			{
				throw new ErrorCodeException(202, "Failed to parse PKCS11 certificate: " + ErrorCodeException.GetFullMessage(ex));
			}
		}

		/// <summary>
		/// Writes the attributes back in the same 14-position order that Load reads them. Each
		/// value is cast to the type being written, so the table must hold those types: a boxed int
		/// for the slot id, byte arrays for the octet fields, strings for the PEM and certificate
		/// name, and ulong for the handles.
		/// </summary>
		public string ExportStore(string password)
		{
			string libraryPath = (string)NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_DLL_PATH");
			BerStream stream = new BerStream();
			stream.BeginSequence();
			stream.WriteInteger((int)NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_SLOT_ID"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_SLOT_DESC"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_MANUFACTURER_ID"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_HARDWARE_VERSION"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_FIRMWARE_VERSION"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_TOKEN_LABEL"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_TOKEN_MANUFACTURER_ID"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_TOKEN_MODEL"));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_SERIAL_NUMBER"));
			stream.WriteOctetString(TextUtil.kN((string)NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_PUBLIC_KEY_PEM")));
			stream.WriteOctetString((byte[])NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_KEY_ID"));
			stream.WriteOctetString(TextUtil.kN((string)NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_CERT_NAME")));
			stream.WriteOctetString(TextUtil.kN(((ulong)NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_PRIVATE_KEY_HANDLE")).ToString()));
			stream.WriteOctetString(TextUtil.kN(((ulong)NetworkHelper.GetDictionaryValue(Attributes, "PKCS11_PUBLIC_KEY_HANDLE")).ToString()));
			stream.EndSequence();
			// The result has the shape Load expects: the library-path line, then the encoded BER
			// passed through TextUtil.U between SECURITY KEY header and footer lines.
			return 
				libraryPath 
				+ "\n-----BEGIN SECURITY KEY-----\n" 
				+ TextUtil.U(stream.GetEncoded()) 
				+ "\n-----END SECURITY KEY-----";
		}
	}

    /// <summary>
    /// Each subclass sets KeyType in its constructor (EdDSA does so in Initialize instead) and
    /// fills PrivateKey and PublicKey in Initialize. Both key objects stay null until then.
    /// </summary>
    internal abstract class KeyDataBase
	{
		protected internal IPrivateKey PrivateKey = null;
		protected internal IPublicKey PublicKey = null;
		protected internal int KeyType = 0;

		public IPrivateKey GetPrivateKey()
		{
			return PrivateKey;
		}

		public IPublicKey GetPublicKey()
		{
			return PublicKey;
		}

		public int GetKeyType()
		{
			return KeyType;
		}

		/// <summary>
		/// A null or empty provider picks the factory by algorithm name alone; otherwise the
		/// provider string is passed as the second argument.
		/// </summary>
		protected internal static AlgorithmKeyFactory CreateProvider(string algorithm, string provider)
		{
			if (provider == null || provider.Length <= 0)
			{
				return AlgorithmKeyFactory.ForAlgorithm(algorithm);
			}
			return AlgorithmKeyFactory.ForAlgorithmAndParam(algorithm, provider);
		}

		public abstract int GetKeySize();
	}

    /// <summary>
    /// KeyType 1. Callers set the BigNumber fields and then call Initialize; until then
    /// GetPrivateKey and GetPublicKey return null.
    /// </summary>
    internal sealed class RsaKeyData : KeyDataBase
	{
		public BigNumber Modulus = null;
		public BigNumber PublicExponent = null;
		public BigNumber PrivateExponent = null;
		public BigNumber PrimeP = null;
		public BigNumber PrimeQ = null;
		public BigNumber Exponent1 = null;
		public BigNumber Exponent2 = null;
		public BigNumber Coefficient = null;

		public RsaKeyData()
		{
			KeyType = 1;
		}

		public void Initialize(string provider)
		{
			if (Modulus == null)
			{
				string message = "RSA key data contained no modulus.";
				throw new ErrorCodeException(280, message);
			}
			// Either exponent is enough: PublicExponent alone yields only a public key, and
			// PrivateExponent alone yields only a private key.
			if (PublicExponent == null && PrivateExponent == null)
			{
				string message = "RSA key data contained no public or private values.";
				throw new ErrorCodeException(280, message);
			}
			try
			{
				AlgorithmKeyFactory factory = CreateProvider("RSA", provider);
				if (PublicExponent != null)
				{
					PublicKey = factory.CreatePublicKey(new RsaPublicKeySpec(Modulus, PublicExponent));
				}
				if (PrivateExponent != null)
				{
					// The CRT form needs the public exponent and both primes. Any missing
					// Exponent1, Exponent2 or Coefficient is derived from the exponents and primes
					// and stored back into its field, so later reads see the derived values.
					if (PublicExponent != null && PrimeP != null && PrimeQ != null)
					{
						if (Exponent1 == null)
						{
							Exponent1 = PrivateExponent.p(PrimeP.G(BigNumber.zl));
						}
						if (Exponent2 == null)
						{
							Exponent2 = PrivateExponent.p(PrimeQ.G(BigNumber.zl));
						}
						if (Coefficient == null)
						{
							Coefficient = PrimeQ.H(PrimeP);
						}
						PrivateKey = factory.CreatePrivateKey(new RsaPrivateCrtKeySpec(Modulus, PublicExponent, PrivateExponent, PrimeP, PrimeQ, Exponent1, Exponent2, Coefficient));
					}
					else
					{
						// Without the public exponent or either prime, the private key is built
						// from the modulus and private exponent alone.
						PrivateKey = factory.CreatePrivateKey(new RsaPrivateKeySpec(Modulus, PrivateExponent));
					}
				}
			}
			catch (Exception)
			{
				string message = "Could not validate RSA key data.";
				throw new ErrorCodeException(280, message);
			}
		}

		/// <summary>
		/// Returns 0 when no modulus is set; otherwise the size comes from Modulus.X().
		/// </summary>
		public override int GetKeySize()
		{
			if (Modulus != null)
			{
				return Modulus.X();
			}
			return 0;
		}
	}

    /// <summary>
    /// KeyType 2. PrivateKey2 and PublicKey2 hold the raw values, while the inherited PrivateKey
    /// and PublicKey hold the key objects built from them.
    /// </summary>
    internal sealed class DsaKeyData : KeyDataBase
	{
		public BigNumber PrivateKey2 = null;
		public BigNumber P = null;
		public BigNumber Q = null;
		public BigNumber G = null;
		public BigNumber PublicKey2 = null;

		public DsaKeyData()
		{
			KeyType = 2;
		}

		public void Initialize(string provider)
		{
			// P, Q and G are all required before either key value is looked at.
			if (P == null || Q == null || G == null)
			{
				string message = "DSA key data is missing one or more parameters.";
				throw new ErrorCodeException(280, message);
			}
			if (PublicKey2 == null && PrivateKey2 == null)
			{
				string message = "DSA key data contained no public or private values.";
				throw new ErrorCodeException(280, message);
			}
			// A missing public value is computed from G, the private value and P before the
			// factory is used. This step sits outside the try, so an error here does not become
			// error 280.
			if (PublicKey2 == null)
			{
				PublicKey2 = G.j(PrivateKey2, P);
			}
			try
			{
				AlgorithmKeyFactory factory = CreateProvider("DSA", provider);
				// A public key is built whenever a public value exists, including one derived just
				// above.
				if (PublicKey2 != null)
				{
					PublicKey = factory.CreatePublicKey(new DsaPublicKeySpec(PublicKey2, P, Q, G));
				}
				if (PrivateKey2 != null)
				{
					PrivateKey = factory.CreatePrivateKey(new DsaPrivateKeySpec(PrivateKey2, P, Q, G));
				}
			}
			catch (Exception)
			{
				string message = "Could not validate DSA key data.";
				throw new ErrorCodeException(280, message);
			}
		}

		/// <summary>
		/// Key size comes from P, not from the key values; it is 0 when P is unset.
		/// </summary>
		public override int GetKeySize()
		{
			if (P != null)
			{
				return P.X();
			}
			return 0;
		}
	}

    /// <summary>
    /// KeyType becomes 4 only inside Initialize, so an instance made with the empty constructor
    /// reports 0 until Initialize runs.
    /// </summary>
    internal sealed class EdDsaKeyData : KeyDataBase
	{
		public int AlgorithmId;
		public byte[] PublicData;
		public byte[] PrivateData;
		public string Curve;

		public EdDsaKeyData()
		{
		}

		/// <summary>
		/// Runs Initialize at once, so bad input fails during construction.
		/// </summary>
		public EdDsaKeyData(int algorithmId, byte[] publicData, byte[] privateData, string curve, string provider)
		{
			AlgorithmId = algorithmId;
			PublicData = publicData;
			PrivateData = privateData;
			Curve = curve;
			Initialize(provider);
		}

		/// <summary>
		/// The public data length takes precedence over the private data length; both are byte
		/// counts, and the result is 0 when neither key exists.
		/// </summary>
		public override int GetKeySize()
		{
			if (PublicKey != null)
			{
				return ((EdDsaPublicKey)PublicKey).GetSize();
			}
			if (PrivateKey != null)
			{
				return ((EdDsaPrivateKey)PrivateKey).GetKeySize();
			}
			return 0;
		}

		/// <summary>
		/// At least one of the two byte arrays is required. EdDsaAlgorithm checks the algorithm
		/// number before the try, so an invalid number surfaces as its own "Invalid EdDSA
		/// algorithm." error rather than the validation error below.
		/// </summary>
		public void Initialize(string provider)
		{
			if ((PrivateData == null) && (PublicData == null))
			{
				throw new ErrorCodeException("EdDsa key data contained no public or private values.");
			}
			KeyType = 4;
			EdDsaAlgorithm algorithm = new EdDsaAlgorithm(AlgorithmId);
			try
			{
				if (PublicData != null)
				{
					PublicKey = new EdDsaPublicKey(PublicData, algorithm);
				}
				if (PrivateData != null)
				{
					// The private key also receives PublicData and Curve, either of which may be
					// null.
					PrivateKey = new EdDsaPrivateKey(PrivateData, PublicData, Curve, algorithm);
				}
			}
			catch (Exception)
			{
				throw new ErrorCodeException(280, "Could not validate EdDSA key data.");
			}
		}

		/// <summary>
		/// Only algorithm numbers 3 and 4 have an OID here; 5, 6 and any other number give an empty
		/// string.
		/// </summary>
		public static string GetOid(int algorithmId)
		{
			if (algorithmId == 3)
			{
				return "1.3.101.112";
			}
			if (algorithmId == 4)
			{
				return "1.3.101.113";
			}
			return "";
		}
	}

    /// <summary>
    /// Accepts algorithm numbers 3 through 6 only. Any other number throws error 280 in the
    /// constructor, so every instance holds one of those four numbers.
    /// </summary>
    internal sealed class EdDsaAlgorithm
	{
		private int algorithm;

		public EdDsaAlgorithm(int algorithm)
		{
			switch (algorithm)
			{
				case 3:
				case 4:
				case 5:
				case 6:
					break;
				default:
					throw new ErrorCodeException(280, "Invalid EdDSA algorithm.");
			}
			this.algorithm = algorithm;
		}

		public int GetAlgorithm()
		{
			return algorithm;
		}
	}

    /// <summary>
    /// KeyType 3. CurveId −1 means no curve has been chosen; otherwise the ids are the ones
    /// BuildCurveParameters and GetCurveName accept.
    /// </summary>
    internal sealed class EcKeyData : KeyDataBase
	{
		public BigNumber PointX = null;
		public BigNumber PointY = null;
		public BigNumber PrivateScalar = null;
		public int CurveId = -1;

		public EcKeyData()
		{
			this.KeyType = 3;
		}

		public void Initialize(string provider)
		{
			if (CurveId == -1)
			{
				string message = "EC key data contained no EC parameter.";
				throw new ErrorCodeException(280, message);
			}
			// The public point counts only when both coordinates are set; otherwise the private
			// scalar must be present.
			if ((PointX == null || PointY == null) && PrivateScalar == null)
			{
				string message = "EC key data contained no public or private values.";
				throw new ErrorCodeException(280, message);
			}
			try
			{
				// The OID and the domain parameters both come from CurveId. An id
				// BuildCurveParameters rejects throws inside the try and becomes "Could not
				// validate EC key data."
				string oid = CurveKeyPair.GetOidFromAlgorithmId(CurveId);
				EcDomainParameters parameters = GetCurve(CurveId);
				if (PointX != null && PointY != null)
				{
					PublicKey = new EcPublicKeyData(PointX, PointY, parameters, oid);
				}
				if (PrivateScalar != null)
				{
					// The private key also keeps the point coordinates, which are null when only
					// the scalar was given.
					PrivateKey = new EcPrivateKeyData(PrivateScalar, PointX, PointY, parameters, oid);
				}
			}
			catch (Exception)
			{
				string message = "Could not validate EC key data.";
				throw new ErrorCodeException(280, message);
			}
		}

		/// <summary>
		/// Uses the scalar's size first, then the X coordinate's; 0 when neither is set.
		/// </summary>
		public override int GetKeySize()
		{
			if (PrivateScalar != null)
			{
				return PrivateScalar.X();
			}
			if (PointX != null)
			{
				return PointX.X();
			}
			return 0;
		}

		/// <summary>
		/// Converts the unsupported-curve CryptographicException from BuildCurveParameters into
		/// error 280 with the same message.
		/// </summary>
		public static EcDomainParameters GetCurve(int curveId)
		{
			try
			{
				return BuildCurveParameters(curveId);
			}
			catch (CryptographicException ex)
			{
				throw new ErrorCodeException(280, ex.Message);
			}
		}

		/// <summary>
		/// Maps a curve id to the code passed to CurveParameters.q. Ids 0, 1, 2 and 7 keep their
		/// value, 8 becomes 10, 9 becomes 12 and 10 becomes 14. Any other id leaves the code at −1,
		/// which is still handed to q; a null result from q ends in the unsupported-curve
		/// exception.
		/// </summary>
		public static EcDomainParameters BuildCurveParameters(int curveId)
		{
			int code = -1;
			if (curveId == 0)
			{
				code = 0;
			}
			else
			{
				if (curveId == 1)
				{
					code = 1;
				}
				else
				{
					if (curveId == 2)
					{
						code = 2;
					}
					else
					{
						if (curveId == 10)
						{
							code = 14;
						}
						else
						{
							if (curveId == 9)
							{
								code = 12;
							}
							else
							{
								if (curveId == 8)
								{
									code = 10;
								}
								else
								{
									if (curveId == 7)
									{
										code = 7;
									}
								}
							}
						}
					}
				}
			}
			CurveParameters curve = CurveParameters.q(code);
			if (curve == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Error decoding key: Unsupported EC curve.");
			}
			EcCurve ecCurve = new EcCurve(new PrimeField(new BigNumber(1, curve.c)), new BigNumber(1, curve.E), new BigNumber(1, curve.g), null);
			return new EcDomainParameters(ecCurve, new AffinePoint(new BigNumber(1, curve.my), new BigNumber(1, curve.b)), new BigNumber(1, curve.r), curve.w);
		}

		/// <summary>
		/// Recognizes only the three nistp names, giving ids 0, 1 and 2; null or any other name
		/// gives −1. The secp names that GetCurveName returns for ids 7 to 10 do not map back here.
		/// </summary>
		public static int GetCurveId(string name)
		{
			if (name == null)
			{
				return -1;
			}
			if (TextUtil.W(name, "nistp256"))
			{
				return 0;
			}
			if (TextUtil.W(name, "nistp384"))
			{
				return 1;
			}
			if (TextUtil.W(name, "nistp521"))
			{
				return 2;
			}
			return -1;
		}

		/// <summary>
		/// Returns null for −1 and for any id outside 0, 1, 2 and 7 to 10.
		/// </summary>
		public static string GetCurveName(int curveId)
		{
			if (curveId == -1)
			{
				return null;
			}
			string name = null;
			if (curveId == 0)
			{
				name = "nistp256";
			}
			else
			{
				if (curveId == 1)
				{
					name = "nistp384";
				}
				else
				{
					if (curveId == 2)
					{
						name = "nistp521";
					}
					else
					{
						if (curveId == 7)
						{
							name = "secp160k1";
						}
						else
						{
							if (curveId == 8)
							{
								name = "secp192k1";
							}
							else
							{
								if (curveId == 9)
								{
									name = "secp224k1";
								}
								else
								{
									if (curveId == 10)
									{
										name = "secp256k1";
									}
								}
							}
						}
					}
				}
			}
			return name;
		}

		/// <summary>
		/// Reverses the mapping in BuildCurveParameters, turning the code from CurveParameters.e
		/// back into a curve id: code 14 gives id 10, and code 10 gives id 8. The field must be a
		/// PrimeField or the cast throws; an unrecognized code gives −1.
		/// </summary>
		public static int GetCurveIdFromParameters(EcDomainParameters parameters)
		{
			if (parameters == null)
			{
				return -1;
			}
			PrimeField field = (PrimeField)parameters.Curve().Field();
			CurveParameters curve = new CurveParameters(GetBytesOrNull(field.Prime()), GetBytesOrNull(parameters.Curve().CoefficientA()), GetBytesOrNull(parameters.Curve().CoefficientB()), GetBytesOrNull(parameters.Generator().X()), GetBytesOrNull(parameters.Generator().Y()), GetBytesOrNull(parameters.Order()), parameters.Curve().Seed());
			int code = curve.e();
			if (code == 0)
			{
				return 0;
			}
			else
			{
				if (code == 1)
				{
					return 1;
				}
				else
				{
					if (code == 2)
					{
						return 2;
					}
					else
					{
						if (code == 14)
						{
							return 10;
						}
						else
						{
							if (code == 12)
							{
								return 9;
							}
							else
							{
								if (code == 10)
								{
									return 8;
								}
								else
								{
									if (code == 7)
									{
										return 7;
									}
								}
							}
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Null passes through unchanged, so absent parameters stay null in the CurveParameters
		/// built from them.
		/// </summary>
		protected internal static byte[] GetBytesOrNull(BigNumber value)
		{
			if (value == null)
			{
				return null;
			}
			return value.F();
		}
	}

    internal sealed class EcPublicKeyData : IAttachmentSource, IPublicKey, IBytesSource, IPartSource
	{
		private AffinePoint point;
		private EcDomainParameters domainParameters;
		private string algorithmOid;

		public EcPublicKeyData(BigNumber x, BigNumber y, EcDomainParameters parameters, string oid)
		{
			point = new AffinePoint(x, y);
			domainParameters = parameters;
			algorithmOid = oid;
		}

		public AffinePoint GetAttachment()
		{
			return point;
		}

		/// <summary>
		/// The X and Y coordinates are carried in the SignatureR and SignatureS fields of a
		/// CurveKeyPair, each brought by NormalizeLength to the length GetKeyByteLength reports.
		/// The OID is set before that length is asked for. EncodeSignature(false) produces the
		/// point bytes, which are then wrapped together with the OID.
		/// </summary>
		public byte[] GetBytes()
		{
			CurveKeyPair keyPair = new CurveKeyPair();
			keyPair.SetAlgorithmOid(algorithmOid);
			keyPair.SignatureR = CurveKeyPair.NormalizeLength(point.X().F(), keyPair.GetKeyByteLength());
			keyPair.SignatureS = CurveKeyPair.NormalizeLength(point.Y().F(), keyPair.GetKeyByteLength());
			byte[] encodedPoint = keyPair.EncodeSignature(false);
			DsaParameterHolder holder = new DsaParameterHolder();
			holder.AlgorithmOid = algorithmOid;
			holder.PublicKeyBytes = encodedPoint;
			byte[] encoded = holder.GetEncoded();
			return encoded;
		}

		public EcDomainParameters GetPart()
		{
			return domainParameters;
		}

		/// <summary>
		/// Equality compares X, Y and the OID; the domain parameters are not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is EcPublicKeyData)
			{
				EcPublicKeyData other = obj as EcPublicKeyData;
				return point.X().Equals(other.point.X()) && point.Y().Equals(other.point.Y()) && algorithmOid.Equals(other.algorithmOid);
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{			
			return base.GetHashCode();
		}
	}

    internal sealed class EcPrivateKeyData : IRecipientSource, IPrivateKey, IBytesSource, IPartSource
	{
		private EcDomainParameters domainParameters;
		private string algorithmOid;
		protected internal BigNumber PrivateScalar = null;
		protected internal BigNumber PointX = null;
		protected internal BigNumber PointY = null;

		public EcPrivateKeyData(BigNumber privateScalar, BigNumber x, BigNumber y, EcDomainParameters parameters, string oid)
		{
			PrivateScalar = privateScalar;
			PointX = x;
			PointY = y;
			domainParameters = parameters;
			algorithmOid = oid;
		}

		public BigNumber GetRecipient()
		{
			return PrivateScalar;
		}

		/// <summary>
		/// The secret scalar is always written. The coordinates are added only when both are
		/// present, so a key made from the scalar alone encodes without a point.
		/// </summary>
		public byte[] GetBytes()
		{
			KeyInfoAlgorithm info = new KeyInfoAlgorithm();
			info.KeyParameters = new CurveKeyPair();
			info.KeyParameters.SetAlgorithmOid(algorithmOid);
			info.KeyParameters.SecretKey = CurveKeyPair.NormalizeLength(PrivateScalar.F(), info.KeyParameters.GetKeyByteLength());
			if (PointX != null && PointY != null)
			{
				info.KeyParameters.SignatureR = CurveKeyPair.NormalizeLength(PointX.F(), info.KeyParameters.GetKeyByteLength());
				info.KeyParameters.SignatureS = CurveKeyPair.NormalizeLength(PointY.F(), info.KeyParameters.GetKeyByteLength());
			}
			byte[] encoded = info.GetEncoded();
			return encoded;
		}

		public EcDomainParameters GetPart()
		{
			return domainParameters;
		}
	}

    internal sealed class EdDsaPublicKey : IPublicKey, IBytesSource
	{
		private byte[] data;
		private EdDsaAlgorithm algorithm;

		public EdDsaPublicKey(byte[] data, EdDsaAlgorithm algorithm)
		{
			this.algorithm = algorithm;
			this.data = data;
		}

		public int GetSize()
		{
			if (data == null)
			{
				return 0;
			}
			return data.Length;
		}

		/// <summary>
		/// The OID comes from the algorithm number through EdDsaKeyData.GetOid and is encoded
		/// together with the raw data.
		/// </summary>
		public byte[] GetBytes()
		{
			DsaAlgorithmSequence sequence = new DsaAlgorithmSequence();
			sequence.Identifier = EdDsaKeyData.GetOid(algorithm.GetAlgorithm());
			sequence.Data = data;
			return sequence.GetEncoded();
		}

		public EdDsaAlgorithm GetAlgorithm()
		{
			return algorithm;
		}

		public byte[] GetData()
		{
			return data;
		}

		/// <summary>
		/// The result comes from ByteBuffer.o applied to the two raw data arrays; the algorithm
		/// plays no part.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is EdDsaPublicKey)
			{
				EdDsaPublicKey other = obj as EdDsaPublicKey;
				return ByteBuffer.o(GetData(), other.GetData());
			}
			else
			{
				return false;
			}
		}

		public override int GetHashCode()
		{			
			return base.GetHashCode();
		}
	}

    internal sealed class EdDsaPrivateKey : IPrivateKey, IBytesSource
	{
		private byte[] privateData;
		private byte[] publicData;
		private string curve;
		private EdDsaAlgorithm algorithm;

		public EdDsaPrivateKey(byte[] privateData, byte[] publicData, string curve, EdDsaAlgorithm algorithm)
		{
			this.algorithm = algorithm;
			this.privateData = privateData;
			this.publicData = publicData;
			this.curve = curve;
		}

		/// <summary>
		/// Byte count of the private data; 0 when there is none.
		/// </summary>
		public int GetKeySize()
		{
			if (privateData == null)
			{
				return 0;
			}
			return privateData.Length;
		}

		/// <summary>
		/// The private bytes go into PublicKeyBytes and the public bytes into PublicKeyParameters
		/// of the encoded info, next to the OID.
		/// </summary>
		public byte[] GetBytes()
		{
			SubjectKeyIdentifierInfo info = new SubjectKeyIdentifierInfo();
			info.Identifier = EdDsaKeyData.GetOid(algorithm.GetAlgorithm());
			info.PublicKeyBytes = privateData;
			info.PublicKeyParameters = publicData;
			return info.GetEncoded();
		}

		public byte[] GetPrivateData()
		{
			return privateData;
		}

		public EdDsaAlgorithm GetAlgorithm()
		{
			return algorithm;
		}
	}

    /// <summary>
    /// Has a parameter slot for each of the four key types. KeyType (1 RSA, 2 DSA, 3 EC, 4 EdDSA, 0
    /// none) selects which slot the checks and exports read. Each export checks KeyType first and
    /// throws error 288 on a mismatch.
    /// </summary>
    internal sealed class KeyStoreContainer
	{
		public int KeyType;
		public RSAParameters RsaParameters = new RSAParameters();
		public DSAParameters DsaParameters = new DSAParameters();
		public CurveKeyPair EcParameters = new CurveKeyPair();
		public CurveKeyPair EdParameters = new CurveKeyPair();
		public Hashtable Attributes = new Hashtable();

		/// <summary>
		/// Reset leaves KeyType at 0, so a new container reports no key data until a type is set.
		/// </summary>
		public KeyStoreContainer()
		{
			Reset();
		}

		/// <summary>
		/// Checks for private material only. RSA needs a non-empty modulus plus either a non-empty
		/// D or non-empty P, Q, DP and DQ together. DSA needs P, Q, G and X. EC needs the secret
		/// key and EdDSA the private key. Type 0 or any unknown type gives false.
		/// </summary>
		public bool HasKeyData()
		{
			switch (KeyType)
			{
				case 1:
					return (RsaParameters.Modulus != null && RsaParameters.Modulus.Length > 0) && ((RsaParameters.D != null && RsaParameters.D.Length > 0) || (RsaParameters.P != null && RsaParameters.P.Length > 0 && RsaParameters.Q != null && RsaParameters.Q.Length > 0 && RsaParameters.DP != null && RsaParameters.DP.Length > 0 && RsaParameters.DQ != null && RsaParameters.DQ.Length > 0));
				case 2:
					return (DsaParameters.P != null && DsaParameters.P.Length > 0 && DsaParameters.Q != null && DsaParameters.Q.Length > 0 && DsaParameters.G != null && DsaParameters.G.Length > 0 && DsaParameters.X != null && DsaParameters.X.Length > 0);
				case 3:
					return EcParameters.SecretKey != null && EcParameters.SecretKey.Length > 0;
				case 4:
					return EdParameters.PrivateKey != null && EdParameters.PrivateKey.Length > 0;
				default:
					return false;
			}
		}

		public bool IsRsa()
		{
			return KeyType == 1;
		}

		public bool IsDsa()
		{
			return KeyType == 2;
		}

		public bool IsEc()
		{
			return KeyType == 3;
		}

		public bool IsEdDsa()
		{
			return KeyType == 4;
		}

		/// <summary>
		/// Returns a new struct holding only the exponent and modulus, without checking that either
		/// is set.
		/// </summary>
		public RSAParameters ExportRsaPublicParameters()
		{
			if (KeyType == 1)
			{
				return new RSAParameters { Exponent = RsaParameters.Exponent, Modulus = RsaParameters.Modulus };
			}
			throw new ErrorCodeException(288, "Cannot export RSA parameters from a non-RSA key store.");
		}

		/// <summary>
		/// Copies all eight fields, then CompleteRsaParameters fills in DP, DQ and InverseQ when
		/// they are missing and D, Exponent, P and Q are present. The filled values land only in
		/// the returned struct copy; the stored RsaParameters keeps its gaps.
		/// </summary>
		public RSAParameters ExportRsaPrivateParameters()
		{
			if (KeyType == 1)
			{
				if (HasKeyData())
				{
					RSAParameters result = new RSAParameters();
					result.Exponent = RsaParameters.Exponent;
					result.Modulus = RsaParameters.Modulus;
					result.P = RsaParameters.P;
					result.Q = RsaParameters.Q;
					result.DP = RsaParameters.DP;
					result.DQ = RsaParameters.DQ;
					result.InverseQ = RsaParameters.InverseQ;
					result.D = RsaParameters.D;
					result = CompleteRsaParameters(result);
					return result;
				}
				throw new ErrorCodeException(288, "Cannot export RSA private parameters.");
			}
			throw new ErrorCodeException(288, "Cannot export RSA parameters from a non-RSA key store.");
		}

		/// <summary>
		/// When Y is missing but X is present, the completed parameters are written back to
		/// DsaParameters. This export therefore also changes the stored state, and later calls find
		/// Y already set.
		/// </summary>
		public DSAParameters ExportDsaPublicParameters()
		{
			if (KeyType == 2)
			{
				DSAParameters result = new DSAParameters();
				result.P = DsaParameters.P;
				result.Q = DsaParameters.Q;
				result.G = DsaParameters.G;
				if (DsaParameters.Y == null)
				{
					if (DsaParameters.X != null)
					{
						DsaParameters = CompleteDsaParameters(DsaParameters);
					}
					else
					{
						throw new ErrorCodeException(280, "DSA key data contained no public or private values.");
					}
				}
				result.Y = DsaParameters.Y;
				return result;
			}
			throw new ErrorCodeException(288, "Cannot export DSA parameters from a non-DSA key store.");
		}

		/// <summary>
		/// HasKeyData ensures P, Q, G and X are present. The completed set, with Y derived if it
		/// was missing, is stored back before the copy is taken.
		/// </summary>
		public DSAParameters ExportDsaPrivateParameters()
		{
			if (KeyType == 2)
			{
				if (HasKeyData())
				{
					DSAParameters result = new DSAParameters();
					DsaParameters = CompleteDsaParameters(DsaParameters);
					result.P = DsaParameters.P;
					result.Q = DsaParameters.Q;
					result.G = DsaParameters.G;
					result.Y = DsaParameters.Y;
					result.X = DsaParameters.X;
					return result;
				}
				throw new ErrorCodeException(288, "Cannot export DSA private parameters.");
			}
			throw new ErrorCodeException(288, "Cannot export DSA parameters from a non-DSA key store.");
		}

		/// <summary>
		/// The public point is carried in SignatureR and SignatureS; SecretKey is left out.
		/// </summary>
		public CurveKeyPair ExportEcPublicParameters()
		{
			if (KeyType == 3)
			{
				CurveKeyPair result = new CurveKeyPair();
				result.AlgorithmId = EcParameters.AlgorithmId;
				result.Curve = EcParameters.Curve;
				result.SignatureR = EcParameters.SignatureR;
				result.SignatureS = EcParameters.SignatureS;
				return result;
			}
			throw new ErrorCodeException(288, "Cannot export ECDSA parameters from a non-ECDSA key store.");
		}

		public CurveKeyPair ExportEcPrivateParameters()
		{
			if (KeyType == 3)
			{
				if (HasKeyData())
				{
					CurveKeyPair result = new CurveKeyPair();
					result.AlgorithmId = EcParameters.AlgorithmId;
					result.Curve = EcParameters.Curve;
					result.SignatureR = EcParameters.SignatureR;
					result.SignatureS = EcParameters.SignatureS;
					result.SecretKey = EcParameters.SecretKey;
					return result;
				}
				throw new ErrorCodeException(288, "Cannot export ECDSA private parameters.");
			}
			throw new ErrorCodeException(288, "Cannot export ECDSA parameters from a non-ECDSA key store.");
		}

		/// <summary>
		/// Requires HasPublicKey on the stored pair and throws error 288 otherwise; the private
		/// export below needs HasPrivateKey in the same way.
		/// </summary>
		public CurveKeyPair ExportEdPublicParameters()
		{
			if (KeyType == 4)
			{
				if (EdParameters.HasPublicKey())
				{
					CurveKeyPair result = new CurveKeyPair();
					result.AlgorithmId = EdParameters.AlgorithmId;
					result.Curve = EdParameters.Curve;
					result.PublicKey = EdParameters.PublicKey;
					return result;
				}
				throw new ErrorCodeException(288, "Cannot export EdDSA public parameters.");
			}
			throw new ErrorCodeException(288, "Cannot export EdDSA parameters from a non-EdDSA key store.");
		}

		public CurveKeyPair ExportEdPrivateParameters()
		{
			if (KeyType == 4)
			{
				if (EdParameters.HasPrivateKey())
				{
					CurveKeyPair result = new CurveKeyPair();
					result.AlgorithmId = EdParameters.AlgorithmId;
					result.Curve = EdParameters.Curve;
					result.PublicKey = EdParameters.PublicKey;
					result.PrivateKey = EdParameters.PrivateKey;
					return result;
				}
				throw new ErrorCodeException(288, "Cannot export EdDSA private parameters.");
			}
			throw new ErrorCodeException(288, "Cannot export EdDSA parameters from a non-EdDSA key store.");
		}

		/// <summary>
		/// For RSA and DSA, adds 4 to the byte length of the modulus or P, then rounds down to a
		/// multiple of 8. A 129-byte modulus gives (129+4)/8*8 = 128, and a 256-byte modulus gives
		/// 256. A null modulus or P throws. EC and EdDSA return their pair's GetKeyByteLength, and
		/// type 0 gives 0.
		/// </summary>
		public int GetKeySize()
		{
			if (IsRsa())
			{
				return (RsaParameters.Modulus.Length + 4) / 8 * 8;
			}
			else
			{
				if (IsDsa())
				{
					return (DsaParameters.P.Length + 4) / 8 * 8;
				}
				else
				{
					if (IsEc())
					{
						return EcParameters.GetKeyByteLength();
					}
					else
					{
						if (IsEdDsa())
						{
							return EdParameters.GetKeyByteLength();
						}
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Replaces every parameter slot with a fresh instance but clears Attributes in place. Any
		/// other holder of the same Hashtable, such as a Pkcs11CertificateStore after Load, loses
		/// its entries as well.
		/// </summary>
		public void Reset()
		{
			KeyType = 0;
			RsaParameters = new RSAParameters();
			DsaParameters = new DSAParameters();
			EcParameters = new CurveKeyPair();
			EdParameters = new CurveKeyPair();
			Attributes.Clear();
		}

		/// <summary>
		/// Works on the struct copy it receives and returns that copy. A missing modulus, or a
		/// missing Exponent and D together, is error 280. Deriving DP, DQ and InverseQ needs D,
		/// Exponent, P and Q; if any of these is absent the parameters come back unchanged. Each
		/// derived value is set only when its field is null, so supplied values are kept.
		/// </summary>
		private RSAParameters CompleteRsaParameters(RSAParameters parameters)
		{
			if (parameters.Modulus == null)
			{
				string message = "RSA key data contained no modulus.";
				throw new ErrorCodeException(280, message);
			}
			if (parameters.Exponent == null && parameters.D == null)
			{
				string message = "RSA key data contained no public or private values.";
				throw new ErrorCodeException(280, message);
			}
			try
			{
				if (parameters.D != null)
				{
					if (parameters.Exponent != null && parameters.P != null && parameters.Q != null)
					{
						BigNumber privateExponent = new BigNumber(1, parameters.D);
						BigNumber primeP = new BigNumber(1, parameters.P);
						BigNumber primeQ = new BigNumber(1, parameters.Q);
						if (parameters.DP == null)
						{
							parameters.DP = privateExponent.p(primeP.G(BigNumber.zl)).F();
						}
						if (parameters.DQ == null)
						{
							parameters.DQ = privateExponent.p(primeQ.G(BigNumber.zl)).F();
						}
						if (parameters.InverseQ == null)
						{
							parameters.InverseQ = primeQ.H(primeP).F();
						}
					}
				}
			}
			catch (Exception)
			{
				string message = "Could not validate RSA key data.";
				throw new ErrorCodeException(280, message);
			}
			return parameters;
		}

		/// <summary>
		/// Computes Y from G, X and P only when Y is absent; otherwise the parameters are returned
		/// as given.
		/// </summary>
		private DSAParameters CompleteDsaParameters(DSAParameters parameters)
		{
			if (DsaParameters.P == null || DsaParameters.Q == null || parameters.G == null)
			{
				string message = "DSA key data is missing one or more parameters.";
				throw new ErrorCodeException(280, message);
			}
			if (parameters.Y == null && parameters.X == null)
			{
				string message = "DSA key data contained no public or private values.";
				throw new ErrorCodeException(280, message);
			}
			if (parameters.Y == null)
			{
				BigNumber generator = new BigNumber(1, parameters.G);
				BigNumber prime = new BigNumber(1, parameters.P);
				BigNumber privateValue = new BigNumber(1, parameters.X);
				parameters.Y = generator.j(privateValue, prime).F();
			}
			return parameters;
		}

		/// <summary>
		/// The name is stored in Attributes under a fixed key; an absent entry yields an empty
		/// string.
		/// </summary>
		public string GetKeyName()
		{
			if (Attributes.ContainsKey("__KEY_NAME__"))
			{
				return (string)NetworkHelper.GetDictionaryValue(Attributes, "__KEY_NAME__");
			}
			return "";
		}

		/// <summary>
		/// Attributes may be a table shared with a Pkcs11CertificateStore, so the name is written
		/// there as well.
		/// </summary>
		public void SetKeyName(string name)
		{
			NetworkHelper.SetDictionaryValue(Attributes, "__KEY_NAME__", name);
		}
	}

    internal sealed class Rc2Encryptor
	{

		/// <summary>
		/// Throws CryptographicException when the FIPS flag is set. Otherwise it encrypts the whole
		/// input in one TransformFinalBlock call with PKCS7 padding, so the output is the input
		/// rounded up to a whole block, with a full extra block when the input is already aligned.
		/// </summary>
		public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv, int keySize)
		{
			if (SecurityProviderBase.UseFipsCompliantApi)
			{
				throw new System.Security.Cryptography.CryptographicException("Symmetric algorithm \"RC2\" is not supported in FIPS compliance mode.");
			}

			ICryptoTransform transform = null;
			SymmetricAlgorithm algorithm = new Rc2Algorithm();
			algorithm.KeySize = keySize;
			algorithm.Padding = PaddingMode.PKCS7;
			transform = algorithm.CreateEncryptor(key, iv);
			return transform.TransformFinalBlock(data, 0, data.Length);
		}
	}

    /// <summary>
    /// Both methods throw whatever arguments they receive.
    /// </summary>
    internal sealed class Rc4Unsupported
	{
		public static byte[] Encrypt(byte[] data, byte[] key)
		{
			throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
		}

		public static byte[] Decrypt(byte[] data, byte[] key)
		{
			throw new Exception("RC4 is not supported unless UseCryptoAPI is true.");
		}
	}
}
