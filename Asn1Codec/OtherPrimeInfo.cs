/*
 * Encodes and decodes one extra-prime entry as a SEQUENCE of the Prime, Exponent and Coefficient
 * integers, in that order. Decoding returns the offset reached at the first incomplete integer and
 * checks end-of-contents only after all three are read.
 */
namespace Asn1Codec
{
	internal sealed class OtherPrimeInfo : Asn1Object
    {
		//SEQ [
			internal Asn1Integer Prime = new Asn1Integer();
			internal Asn1Integer Exponent = new Asn1Integer();
			internal Asn1Integer Coefficient = new Asn1Integer();
		//]
		
		public OtherPrimeInfo() : base()
		{
			base.Tag = (SEQUENCE | CONSTRUCTED);
		}

		public override void Encode(BerStream a)
		{
			BerStream b = new BerStream();
			Prime.Encode(b);
			Exponent.Encode(b);
			Coefficient.Encode(b);
			b.SetContextTag(base.Tag);
			a.WriteRawEncoding(b.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b=Prime.Decode(a, b);
			if (!Prime.Complete)
				return b;
			
			b=Exponent.Decode(a, b);
			if (!Exponent.Complete)
				return b;
			
			b=Coefficient.Decode(a, b);
			if (!Coefficient.Complete)
				return b;
			b=this.DecodeEndOfContents(a, b);
			return b;
		}

	}
}
