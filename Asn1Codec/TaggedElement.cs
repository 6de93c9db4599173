/*
 * An explicitly tagged wrapper: the base decoder reads its own header, then the wrapped Inner
 * object decodes the content, and the wrapper ends once Inner completes. DecodeWith lets the
 * caller choose the Inner type on first use, while Decode falls back to a generic object.
 */
namespace Asn1Codec {
internal sealed class TaggedElement : Asn1Object {
	internal Asn1Object Inner = null;
	public TaggedElement() {
		base.Tag = 160;
	}
	public TaggedElement(int a) {
		base.Tag = a;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		this.Inner.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	public override int Decode(byte[] a, int b) {
		if(Complete) {
			return b;
		}
		b = base.Decode(a, b);
		if (this.Inner == null) {
			this.Inner = new Asn1Object();
		}
		b = this.Inner.Decode(a, b);
		if (!(this.Inner.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}

	public int DecodeWith(byte[] a, int b, Asn1Object c) {
		b = base.Decode(a, b);
		if (this.Inner == null) {
			this.Inner = c;
		}
		b = this.Inner.Decode(a, b);
		if (!(this.Inner.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
	/// <summary>
	/// Content is decoded through Inner instead, so this step consumes nothing.
	/// </summary>
	protected internal override int DecodeContent(byte[] a, int b) {
		return b;
	}
}

}
