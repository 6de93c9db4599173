/*
 * A SEQUENCE of a version integer, a SignedDataContent and a field of any type, handled in that
 * order.
 */
using System;

namespace Asn1Codec {
internal sealed class SignedDataVersioned : Asn1Object {
	internal VersionInteger Version = new VersionInteger();
	internal SignedDataContent Content = new SignedDataContent();
	internal Asn1Any Extensions = new Asn1Any();
	public SignedDataVersioned() {
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		this.Version.Encode(b);
		Content.Encode(b);
		Extensions.Encode(b);
		b.SetContextTag(base.Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	/// <summary>
	/// Each part must complete before the next is read; an unfinished part returns the offset
	/// reached, and the end-of-contents step is not reached.
	/// </summary>
	protected internal override int DecodeContent(byte[] a, int b) {
		b = this.Version.Decode(a, b);
		if (!(Version.Complete)) {
			return b;
		}
		b = this.Content.Decode(a, b);
		if (!(this.Content.Complete)) {
			return b;
		}
		b = this.Extensions.Decode(a, b);
		if (!(this.Extensions.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
