/*
 * Wraps one Windows X509Store and answers certificate lookups by thumbprint, issuer and serial,
 * subject, or raw certificate bytes, returning filled CertificateData records, encoded key text,
 * key objects or issuer chains. WriteItem must run first, because it sets the store field that
 * every other member reads. It also keeps the password that CreateCertificate later uses to load
 * generated PFX data. FindCertificate records the searched subject, the certificate bytes and its
 * result in fields that GetBytes and Decode read afterwards, so Decode needs a prior
 * FindCertificate call. Methods that change the store reopen it read-write and close it when done.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;
using System.Globalization;

namespace Asn1Codec
{
	/// <summary>
	/// The store field is null until WriteItem runs and again after Disconnect; lookup members
	/// dereference it directly, so they require an open session.
	/// </summary>
	internal sealed class CertificateStore : SecurityProviderBase, IMailSession, IDisposable
	{
		/// <summary>
		/// Result of the latest FindCertificate call, which is an empty CertificateData on a miss.
		/// Decode reads the issuer name (Ld) and the private-key name (n) from it.
		/// </summary>
		private CertificateData certificateData = null;
		private X509Store store = null;
		/// <summary>
		/// Subject passed to the latest FindCertificate. GetBytes matches against it, where "*"
		/// matches any certificate, and Decode uses it to locate the public key.
		/// </summary>
		private String subject = "";
		/// <summary>
		/// Password kept by WriteItem. CreateCertificate passes it to ExportKeyBlob and uses it to
		/// load the resulting PFX; an empty string means no password.
		/// </summary>
		private String password = "";
		/// <summary>
		/// Bytes recorded by FindCertificate from its certificate argument through TextUtil.J.
		/// Decode pairs them with subject to find the public key.
		/// </summary>
		private byte[] certificateBytes = SecurityProviderBase.EmptyBytes;

		// Constructors
		protected internal CertificateStore() : base(new Object())
		{
		}

		// Methods
		public override void ReleaseResources(bool disposing)
		{
			// Only an explicit dispose closes the store; the base release runs in both cases.
			if (disposing)
			{
				this.Disconnect();
			}
			base.ReleaseResources(disposing);
		}

		public void WriteItem(int location, byte[] storeName, String storePassword)
		{
			// Location 0 selects CurrentUser and any other value selects LocalMachine. The store
			// name arrives as bytes and is passed through TextUtil.kU. The store is opened
			// read-only; writers reopen it read-write themselves.
			password = storePassword;
			store = new X509Store(TextUtil.kU(storeName), location == 0 ? System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser : System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);
		}

		public void Disconnect()
		{
			// Nulling the field after Close makes a repeated call, or a call before WriteItem, do
			// nothing.
			if (store != null)
			{
				store.Close();
				store = null;
			}
		}

		public CertificateData GetMessage(String thumbprint)
		{
			// Empty issuer, serial and subject plus a null certificate leave only the thumbprint
			// branch of FindCertificate in play.
			return this.FindCertificate("", "", "", null, thumbprint);
		}

		public CertificateData FindBySubjectAndCertificate(String subjectName, byte[] certificate)
		{
			// Issuer and serial are empty, so FindCertificate goes straight to subject and
			// certificate-bytes matching.
			return this.FindCertificate("", "", subjectName, certificate, null);
		}

		public CertificateData FindByIssuerAndSerial(String issuer, String serialNumber)
		{
			// Both strings are compared exactly and case-sensitively with each candidate's Issuer
			// and SerialNumber.
			return this.FindCertificate(issuer, serialNumber, "", null, null);
		}
		
		/// <summary>
		/// Precedence is: a non-empty thumbprint, then a non-empty issuer together with a non-empty
		/// serial, then subject or certificate bytes. The loop never breaks, so an exact match
		/// later in the store replaces an earlier one. A new CertificateData is always stored in
		/// the field and returned.
		/// </summary>
		public CertificateData FindCertificate(String issuer, String serialNumber, String subjectName, byte[] certificate, String thumbprint)
		{
			X509Certificate2 found = null;
			subject = subjectName;
			certificateBytes = TextUtil.J(certificate);
			String hashAlgorithm = null;
			if (thumbprint != null && thumbprint.Length > 0)
			{
				// The hex length picks the digest. For example, 32 characters are MD5's 16 bytes,
				// 40 are SHA-1's 20 bytes and 64 are SHA-256's 32 bytes. Any other length throws
				// code 272 before the store is scanned.
				thumbprint = thumbprint.ToLower();
				if (thumbprint.Length == 32)
				{
					hashAlgorithm = "MD5";
				}
				else
				{
					if (thumbprint.Length == 40)
					{
						hashAlgorithm = "SHA1";
					}
					else
					{
						// try to use SHA256 to calc thumbprint
						if (thumbprint.Length == 64)
						{
							hashAlgorithm = "SHA256";
						}
						else
						{
							throw new ErrorCodeException(272, "Unsupported thumbprint hash algorithm.");
						}
					}
				}
			}
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (thumbprint != null && thumbprint.Length > 0)
				{
					// For SHA-1 the store's own Thumbprint (upper-case hex) is lowered and
					// compared. For other algorithms the digest of RawData from ComputeDigest is
					// compared with the lowered input.
					if (hashAlgorithm.Equals("SHA1") && candidate.Thumbprint.ToLower().Equals(thumbprint))
					{
						found = candidate;
					}
					else
					{
						if (AsnKeyEncoder.ComputeDigest(hashAlgorithm, candidate.RawData).Equals(thumbprint))
						{
							found = candidate;
						}
					}
				}
				else
				{
					// This branch needs both values non-empty; when it is taken, subjectName and
					// certificate are ignored.
					if (issuer.Length > 0 && serialNumber.Length > 0)
					{
						if (issuer.Equals(candidate.Issuer) && serialNumber.Equals(candidate.SerialNumber))
						{
							found = candidate;
						}
					}
					else
					{
						// An exact subject match always replaces whatever was found earlier.
						if (subjectName.Length > 0 && subjectName.Equals(candidate.Subject))
						{
							found = candidate;
						}
						else
						{
							// Containment only counts while nothing has been found yet. The first
							// containing candidate therefore stays unless an exact subject or a
							// bytes match replaces it later.
							if (found == null && subjectName.Length > 0 && AsnKeyEncoder.ContainsDistinguishedName(subjectName, candidate.Subject))
							{
								found = candidate;
							}
							else
							{
								// Last resort: TryUnwrapBase64(certificate) and the candidate's
								// DER export are passed to TextUtil.O. This is reached when the
								// subject is empty or not contained, or when a match already
								// exists.
								if (TextUtil.O(AsnKeyEncoder.TryUnwrapBase64(certificate), candidate.Export(X509ContentType.Cert)))
								{
									found = candidate;
								}
							}
						}
					}
				}
			}

			// A fresh object replaces the field even on a miss, so Decode never sees an older
			// result, and callers get an empty record.
			certificateData = new CertificateData();
			if (found == null)
			{
				return certificateData;
			}
			// Issuer and subject are stored twice: once reordered by ReverseNameOrder and once
			// rebuilt from the raw DER name. The MD5, SHA-1 and SHA-256 digests of RawData are all
			// stored, whatever thumbprint was searched.
			certificateData.t(TextUtil.J(found.RawData));
			certificateData.J(this.FormatValidFrom(found));
			certificateData.c(this.FormatValidTo(found));
			certificateData.b(this.GetExtensions(found));
			certificateData.I(ReverseNameOrder(found.Issuer));
			certificateData.o(AsnKeyEncoder.FormatDistinguishedNameBytes(found.IssuerName.RawData, true));
			certificateData.Y(GetDisplayName(found));
			certificateData.V(GetKeyAlgorithmName(found));
			certificateData.a(GetKeySize(found));
			certificateData.F(found.SerialNumber);
			certificateData.s(GetSignatureAlgorithmName(found));
			certificateData.R(ReverseNameOrder(found.Subject));
			certificateData.q(AsnKeyEncoder.FormatDistinguishedNameBytes(found.SubjectName.RawData, true));
			certificateData.oq(AsnKeyEncoder.ComputeDigest("MD5", found.RawData));
			certificateData.oo(AsnKeyEncoder.ComputeDigest("SHA1", found.RawData));
			certificateData.oE(AsnKeyEncoder.ComputeDigest("SHA256", found.RawData));
			certificateData.oJ(GetVersionName(found));
			certificateData.ot(found.FriendlyName);
			return certificateData;
		}

		private String ReverseNameOrder(String name)
		{
			// The pattern splits on ", " only when an even number of quotes follows, so commas
			// inside quoted values stay. The parts are then prepended one by one. Example: "CN=A,
			// O=B, C=US" becomes "CN=A", then "O=B, CN=A", then "C=US, O=B, CN=A".
			String[] parts = System.Text.RegularExpressions.Regex.Split(name, ", (?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
			name = "";
			foreach (String part in parts)
			{
				// Trim(',') drops commas left at either end of a part.
				name = ((name.Length > 0) ? part.Trim(',') + ", " : part.Trim(',')) + name;
			}
			return name;
		}

		public void RemoveRecipient(String name)
		{
			// Every certificate whose friendly name or subject equals the name is removed, not
			// only the last one. The store ends up closed.
			store.Open(OpenFlags.ReadWrite);
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
				{
					store.Remove(candidate);
				}
			}
			store.Close();
		}

		protected internal String FormatValidFrom(X509Certificate2 certificate)
		{
			// NotBefore is formatted as day, abbreviated month, four-digit year and 24-hour time
			// through DateValue.FormatWithOffset.
			return DateValue.FormatWithOffset(certificate.NotBefore, "dd-MMM-yyyy HH:mm:ss");
		}

		protected internal String FormatValidTo(X509Certificate2 certificate)
		{
			return DateValue.FormatWithOffset(certificate.NotAfter, "dd-MMM-yyyy HH:mm:ss");
		}

		protected internal ObjectList GetExtensions(X509Certificate2 certificate)
		{
			ObjectList extensions = new ObjectList();
			X509Extension extension;
			X509ExtensionEnumerator enumerator = certificate.Extensions.GetEnumerator();
			while (enumerator.MoveNext())
			{
				extension = enumerator.Current;
				// Each extension becomes an Attachment holding its OID string, raw DER value and
				// critical flag, in the certificate's order.
				extensions.Add(new Attachment(extension.Oid.Value, extension.RawData, extension.Critical));
			}
			return extensions;
		}

		protected internal String GetDisplayName(X509Certificate2 certificate)
		{
			// Falls back to the subject when the friendly name is empty.
			return (certificate.FriendlyName.Length > 0 ? certificate.FriendlyName : certificate.Subject);
		}

		public String GetText(String name)
		{
			X509Certificate2 match = null;
			// The last certificate whose friendly name or subject equals the name wins; the same
			// rule is used by HasItem, GetName, GetPart and GetRecipients.
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
				{
					match = candidate;
				}
			}
			if (match != null)
			{
				if (match.PrivateKey is RSA)
				{
					// ExportParameters(true) needs an exportable private key. Every RSA component
					// is turned into a BigNumber with sign 1 from the unsigned big-endian arrays.
					RSAParameters parameters = ((RSA)match.PrivateKey).ExportParameters(true);
					RsaPrivateKey privateKey = new RsaPrivateKey();
					privateKey.Version.Value = 0;
					privateKey.Modulus.Contents = new BigNumber(1, parameters.Modulus).F();
					privateKey.PublicExponent.Contents = new BigNumber(1, parameters.Exponent).F();
					privateKey.PrivateExponent.Contents = new BigNumber(1, parameters.D).F();
					privateKey.Prime1.Contents = new BigNumber(1, parameters.P).F();
					privateKey.Prime2.Contents = new BigNumber(1, parameters.Q).F();
					privateKey.Exponent1.Contents = new BigNumber(1, parameters.DP).F();
					privateKey.Exponent2.Contents = new BigNumber(1, parameters.DQ).F();
					privateKey.Coefficient.Contents = new BigNumber(1, parameters.InverseQ).F();
					// The key has version 0 and no extra primes, so OtherPrimeInfos is left out of
					// the encoding.
					privateKey.OtherPrimeInfos.Enabled = false;
					// The outer structure has version 0, the rsaEncryption OID, the encoded RSA
					// key as its contents and no encryption parameters. That encoding and the
					// label "PRIVATE KEY" go through TextUtil.P and then TextUtil.kc.
					EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
					keyInfo.Version.Value = 0;
					keyInfo.ContentType.Algorithm.ObjectId = "1.2.840.113549.1.1.1";
					keyInfo.EncryptedContent.Contents = privateKey.GetEncoded();
					keyInfo.ContentEncryptionParameters.Enabled = false;
					return TextUtil.kc(TextUtil.P(keyInfo.GetEncoded(), "PRIVATE KEY"));
				}

				if (match.PrivateKey is DSA)
				{
					// Domain values P, Q and G become the algorithm parameters, and only the
					// private value X is encoded as the contents.
					DSAParameters dsaParameters = ((DSACryptoServiceProvider)match.PrivateKey).ExportParameters(true);
					DsaParameters domainParameters = new DsaParameters();
					domainParameters.Prime.Contents = new BigNumber(1, dsaParameters.P).F();
					domainParameters.SubPrime.Contents = new BigNumber(1, dsaParameters.Q).F();
					domainParameters.Generator.Contents = new BigNumber(1, dsaParameters.G).F();
					DerIntegerValue privateValue = new DerIntegerValue();
					privateValue.Contents = new BigNumber(1, dsaParameters.X).F();
					EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
					keyInfo.Version.Value = 0;
					keyInfo.ContentType.Algorithm.ObjectId = "1.2.840.10040.4.1";
					keyInfo.ContentType.Parameters.SetEnabled(true);
					keyInfo.ContentType.Parameters = domainParameters;
					keyInfo.EncryptedContent.Contents = privateValue.GetEncoded();
					keyInfo.ContentEncryptionParameters.Enabled = false;
					return TextUtil.kc(TextUtil.P(keyInfo.GetEncoded(), "PRIVATE KEY"));
				}
			}
			// Returns an empty string when no certificate matches or when its private key is
			// neither RSA nor DSA.
			return "";
		}

		public bool HasItem(String name)
		{
			X509Certificate2 match = null;
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
				{
					match = candidate;
				}
			}
			if (match != null)
			{
				// Only the last matching certificate decides, so an earlier match that has a key
				// does not count.
				return match.HasPrivateKey;
			}
			return false;
		}

		public String GetName(String name)
		{
			X509Certificate2 match = null;
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
				{
					match = candidate;
				}
			}
			if (match != null)
			{
				// Uses the private key's container name when there is one, and otherwise the
				// public key's.
				return ((ICspAsymmetricAlgorithm)(match.HasPrivateKey ? match.PrivateKey : match.PublicKey.Key)).CspKeyContainerInfo.KeyContainerName;
			}
			return "";
		}

		public String Encode(String subjectName, byte[] keyValue)
		{
			X509Certificate2 match = null;
			// Matching follows FindCertificate's subject rules: an exact subject always wins,
			// containment counts only while nothing is found, and otherwise keyValue is checked
			// against the candidate's encoded public key through TextUtil.O.
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (subjectName.Equals(candidate.Subject))
				{
					match = candidate;
				}
				else
				{
					if (match == null && AsnKeyEncoder.ContainsDistinguishedName(subjectName, candidate.Subject))
					{
						match = candidate;
					}
					else
					{
						if (TextUtil.O(keyValue, candidate.PublicKey.EncodedKeyValue.RawData))
						{
							match = candidate;
						}
					}
				}
			}
			if (match != null)
			{
				if (match.PublicKey.Oid.Value.Equals("1.2.840.113549.1.1.1"))
				{
					byte[] publicKey = match.GetPublicKey();
					// A zero byte is prepended because the first content octet of a DER BIT STRING
					// counts unused bits. For example, a 270-byte key becomes 271 bytes starting
					// with 0.
					byte[] keyBits = new byte[(publicKey.Length + 1)];
					Array.Copy(publicKey, 0, keyBits, 1, publicKey.Length);
					SubjectPublicKeyInfo keyInfo = new SubjectPublicKeyInfo();
					keyInfo.Algorithm.Algorithm.ObjectId = "1.2.840.113549.1.1.1";
					keyInfo.PublicKeyBits.Contents = keyBits;
					return TextUtil.kc(TextUtil.P(keyInfo.GetEncoded(), "PUBLIC KEY"));
				}
				if (match.PublicKey.Oid.Value.Equals("1.2.840.10040.4.1"))
				{
					Asn1Object domainParameters = new Asn1Object();
					domainParameters.SetTag(48);
					// The certificate's DSA parameters are decoded as a DER SEQUENCE (tag 48) and
					// carried over unchanged as the algorithm parameters.
					domainParameters.DecodeFully(match.PublicKey.EncodedParameters.RawData);
					byte[] publicKey = match.GetPublicKey();
					byte[] keyBits = new byte[(publicKey.Length + 1)];
					Array.Copy(publicKey, 0, keyBits, 1, publicKey.Length);
					SubjectPublicKeyInfo keyInfo = new SubjectPublicKeyInfo();
					keyInfo.Algorithm.Algorithm.ObjectId = "1.2.840.10040.4.1";
					keyInfo.Algorithm.Parameters.Enabled = true;
					keyInfo.Algorithm.Parameters.Tag = 48;
					keyInfo.Algorithm.Parameters = domainParameters;
					keyInfo.PublicKeyBits.Contents = keyBits;
					return TextUtil.kc(TextUtil.P(keyInfo.GetEncoded(), "PUBLIC KEY"));
				}
			}
			// Returns an empty string when nothing matches or when the key OID is neither RSA nor
			// DSA.
			return "";
		}

		protected internal String GetKeyAlgorithmName(X509Certificate2 certificate)
		{
			// Maps the two supported key OIDs to names; any other OID gives an empty string.
			String algorithm = certificate.GetKeyAlgorithm();
			if (algorithm.Equals("1.2.840.113549.1.1.1"))
			{
				return "RSA_RSA";
			}
			if (algorithm.Equals("1.2.840.10040.4.1"))
			{
				return "X957_DSA";
			}
			return "";
		}

		protected internal int GetKeySize(X509Certificate2 certificate)
		{
			try
			{
				// The holder's size is multiplied by 8. For example, 256 gives 2048. Any parse
				// failure yields 0 instead of an exception.
				CertificateWrapper wrapper = new CertificateWrapper(certificate.RawData);
				return (wrapper.PublicKeyHolder.GetKeySize() * 8);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		protected internal String GetSignatureAlgorithmName(X509Certificate2 certificate)
		{
			return AsnKeyEncoder.OidToSignatureName(certificate.SignatureAlgorithm.Value);
		}

		protected internal String GetVersionName(X509Certificate2 certificate)
		{
			// Versions 1 to 3 map to their names; anything else gives an empty string.
			switch (certificate.Version)
			{
				case 1:
					return "V1";
				case 2:
					return "V2";
				case 3:
					return "V3";
			}
			return "";
		}

		public void AddRecipient(CertificateManager manager)
		{
			// Each certificate's RawData goes through TextUtil.P with the label "CERTIFICATE", is
			// parsed into a CertificateRecord, and its summary fields are handed to the manager.
			for (int index = 0; index < store.Certificates.Count; index++)
			{
				byte[] encoded = TextUtil.P(store.Certificates[index].RawData, "CERTIFICATE");
				CertificateRecord record = new CertificateRecord(encoded);
				manager.WriteCertificateSummary(encoded, record.GetName(), record.GetDisplayName(), record.GetSerialNumber(), record.HasPrivateKey());
			}
		}
		public IPrivateKey GetPart(String name)
		{
			X509Certificate2 match = null;
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
				{
					match = candidate;
				}
			}
			if (match != null)
			{
				// Only RSA and DSA keys are converted; otherwise, or on no match, the method
				// returns null.
				if (match.PrivateKey is RSA)
				{
					RSAParameters rsaParameters = ((RSA)match.PrivateKey).ExportParameters(true);
					// The CRT spec takes modulus, public exponent, private exponent, P, Q, DP, DQ
					// and InverseQ in that order.
					DsaParameterSet rsaKeySpec = new RsaPrivateCrtKeySpec(new BigNumber(1, rsaParameters.Modulus), new BigNumber(1, rsaParameters.Exponent), new BigNumber(1, rsaParameters.D), new BigNumber(1, rsaParameters.P), new BigNumber(1, rsaParameters.Q), new BigNumber(1, rsaParameters.DP), new BigNumber(1, rsaParameters.DQ), new BigNumber(1, rsaParameters.InverseQ));
					AlgorithmKeyFactory rsaFactory = AlgorithmKeyFactory.ForAlgorithm("RSA");
					return rsaFactory.CreatePrivateKey(rsaKeySpec);
				}

				if (match.PrivateKey is DSA)
				{
					DSAParameters dsaParameters = ((DSA)match.PrivateKey).ExportParameters(true);
					// The DSA spec takes X first, then P, Q and G.
					DsaParameterSet dsaKeySpec = new DsaPrivateKeySpec(new BigNumber(1, dsaParameters.X), new BigNumber(1, dsaParameters.P), new BigNumber(1, dsaParameters.Q), new BigNumber(1, dsaParameters.G));
					AlgorithmKeyFactory dsaFactory = AlgorithmKeyFactory.ForAlgorithm("DSA");
					return dsaFactory.CreatePrivateKey(dsaKeySpec);
				}
			}
			return null;
		}

		public IPublicKey GetStream(String subjectName, byte[] keyValue)
		{
			X509Certificate2 match = null;
			// Uses the same matching as Encode, but returns a key object instead of text.
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (subjectName.Equals(candidate.Subject))
				{
					match = candidate;
				}
				else
				{
					if (match == null && AsnKeyEncoder.ContainsDistinguishedName(subjectName, candidate.Subject))
					{
						match = candidate;
					}
					else
					{
						if (TextUtil.O(keyValue, candidate.PublicKey.EncodedKeyValue.RawData))
						{
							match = candidate;
						}
					}
				}
			}
			if (match != null)
			{
				if (match.PublicKey.Key is RSA)
				{
					// ExportParameters(false) reads only the public parts, so no private key is
					// needed.
					RSAParameters rsaParameters = ((RSA)match.PublicKey.Key).ExportParameters(false);
					BigNumber modulus = new BigNumber(1, rsaParameters.Modulus), exponent = new BigNumber(1, rsaParameters.Exponent);
					DsaParameterSet keySpec = new RsaPublicKeySpec(modulus, exponent);
					AlgorithmKeyFactory factory = AlgorithmKeyFactory.ForAlgorithm("RSA");
					return factory.CreatePublicKey(keySpec);
				}
				if (match.PublicKey.Key is DSA)
				{
					DSAParameters dsaParameters = ((DSA)match.PublicKey.Key).ExportParameters(false);
					BigNumber publicValue = new BigNumber(1, dsaParameters.Y), prime = new BigNumber(1, dsaParameters.P), subprime = new BigNumber(1, dsaParameters.Q), generator = new BigNumber(1, dsaParameters.G);
					DsaParameterSet keySpec = new DsaPublicKeySpec(publicValue, prime, subprime, generator);
					AlgorithmKeyFactory factory = AlgorithmKeyFactory.ForAlgorithm("DSA");
					return factory.CreatePublicKey(keySpec);
				}
			}
			return null;
		}

		public IntPtr GetCount()
		{
			// GetCount and SetTimeout always throw code 702, and GetTotal always reports -1.
			throw new ErrorCodeException(702, "Functionality not available");
		}

		public void SetTimeout(IntPtr value)
		{
			throw new ErrorCodeException(702, "Functionality not available");
		}

		public int GetTotal()
		{
			return -1;
		}

		public CertificateRecord[] GetRecipients(String name)
		{
			ObjectList chain = new ObjectList();
			X509Certificate2 match = null;
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
				{
					match = candidate;
				}
			}
			if (match != null)
			{
				// The matched certificate comes first; AppendIssuerChain then adds issuers in
				// order toward the root. With no match, an empty array is returned.
				byte[] encoded = TextUtil.P(match.RawData, "CERTIFICATE");
				chain.Add(new CertificateRecord(encoded));
				this.AppendIssuerChain(match, chain);
			}
			return (CertificateRecord[]) chain.ToArray(typeof(CertificateRecord));
		}

		private void AppendIssuerChain(X509Certificate2 certificate, ObjectList chain)
		{
			String subjectName = certificate.Subject;
			String issuerName = certificate.Issuer;
			// A self-signed certificate ends the recursion; so does a pass in which no verified
			// issuer is found.
			if (subjectName.Equals(issuerName))
			{
				return;
			}
			CertificateManager manager = new CertificateManager(null, new Object());
			// CurrentUser stores are searched before LocalMachine stores, in the order TextUtil.y
			// yields them from the manager's list. The first subject-matching candidate that
			// verifies is taken.
			String[] userStores = TextUtil.y(manager.ListCurrentUserStores(), "\r\n", true, false);
			for (int index = 0; index < userStores.Length; index++)
			{
				X509Store issuerStore = new X509Store(userStores[index], StoreLocation.CurrentUser);
				issuerStore.Open(OpenFlags.ReadOnly);
				foreach (X509Certificate2 candidate in issuerStore.Certificates)
				{
					if (issuerName.Equals(candidate.Subject))
					{
						byte[] encoded = TextUtil.P(candidate.RawData, "CERTIFICATE");
						issuerStore.Close();
						// VerifyCertificateBytes receives the child's raw data and the candidate's
						// encoding. If verification fails, the scan moves on to the next
						// candidate.
						if (AsnKeyEncoder.VerifyCertificateBytes(certificate.RawData, encoded))
						{
							chain.Add(new CertificateRecord(encoded));
							this.AppendIssuerChain(candidate, chain);
							// Returning here stops the search, so LocalMachine stores are not
							// searched once a CurrentUser issuer is found.
							return;
						}
					}
				}
				issuerStore.Close();
			}
			String[] machineStores = TextUtil.y(manager.ListLocalMachineStores(), "\r\n", true, false);
			for (int index = 0; index < machineStores.Length; index++)
			{
				X509Store issuerStore = new X509Store(machineStores[index], StoreLocation.LocalMachine);
				issuerStore.Open(OpenFlags.ReadOnly);
				foreach (X509Certificate2 candidate in issuerStore.Certificates)
				{
					if (issuerName.Equals(candidate.Subject))
					{
						byte[] encoded = TextUtil.P(candidate.RawData, "CERTIFICATE");
						issuerStore.Close();
						if (AsnKeyEncoder.VerifyCertificateBytes(certificate.RawData, encoded))
						{
							chain.Add(new CertificateRecord(encoded));
							this.AppendIssuerChain(candidate, chain);
							return;
						}
					}
				}
				issuerStore.Close();
			}
		}

		public void CreateCertificate(String subjectName, int serialNumber, int validFromDays, int validDays, CertificateRecord issuerCertificate, CertificateData issuerData, ObjectList extensions, String keyUsage, int keySize, String signatureAlgorithm, String extendedKeyUsage)
		{
			// ExportKeyBlob builds the certificate and key as PFX bytes, protected by the session
			// password.
			byte[] pfx = AsnKeyEncoder.ExportKeyBlob(subjectName, serialNumber, password, validFromDays, validDays, issuerCertificate, issuerData, extensions, keySize, signatureAlgorithm, extendedKeyUsage);
			X509Certificate2 certificate = null;
			if (password.Length > 0)
			{
				// Exportable lets GetText, GetPart and GetBytes export the key later.
				// PersistKeySet keeps the key after this object goes away. The key set follows the
				// store's location.
				certificate = new X509Certificate2(pfx, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			else
			{
				certificate = new X509Certificate2(pfx, (String) null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();
		}
			
		/// <summary>
		/// Exports the first certificate whose subject contains the subject recorded by
		/// FindCertificate, or the first certificate at all when that subject is "*". An empty
		/// export password becomes null. If nothing matches, EmptyBytes is returned.
		/// </summary>
		public byte[] GetBytes(String exportPassword)
		{
			byte[] exported = SecurityProviderBase.EmptyBytes;
			store.Open(OpenFlags.ReadWrite);
			foreach (X509Certificate2 candidate in store.Certificates)
			{
				if (subject.Equals("*") || AsnKeyEncoder.ContainsDistinguishedName(subject, candidate.Subject))
				{
					exported = candidate.Export(X509ContentType.Pfx, exportPassword.Length == 0 ? null : exportPassword);
					break;
				}
			}
			store.Close();
			return exported;
		}

		public void CreateCertificate(String subjectName, int serialNumber, int validFromDays, int validDays, CertificateRecord issuerCertificate, CertificateData issuerData, ObjectList extensions, String keyUsage, int keySize, String signatureAlgorithm)
		{
			// Same as the longer overload, with an empty extended key usage.
			byte[] pfx = AsnKeyEncoder.ExportKeyBlob(subjectName, serialNumber, password, validFromDays, validDays, issuerCertificate, issuerData, extensions, keySize, signatureAlgorithm, "");
			X509Certificate2 certificate = null;
			if (password.Length > 0)
			{
				certificate = new X509Certificate2(pfx, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			else
			{
				certificate = new X509Certificate2(pfx, (String) null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | (store.Location == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();
		}

		/// <summary>
		/// Issues an RSA certificate from a request. The request supplies the subject, public key
		/// and extension requests; the issuer name and signing key come from the latest
		/// FindCertificate. The result is the signed encoding passed with the label "CERTIFICATE"
		/// through TextUtil.P and TextUtil.kc, or null when no key is found.
		/// </summary>
		public String Decode(byte[] request, int serialNumber, int validFromDays, int validDays, String signatureAlgorithm)
		{
			byte[] requestBytes = TextUtil.C(request, "NEW CERTIFICATE REQUEST");
			TbsSignedCertificate certificateRequest = new TbsSignedCertificate();
			certificateRequest.DecodeFully(requestBytes);
			Asn1Integer version = new Asn1Integer();
			// Value 2 encodes X.509 version 3, because the version field counts from zero.
			version.Value = 2;
			SignedDataContent signedCertificate = new SignedDataContent();
			signedCertificate.CertificateInfo.Version.Inner = version;
			// The integer serial goes through TextUtil.kQ and then into a BigNumber with sign 1.
			signedCertificate.CertificateInfo.RawSerial.Contents = new BigNumber(1, TextUtil.kQ(serialNumber)).F();
			signedCertificate.CertificateInfo.SignatureAlgorithm.Algorithm.ObjectId = AsnKeyEncoder.SignatureOidFromName(signatureAlgorithm);
			signedCertificate.CertificateInfo.IssuerName.Elements = AsnKeyEncoder.ParseDistinguishedName(certificateData.Ld());
			// FormatAsn1Time receives this array, and its first element is then used as the tag of
			// each time value.
			int[] timeTag = new int[1];
			Asn1UtcTime notBefore = signedCertificate.CertificateInfo.ValidityPeriod.NameComponent; 
            notBefore.Text = AsnKeyEncoder.FormatAsn1Time(DateTime.UtcNow.AddDays(validFromDays), timeTag); 
            signedCertificate.CertificateInfo.ValidityPeriod.NameComponent.Tag = timeTag[0]; 
            Asn1UtcTime notAfter = signedCertificate.CertificateInfo.ValidityPeriod.ValueComponent; 
            // Validity ends validFromDays plus validDays after now. For example, 0 and 365 give a
            // certificate valid from now for 365 days.
            notAfter.Text = AsnKeyEncoder.FormatAsn1Time(DateTime.UtcNow.AddDays(validFromDays).AddDays(validDays), timeTag); 
            signedCertificate.CertificateInfo.ValidityPeriod.ValueComponent.Tag = timeTag[0]; 
			signedCertificate.CertificateInfo.SubjectName = certificateRequest.TbsCertificate.SerialNumber;
			// The key algorithm is fixed to rsaEncryption; the key bits are copied from the
			// request.
			signedCertificate.CertificateInfo.PublicKeyInfo.Algorithm.Algorithm.ObjectId = "1.2.840.113549.1.1.1";
			signedCertificate.CertificateInfo.PublicKeyInfo.PublicKeyBits = certificateRequest.TbsCertificate.SignatureInfo.PublicKeyBits;
			// The outer signature algorithm must equal the one inside the signed part.
			signedCertificate.SignatureAlgorithm.Algorithm.ObjectId = signedCertificate.CertificateInfo.SignatureAlgorithm.Algorithm.ObjectId;
			SetOfAttributeValues attributes = certificateRequest.TbsCertificate.ExtensionsTag;
			// The Extensions field is enabled only when the request carries attributes.
			if (attributes != null && attributes.ChildCount() > 0)
			{
				signedCertificate.CertificateInfo.Extensions.Enabled = true;
				Extensions extensions = AsnKeyEncoder.ParseExtensionRequests(attributes);
				signedCertificate.CertificateInfo.Extensions.Contents = extensions.GetEncoded();
			}
			// The private key is looked up by the name stored in certificateData, and the public
			// key by the recorded subject and bytes.
			IFolderSource privateSource = (IFolderSource) this.GetPart(certificateData.n());
			IStateSource publicSource = (IStateSource) GetStream(subject, certificateBytes);
			if (privateSource == null && publicSource == null)
			{
				return null;
			}
			RSAParameters rsaParameters = new RSAParameters();
			// Public values are filled first. When the private key exists, its modulus replaces
			// them and the private exponent is added.
			if (this.Encode(subject, certificateBytes).Length > 0)
			{
				rsaParameters.Modulus = ToBytes(publicSource.GetResult());
				rsaParameters.Exponent = ToBytes(publicSource.PublicExponent());
			}
			if (HasItem(certificateData.n()))
			{
				rsaParameters.Modulus = ToBytes(privateSource.GetResult());
				rsaParameters.D = ToBytes(privateSource.GetFolder());
				// CRT values, including the public exponent, are copied only when the private
				// source also implements IMessageSource.
				if (privateSource is IMessageSource)
				{
					IMessageSource crtSource = (IMessageSource) privateSource;
					rsaParameters.Exponent = ToBytes(crtSource.GetSubjectHandle());
					rsaParameters.P = ToBytes(crtSource.GetBodyHandle());
					rsaParameters.Q = ToBytes(crtSource.GetToHandle());
					rsaParameters.DP = ToBytes(crtSource.GetCcHandle());
					rsaParameters.DQ = ToBytes(crtSource.GetBccHandle());
					rsaParameters.InverseQ = ToBytes(crtSource.GetAttachmentsHandle());
				}
			}
			ExtendedRsaProvider rsa = new ExtendedRsaProvider();
			rsa.ImportParameters(rsaParameters);
			// The RSA provider's R method signs the encoded signed part, using a hash algorithm
			// created from signatureAlgorithm by the default provider.
			byte[] signature = rsa.R(signedCertificate.CertificateInfo.GetEncoded(), CryptoProvider.GetDefaultProvider().CreateHashAlgorithm(signatureAlgorithm));
			if (signature != null && signature.Length > 0)
			{
				// A leading zero byte is the unused-bits octet of the signature BIT STRING. A null
				// or empty signature is stored unchanged.
				byte[] paddedSignature = new byte[(signature.Length + 1)];
				ArrayCopier.Y(signature, 0, paddedSignature, 1, signature.Length);
				signedCertificate.SignatureValue.Contents = paddedSignature;
			}
			else
			{
				signedCertificate.SignatureValue.Contents = signature;
			}
			return TextUtil.kc(TextUtil.P(signedCertificate.GetEncoded(), "CERTIFICATE"));
		}

		public void WriteAll(byte[] certificate, String containerName, String providerName, int keyNumber)
		{
			// May rewrite providerName by removing a ":type" suffix.
			uint providerType = CertificateStore.ParseProviderType(ref providerName);
			CspKeyContainerInfo cspKeyContainerInfo = new CspKeyContainerInfo(new CspParameters((int) providerType, providerName, containerName));
			// Fails with code 221 before anything is created or stored when the container cannot
			// be reached.
			if (!cspKeyContainerInfo.Accessible)
			{
				String message = "Could not find key: a key with that name does not exist.";
				throw new ErrorCodeException(221, message);
			}
			CspParameters csp = new CspParameters((int) providerType, providerName, containerName);
			// The key number chooses which key inside the container is used.
			csp.KeyNumber = keyNumber;
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp);
			byte[] rawData = TextUtil.C(certificate, "CERTIFICATE");
			X509Certificate2 x509Certificate = new X509Certificate2(rawData);
			if (!TextUtil.ky(containerName))
			{
				// Unless TextUtil.ky holds for the container name, the certificate's public blob
				// must equal the container key's public blob, or code 282 is thrown.
				if (!TextUtil.O((x509Certificate.PublicKey.Key as RSACryptoServiceProvider).ExportCspBlob(false), rsa.ExportCspBlob(false)))
				{
					throw new ErrorCodeException(282, "The public key doesn't match!");
				}
			}
			// The certificate is added with the container's key as its private key.
			x509Certificate.PrivateKey = rsa;
			store.Open(OpenFlags.ReadWrite);
			store.Add(x509Certificate);
			store.Close();
		}


		private static byte[] ToBytes(BigNumber value)
		{
			// Passes null through, so missing values leave RSAParameters fields unset.
			if (value == null)
			{
				return null;
			}
			return value.F();
		}

		public Hashtable GetHeaders()
		{
			// Returns a new empty table on each call.
			return new Hashtable();
		}

		public static uint ParseProviderType(ref String providerName)
		{
			// A null or empty name gives type 1.
			if (string.IsNullOrEmpty(providerName))
			{
				return 1u;
			}
			int separator = providerName.IndexOf(':');
			// "Name:24" returns 24 and leaves providerName as "Name". A colon at position 0, or a
			// suffix that does not parse, falls through to the name table with the string
			// unchanged.
			if (separator > 0)
			{
				try
				{
					uint providerType = uint.Parse(providerName.Substring(separator + 1));
					providerName = providerName.Substring(0, separator);
					return providerType;
				}
				catch (Exception)
				{
				}
			}
			// Names are compared case-insensitively under the invariant culture; any unlisted name
			// gives type 1.
			if (string.Compare(providerName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true, CultureInfo.InvariantCulture) == 0)
			{
				return 13u;
			}
			if (string.Compare(providerName, "Microsoft Base DSS Cryptographic Provider", true, CultureInfo.InvariantCulture) == 0)
			{
				return 3u;
			}
			if (string.Compare(providerName, "Microsoft DH SChannel Cryptographic Provider", true, CultureInfo.InvariantCulture) == 0)
			{
				return 18u;
			}
			if (string.Compare(providerName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true, CultureInfo.InvariantCulture) == 0)
			{
				return 13u;
			}
			if (string.Compare(providerName, "Microsoft Enhanced RSA and AES Cryptographic Provider", true, CultureInfo.InvariantCulture) == 0)
			{
				return 24u;
			}
			if (string.Compare(providerName, "Microsoft RSA SChannel Cryptographic Provider", true, CultureInfo.InvariantCulture) == 0)
			{
				return 12u;
			}
			return 1u;
		}

	}
}
