/*
 * Encodes and decodes a SEQUENCE of three raw integers, Prime, SubPrime and Generator, in that
 * fixed order. Decoding returns the current offset as soon as one integer is incomplete and leaves
 * the rest unread. End-of-contents is checked only after all three succeed.
 */
namespace Asn1Codec
{
	internal sealed class DsaParameters : Asn1Object
    {
		internal Asn1RawInteger Prime = new Asn1RawInteger();
		internal Asn1RawInteger SubPrime = new Asn1RawInteger();
		internal Asn1RawInteger Generator = new Asn1RawInteger();

		public DsaParameters() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		public override void Encode(BerStream a)
		{
			BerStream c = new BerStream();
			this.Prime.Encode(c);
			SubPrime.Encode(c);
			Generator.Encode(c);
			c.SetContextTag(Tag);
			a.WriteRawEncoding(c.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int c)
		{
			c = this.Prime.Decode(a, c);
			if (!this.Prime.Complete)
				return c;
			
			c = SubPrime.Decode(a, c);
			if (!SubPrime.Complete)
				return c;
			
			c = Generator.Decode(a, c);
			if (!Generator.Complete)
				return c;

			c = this.DecodeEndOfContents(a, c);


			return c;

		}

	}
}
