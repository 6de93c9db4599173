/*
 * Encodes and decodes a SEQUENCE (tag byte 48) of an integer followed by an octet string, building
 * the body in a scratch stream and then wrapping it in its own tag.
 */
using System;

namespace Asn1Codec {
internal sealed class AlgorithmPairSequence : Asn1Object {
	internal Asn1Integer Version = new Asn1Integer();
	internal Asn1OctetString Payload = new Asn1OctetString();
	public AlgorithmPairSequence() {
		Tag = 48;
	}

	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Version.Encode(b);
		Payload.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		// The octet string is read only after the integer completes; otherwise this object stays
		// unfinished.
		b = this.Version.Decode(a, b);
		if (!(this.Version.Complete)) {
			return b;
		}
		b = this.Payload.Decode(a, b);
		if (!(this.Payload.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
