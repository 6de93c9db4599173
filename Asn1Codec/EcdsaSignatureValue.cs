/*
 * Encodes and decodes a signature as a SEQUENCE of the two raw integers SignatureR then
 * SignatureS. Decoding halts at the first incomplete integer and returns that offset;
 * end-of-contents is checked only after both are read.
 */
namespace Asn1Codec
{
	internal sealed class EcdsaSignatureValue : Asn1Object
    {
		internal Asn1RawInteger SignatureR = new Asn1RawInteger();
		internal Asn1RawInteger SignatureS = new Asn1RawInteger();

		public EcdsaSignatureValue() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		public override void Encode(BerStream a)
		{
			BerStream b = new BerStream();
			SignatureR.Encode(b);
			SignatureS.Encode(b);
			b.SetContextTag(Tag);
			a.WriteRawEncoding(b.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = SignatureR.Decode(a, b);
			if (!SignatureR.Complete)
				return b;
			
			b = SignatureS.Decode(a, b);

			if (!SignatureS.Complete)
				return b;


			b = this.DecodeEndOfContents(a, b);

			return b;
		}

	}
}
