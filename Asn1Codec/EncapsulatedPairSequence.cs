/*
 * A SEQUENCE of a raw-captured sequence followed by a raw-captured primitive, so each part can
 * re-encode from the bytes it was decoded from. Header must complete before Body is read.
 */
namespace Asn1Codec {
internal sealed class EncapsulatedPairSequence : Asn1Object {
	internal RawEncodedSequence Header = new RawEncodedSequence();
	internal RawEncodedPrimitive Body = new RawEncodedPrimitive();
	public EncapsulatedPairSequence() {
		base.Tag = 48;
	}

	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Header.Encode(b);
		Body.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		b = this.Header.Decode(a, b);
		if (!(this.Header.Complete)) {
			return b;
		}
		b = this.Body.Decode(a, b);
		if (!(this.Body.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
