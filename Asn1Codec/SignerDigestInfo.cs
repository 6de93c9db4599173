/*
 * A SEQUENCE of four optional explicitly tagged fields, [0] to [3] (tag bytes 160 to 163). Each
 * field is decoded by unwrapping its tag and fully decoding the contents into the matching field.
 * Fields absent from the input keep the defaults set in the constructor. Encode omits the first
 * two fields while they still name the default digest identifier, and always writes the last two.
 */
using System;

namespace Asn1Codec {
internal sealed class SignerDigestInfo : Asn1Object {
	internal DigestAlgorithmIdentifier Algorithm = new DigestAlgorithmIdentifier();
	internal RsaSignatureAlgorithm SignatureAlgorithm = new RsaSignatureAlgorithm();
	internal Asn1Integer SaltLength = new Asn1Integer();
	internal Asn1Integer TrailerField = new Asn1Integer();
	public SignerDigestInfo() {
		this.Algorithm.Algorithm.ObjectId = "1.3.14.3.2.26";
		this.Algorithm.Parameters.SetEnabled(false);
		SaltLength.Value = 20;
		TrailerField.Value = 1;
		Tag = 48;
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		// Tags are tested in ascending order, so a field that appears out of order is not read.
		if ((ReadUnsignedByte(a, b) == 160)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(160);
			b = c.Decode(a, b);
			this.Algorithm.DecodeFully(c.Contents);
		}
		if ((ReadUnsignedByte(a, b) == 161)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(161);
			b = c.Decode(a, b);
			this.SignatureAlgorithm.DecodeFully(c.Contents);
		}
		if ((ReadUnsignedByte(a, b) == 162)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(162);
			b = c.Decode(a, b);
			this.SaltLength.DecodeFully(c.Contents);
		}
		if ((ReadUnsignedByte(a, b) == 163)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(163);
			b = c.Decode(a, b);
			this.TrailerField.DecodeFully(c.Contents);
		}
		// Completion is set after the four tag tests, without reading an end-of-contents marker.
		Complete = true;
        return b;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		if (!(this.Algorithm == null || this.Algorithm.Algorithm.ObjectId.Equals("1.3.14.3.2.26"))) {
			BerStream c = new BerStream();
			this.Algorithm.Encode(c);
			c.SetContextTag(160);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		if (this.SignatureAlgorithm != null && this.SignatureAlgorithm.Parameters2 != null && !(this.SignatureAlgorithm.Parameters2.Algorithm.ObjectId.Equals("1.3.14.3.2.26"))) {
			BerStream c = new BerStream();
			this.SignatureAlgorithm.Encode(c);
			c.SetContextTag(161);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		{
			BerStream c = new BerStream();
			this.SaltLength.Encode(c);
			c.SetContextTag(162);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		{
			BerStream c = new BerStream();
			this.TrailerField.Encode(c);
			c.SetContextTag(163);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
}

}
