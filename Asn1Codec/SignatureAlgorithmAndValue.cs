/*
 * Pairs a signature algorithm identifier with an octet-string value in one SEQUENCE, written and
 * read in that order. Decoding returns the offset reached at the first incomplete field and checks
 * end-of-contents only after both succeed.
 */
namespace Asn1Codec
{
	internal class SignatureAlgorithmAndValue : Asn1Object
    {
		

		internal SignatureAlgorithmIdentifier2 SignatureAlgorithm = new SignatureAlgorithmIdentifier2();
		internal Asn1OctetString Digest = new Asn1OctetString();

		public SignatureAlgorithmAndValue() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			
		}


		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();
			this.SignatureAlgorithm.Encode(sv);
			Digest.Encode(sv);

			sv.SetContextTag(Tag);

			a.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.SignatureAlgorithm.Decode(a, b);
			if (!this.SignatureAlgorithm.Complete)
				return b;

			b = Digest.Decode(a, b);
			if (!Digest.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);

			return b;

		}
	}
}
