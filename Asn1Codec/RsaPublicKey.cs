/*
 * Encodes and decodes a public key as a SEQUENCE of the Modulus then PublicExponent raw integers.
 * Decoding returns at the first incomplete integer and checks end-of-contents only when both are
 * read.
 */
namespace Asn1Codec
{
	internal sealed class RsaPublicKey : Asn1Object
    {
		internal Asn1RawInteger Modulus = new Asn1RawInteger();
		internal Asn1RawInteger PublicExponent = new Asn1RawInteger();

		public RsaPublicKey() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}
		public override void Encode(BerStream a)
		{
			BerStream b = new BerStream();
			this.Modulus.Encode(b);
			PublicExponent.Encode(b);
			b.SetContextTag(Tag);
			a.WriteRawEncoding(b.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = this.Modulus.Decode(a, b);
			if (!this.Modulus.Complete)
				return b;
			
			b = PublicExponent.Decode(a, b);

			if (!PublicExponent.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);


			return b;
		}

	}
}
