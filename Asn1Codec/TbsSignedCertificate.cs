/*
 * Encodes and decodes a signed certificate as a SEQUENCE of the to-be-signed body, the signature
 * algorithm and the signature bit string. Each part decodes from where the previous one ended. The
 * first incomplete part ends decoding at its offset, and end-of-contents is checked only after all
 * three succeed.
 */
namespace Asn1Codec
{
	internal sealed class TbsSignedCertificate : Asn1Object
    {
		
		internal TbsCertificate TbsCertificate = new TbsCertificate();
		internal ParameterizedAlgorithmIdentifier SignatureAlgorithm = new ParameterizedAlgorithmIdentifier();
		internal Asn1BitString Signature = new Asn1BitString();

		public TbsSignedCertificate() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			
		}

		public override void Encode(BerStream b)
		{
			BerStream d = new BerStream();
			
			TbsCertificate.Encode(d);
			SignatureAlgorithm.Encode(d);
			Signature.Encode(d);
			d.SetContextTag(Tag);
			
			b.WriteRawEncoding(d.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] b, int d)
		{

			d = TbsCertificate.Decode(b, d);

			if (!TbsCertificate.Complete)
				return d;
			d = SignatureAlgorithm.Decode(b, d);

			if (!SignatureAlgorithm.Complete)
				return d;

			d = Signature.Decode(b, d);
			if (!Signature.Complete)
				return d;

		

			d = this.DecodeEndOfContents(b, d);

			return d;


		}

	}
}
