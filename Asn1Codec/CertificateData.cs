namespace Asn1Codec
{
	/// <summary>
	/// The fields of a certificate as a certificate store reads them (Windows store, .NET store, PFX/PEM file
	/// stores): encoding, validity dates, names in both DN formats, key and signature algorithms, serial
	/// number, fingerprints, version, friendly name, extensions and the name under which the store knows the
	/// entry. The stores fill it with the setters; <see cref="CertificateRecord"/> reads it back with the
	/// getters. Setter and getter of one field carry different short names.
	/// </summary>
	internal sealed class CertificateData
	{
		private byte[] encoded = new byte[0];
		private string effectiveDate = "";
		private string expirationDate = "";
		private ObjectList extensions = new ObjectList();
		private string issuer = "";
		private string issuerFormatted = "";
		private string storeKeyName = "";
		private string publicKeyAlgorithm = "";
		private int publicKeyLength = 0;
		private string serialNumber = "";
		private string signatureAlgorithm = "";
		private string subject = "";
		private string subjectFormatted = "";
		private string thumbprintMd5 = "";
		private string thumbprintSha1 = "";
		private string thumbprintSha256 = "";
		private string version = "";
		private string friendlyName = "";
		private bool generated = false;

		/// <summary>Sets the encoded certificate (DER or PEM as the store holds it), or the bare public key.</summary>
		public void t(byte[] value)
		{
			encoded = value ?? new byte[0];
		}

		/// <summary>The encoded certificate (or bare public key).</summary>
		public byte[] F()
		{
			return encoded;
		}

		/// <summary>Sets the date the certificate becomes valid.</summary>
		public void J(string value)
		{
			effectiveDate = value ?? "";
		}

		/// <summary>The date the certificate becomes valid.</summary>
		public string b()
		{
			return effectiveDate;
		}

		/// <summary>Sets the date the certificate expires.</summary>
		public void c(string value)
		{
			expirationDate = value ?? "";
		}

		/// <summary>The date the certificate expires.</summary>
		public string c()
		{
			return expirationDate;
		}

		/// <summary>Sets the extensions (a list of <see cref="Attachment"/>: OID, value, critical flag).</summary>
		public void b(ObjectList value)
		{
			extensions = value ?? new ObjectList();
		}

		/// <summary>The extensions (a list of <see cref="Attachment"/>).</summary>
		public ObjectList e()
		{
			return extensions;
		}

		/// <summary>Sets the issuer DN in the store's own format.</summary>
		public void I(string value)
		{
			issuer = value ?? "";
		}

		/// <summary>The issuer DN in the store's own format (DNFormat 0).</summary>
		public string U()
		{
			return issuer;
		}

		/// <summary>Sets the issuer DN as decoded from its ASN.1 form (unknown attributes as #hex).</summary>
		public void o(string value)
		{
			issuerFormatted = value ?? "";
		}

		/// <summary>The issuer DN as decoded from its ASN.1 form (DNFormat 1).</summary>
		public string R()
		{
			return issuerFormatted;
		}

		/// <summary>Sets the name under which the store finds the entry again (its friendly name or subject, or key id).</summary>
		public void Y(string value)
		{
			storeKeyName = value ?? "";
		}

		/// <summary>The name under which the store finds the entry again (passed back to the store's key lookups).</summary>
		public string n()
		{
			return storeKeyName;
		}

		/// <summary>Sets the public key algorithm (RSA_RSA, X957_DSA, IdEcPublicKey, EdDSA, ...).</summary>
		public void V(string value)
		{
			publicKeyAlgorithm = value ?? "";
		}

		/// <summary>The public key algorithm.</summary>
		public string Y()
		{
			return publicKeyAlgorithm;
		}

		/// <summary>Sets the public key length in bits.</summary>
		public void a(int value)
		{
			publicKeyLength = value;
		}

		/// <summary>The public key length in bits.</summary>
		public int h()
		{
			return publicKeyLength;
		}

		/// <summary>Sets the serial number (hex).</summary>
		public void F(string value)
		{
			serialNumber = value ?? "";
		}

		/// <summary>The serial number (hex).</summary>
		public string W()
		{
			return serialNumber;
		}

		/// <summary>Sets the signature algorithm name.</summary>
		public void s(string value)
		{
			signatureAlgorithm = value ?? "";
		}

		/// <summary>The signature algorithm name.</summary>
		public string M()
		{
			return signatureAlgorithm;
		}

		/// <summary>Sets the subject DN in the store's own format.</summary>
		public void R(string value)
		{
			subject = value ?? "";
		}

		/// <summary>The subject DN in the store's own format (DNFormat 0).</summary>
		public string Ld()
		{
			return subject;
		}

		/// <summary>Sets the subject DN as decoded from its ASN.1 form (unknown attributes as #hex).</summary>
		public void q(string value)
		{
			subjectFormatted = value ?? "";
		}

		/// <summary>The subject DN as decoded from its ASN.1 form (DNFormat 1).</summary>
		public string d()
		{
			return subjectFormatted;
		}

		/// <summary>Sets the MD5 fingerprint of the encoding.</summary>
		public void oq(string value)
		{
			thumbprintMd5 = value ?? "";
		}

		/// <summary>The MD5 fingerprint of the encoding.</summary>
		public string LL()
		{
			return thumbprintMd5;
		}

		/// <summary>Sets the SHA-1 fingerprint of the encoding.</summary>
		public void oo(string value)
		{
			thumbprintSha1 = value ?? "";
		}

		/// <summary>The SHA-1 fingerprint of the encoding.</summary>
		public string LR()
		{
			return thumbprintSha1;
		}

		/// <summary>Sets the SHA-256 fingerprint of the encoding.</summary>
		public void oE(string value)
		{
			thumbprintSha256 = value ?? "";
		}

		/// <summary>The SHA-256 fingerprint of the encoding.</summary>
		public string LT()
		{
			return thumbprintSha256;
		}

		/// <summary>Sets the certificate version text (V1, V2, V3).</summary>
		public void oJ(string value)
		{
			version = value ?? "";
		}

		/// <summary>The certificate version text.</summary>
		public string LS()
		{
			return version;
		}

		/// <summary>Sets the friendly name the store gives the certificate.</summary>
		public void ot(string value)
		{
			friendlyName = value ?? "";
		}

		/// <summary>The friendly name the store gives the certificate.</summary>
		public string LQ()
		{
			return friendlyName;
		}

		/// <summary>Sets whether the store generated the certificate itself (a self-signed one around a bare key).</summary>
		public void oc(bool value)
		{
			generated = value;
		}

		/// <summary>Whether the store generated the certificate itself.</summary>
		public bool Lv()
		{
			return generated;
		}
	}
}
