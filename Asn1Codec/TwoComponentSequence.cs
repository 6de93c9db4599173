/*
 * A SEQUENCE of two UTC time values, decoded and encoded in the same fixed order.
 */
namespace Asn1Codec {
internal sealed class TwoComponentSequence : Asn1Object {
	internal Asn1UtcTime NameComponent = new Asn1UtcTime();
	internal Asn1UtcTime ValueComponent = new Asn1UtcTime();
	public TwoComponentSequence() {
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		NameComponent.Encode(b);
		ValueComponent.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		// The second time is read only after the first completes; an unfinished first time stops
		// decoding with this object incomplete.
		b = this.NameComponent.Decode(a, b);
		if (!(this.NameComponent.Complete)) {
			return b;
		}
		b = this.ValueComponent.Decode(a, b);
		if (!(this.ValueComponent.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
