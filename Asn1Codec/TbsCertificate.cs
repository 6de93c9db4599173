/*
 * Encodes and decodes the to-be-signed certificate body as a SEQUENCE of version, serial field,
 * public-key info and a [0] extensions block, always in that order. ExtensionsTag is given tag 160
 * in the constructor and is required: Encode always writes it, and decoding returns the current
 * offset if it does not complete. Each earlier field likewise stops decoding at the offset reached
 * when it is incomplete.
 */
using System;



namespace Asn1Codec
{
	internal sealed class TbsCertificate : Asn1Object {

		internal VersionInteger Version = new VersionInteger();
		internal RawEncodedSequence SerialNumber = new RawEncodedSequence();


		internal SubjectPublicKeyInfo SignatureInfo = new SubjectPublicKeyInfo();
		internal SetOfAttributeValues ExtensionsTag = new SetOfAttributeValues();



		public TbsCertificate() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			ExtensionsTag.Tag = 160;

		}

		public override void Encode(BerStream a)
		{

			BerStream sv = new BerStream();
			this.Version.Encode(sv);
			this.SerialNumber.Encode(sv);
			SignatureInfo.Encode(sv);
			ExtensionsTag.Encode(sv);


			sv.SetContextTag(Tag);

			a.WriteRawEncoding(sv.BuildEncoding());

		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.Version.Decode(a, b);
			if (!this.Version.Complete)
				return b;

			
			b = this.SerialNumber.Decode(a, b);
			if (!this.SerialNumber.Complete)
				return b;

			b = SignatureInfo.Decode(a, b);
			if (!SignatureInfo.Complete)
				return b;



			b = ExtensionsTag.Decode(a, b);

			if (!ExtensionsTag.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);

			return b;
		}

	}
}
