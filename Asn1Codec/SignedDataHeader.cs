/*
 * A SEQUENCE of a version, a set of certificates and a VersionedObjectSequence, encoded and
 * decoded in that order. The receiver passed to the constructor goes to the
 * VersionedObjectSequence, whose streaming octet string can deliver content to it. The
 * parameterless constructor gives it no receiver.
 */
using System;

namespace Asn1Codec {
internal sealed class SignedDataHeader : Asn1Object {
	internal VersionedObjectSequence Contents2;
	internal VersionInteger Version = new VersionInteger();
	internal TbsCertificateSet CertificateSet = new TbsCertificateSet();
	public SignedDataHeader() {
		base.Tag = 48;
		Contents2 = new VersionedObjectSequence();
	}
	public SignedDataHeader(IDataReceiver a) {
		base.Tag = 48;
		Contents2 = new VersionedObjectSequence(a);
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		this.Version.Encode(b);
		CertificateSet.Encode(b);
		Contents2.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	/// <summary>
	/// Each part must complete before the next is read; otherwise decoding stops with this object
	/// unfinished.
	/// </summary>
	protected internal override int DecodeContent(byte[] a, int b) {
		b = this.Version.Decode(a, b);
		if (!(this.Version.Complete)) {
			return b;
		}
		b = this.CertificateSet.Decode(a, b);
		if (!(this.CertificateSet.Complete)) {
			return b;
		}
		b = this.Contents2.Decode(a, b);
		if (!(this.Contents2.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
