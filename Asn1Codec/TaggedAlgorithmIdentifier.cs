/*
 * A SEQUENCE of three optional explicitly tagged algorithm identifiers, [0] to [2], whose defaults
 * are a fixed digest, a preset RsaSignatureAlgorithm and an unset mask generator. Decoding
 * replaces a field only when its tag byte appears, tested in ascending order. Encode writes a
 * field only when it differs from its default, so an all-default value encodes as an empty
 * SEQUENCE.
 */
using System;

namespace Asn1Codec {
internal sealed class TaggedAlgorithmIdentifier : Asn1ObjectIdentifier {
	internal ParameterizedAlgorithmIdentifier DigestAlgorithm = new ParameterizedAlgorithmIdentifier();
	internal RsaSignatureAlgorithm SignatureAlgorithm = new RsaSignatureAlgorithm();
	internal ParameterizedAlgorithmIdentifier MaskGenAlgorithm = new ParameterizedAlgorithmIdentifier();
	public TaggedAlgorithmIdentifier() {
		base.Tag = 48;
		this.DigestAlgorithm.Algorithm.ObjectId = "1.3.14.3.2.26";
	}

	protected internal override void AfterDecode() {
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		if ((ReadUnsignedByte(a, b) == 160)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(160);
			b = c.Decode(a, b);
			this.DigestAlgorithm = new ParameterizedAlgorithmIdentifier();
			this.DigestAlgorithm.DecodeFully(c.Contents);
		}
		if ((ReadUnsignedByte(a, b) == 161)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(161);
			b = c.Decode(a, b);
			this.SignatureAlgorithm = new RsaSignatureAlgorithm();
			this.SignatureAlgorithm.DecodeFully(c.Contents);
		}
		if ((ReadUnsignedByte(a, b) == 162)) {
			Asn1Object c = new Asn1Object();
			c.SetTag(162);
			b = c.Decode(a, b);
			this.MaskGenAlgorithm = new ParameterizedAlgorithmIdentifier();
			this.MaskGenAlgorithm.DecodeFully(c.Contents);
		}
		// Completion is set after the three tag tests, without reading an end-of-contents marker.
		Complete = true;
		return b;
	}

	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		if (!(this.DigestAlgorithm.Algorithm.ObjectId.Equals("1.3.14.3.2.26"))) {
			BerStream c = new BerStream();
			this.DigestAlgorithm.Encode(c);
			c.SetContextTag(160);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		if (!(this.SignatureAlgorithm.Parameters2.Algorithm.ObjectId.Equals("1.3.14.3.2.26"))) {
			BerStream c = new BerStream();
			this.SignatureAlgorithm.Encode(c);
			c.SetContextTag(161);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		// The mask generator is written only once its identifier has been set or decoded.
		if (!string.IsNullOrEmpty(this.MaskGenAlgorithm.Algorithm.ObjectId)) {
			BerStream c = new BerStream();
			this.MaskGenAlgorithm.Encode(c);
			c.SetContextTag(162);
			b.WriteRawEncoding(c.BuildEncoding());
		}
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
}

}
