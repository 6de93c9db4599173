/*
 * A SEQUENCE of three parts, read and written in fixed order: a versioned signed-data block, an
 * algorithm identifier and a bit string.
 */
namespace Asn1Codec {
internal sealed class OriginatorInfoStructure : Asn1Object {
	internal SignedDataVersioned Header = new SignedDataVersioned();
	internal EmptyDigestParameters DigestSet = new EmptyDigestParameters();
	internal Asn1BitString Trailer = new Asn1BitString();
	public OriginatorInfoStructure() {
		Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Header.Encode(b);
		DigestSet.Encode(b);
		Trailer.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		// Each part must be complete before the next one starts; otherwise decoding returns the
		// offset reached, with this object unfinished.
		b = this.Header.Decode(a, b);
		if (!(this.Header.Complete)) {
			return b;
		}
		b = this.DigestSet.Decode(a, b);
		if (!(this.DigestSet.Complete)) {
			return b;
		}
		b = this.Trailer.Decode(a, b);
		if (!(this.Trailer.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
