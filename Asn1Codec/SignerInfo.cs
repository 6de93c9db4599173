/*
 * Encodes and decodes one signer entry: version, a signer identifier whose form depends on the
 * version, digest algorithm, optional [0] signed attributes, digest-encryption algorithm,
 * encrypted digest and optional [1] unsigned attributes. Both optional parts start disabled and
 * are enabled during decoding by peeking at the next tag byte, with each peek remembered in its
 * own flag. Encode writes each optional part only while it is enabled.
 */
using System;

namespace Asn1Codec
{
	/*
		SignerInfo ::= SEQUENCE {
			version INTEGER,
			sid issuerAndSerialNumber (version 1) or [0] subjectKeyIdentifier (version 3),
			digestAlgorithm DigestAlgorithmIdentifier,
			authenticatedAttributes [0] IMPLICIT Attributes OPTIONAL,
			digestEncryptionAlgorithm DigestEncryptionAlgorithmIdentifier,
			encryptedDigest EncryptedDigest,
			unauthenticatedAttributes [1] IMPLICIT Attributes OPTIONAL
		}

		SubjectKeyIdentifier == OCTET STRING
	*/
	internal sealed class SignerInfo : Asn1Object
    {
		internal VersionInteger Version = new VersionInteger();
		internal EncapsulatedPairSequence SignerIdentifier = new EncapsulatedPairSequence();
		internal ContextOctetString SubjectKeyIdentifier = new ContextOctetString();
		internal DigestAlgorithmIdentifier DigestAlgorithm = new DigestAlgorithmIdentifier();
		internal SetOfAttributeValues SignedAttributes = new SetOfAttributeValues();
		internal ParameterizedAlgorithmIdentifier DigestEncryptionAlgorithm;
		internal EncryptedDigest EncryptedDigestValue = new EncryptedDigest();
		internal Asn1Any UnsignedAttributes = new Asn1Any();

		private bool signedAttributesChecked = false;
		private bool unsignedAttributesChecked = false;

		public SignerInfo() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);

			SignedAttributes.SetEnabled(false);
			UnsignedAttributes.SetEnabled(false);

			SignedAttributes.Tag = 160;
			UnsignedAttributes.Tag = 161;
			// The field is declared as the base algorithm-identifier type but holds a
			// DigestAlgorithmIdentifier.
			DigestEncryptionAlgorithm = new DigestAlgorithmIdentifier();
		}

		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();

			Version.Encode(sv);
            // Version 1 writes the issuer-and-serial form, and version 3 writes the key identifier
            // under tag 128 (context-specific primitive [0]). Any other value writes no identifier
            // at all.
            if(Version.Value == 1)
            {
				SignerIdentifier.Encode(sv);
            }
			else if(Version.Value == 3)
			{
				SubjectKeyIdentifier.Tag = 128;
				SubjectKeyIdentifier.Encode(sv);
			}

			DigestAlgorithm.Encode(sv);

			if(SignedAttributes.IsEnabled())
            {
				SignedAttributes.SetTag(160);
				SignedAttributes.Encode(sv);
            }
			DigestEncryptionAlgorithm.Encode(sv);

			EncryptedDigestValue.Encode(sv);


			if(UnsignedAttributes.IsEnabled())
            {
				UnsignedAttributes.SetTag(161);
				UnsignedAttributes.Encode(sv);
            }
			sv.SetContextTag(Tag);
			a.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = Version.Decode(a, b);
			if (!Version.Complete)
				return b;
            if(Version.Value == 1)
            {
				b = SignerIdentifier.Decode(a, b);
				if (!SignerIdentifier.Complete)
					return b;
            }
			else if(Version.Value == 3)
            {

				b = SubjectKeyIdentifier.Decode(a, b);
				if (!SubjectKeyIdentifier.Complete)
					return b;
            }
			else
            {
				// Decoding accepts only versions 1 and 3; any other value throws 446 before the
				// digest algorithm is read.
				throw new ErrorCodeException(446, "not supported version number");
            }

			b = DigestAlgorithm.Decode(a, b);
			if (!DigestAlgorithm.Complete)
				return b;
			if (!signedAttributesChecked)
			{
				// Out of data before the signed-attributes tag: the method returns and leaves the
				// flag unset.
				if (b >= a.Length)
					return b;
				this.ReadSignedAttributesTag(a, b);
			}

			if(SignedAttributes.IsEnabled())
            {
				b = SignedAttributes.Decode(a, b);
				if (!SignedAttributes.Complete)
					return b;
            }

			b = DigestEncryptionAlgorithm.Decode(a, b);
			if (!DigestEncryptionAlgorithm.Complete)
				return b;
			b = EncryptedDigestValue.Decode(a, b);
			if (!EncryptedDigestValue.Complete)
				return b;

			// Unsigned attributes are considered only when at least one byte remains after the
			// encrypted digest.
			if (b < a.Length)
            {
				if (!unsignedAttributesChecked)
					this.ReadUnsignedByte(a, b);

				if(UnsignedAttributes.IsEnabled())
                {
					b = UnsignedAttributes.Decode(a, b);
                }
            }

			b = this.DecodeEndOfContents(a, b);
			return b;	
		}

		/// <summary>
		/// Enables SignedAttributes only on an exact 160 tag; any other byte, such as the SEQUENCE
		/// tag of the digest-encryption algorithm, disables them.
		/// </summary>
		protected internal void ReadSignedAttributesTag(byte[] a, int b)
		{
			if (base.ReadUnsignedByte(a, b) == 160)
			{
				SignedAttributes.SetEnabled(true);
			}
			else
			{
				SignedAttributes.SetEnabled(false);
			}
			signedAttributesChecked = true;
		}

		/// <summary>
		/// Hides the base ReadUnsignedByte inside this class. Unsigned attributes are enabled when
		/// both bits of 0xA0 are set: 0xA1 &amp; 0xA0 is 0xA0, so they are enabled, while 0x30
		/// &amp; 0xA0 is 0x20, so they are disabled. Code that needs the byte value itself must
		/// call base.ReadUnsignedByte, as ReadSignedAttributesTag does.
		/// </summary>
		protected internal new void ReadUnsignedByte(byte[] a, int b)
		{
			if ((base.ReadUnsignedByte(a, b) & 160) == 160)
			{
				UnsignedAttributes.SetEnabled(true);
			}
			else
			{								
				UnsignedAttributes.SetEnabled(false);
			}
			unsignedAttributesChecked = true;
		}

	}
}
