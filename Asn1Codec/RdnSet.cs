/*
 * A SET (tag byte 49) of VersionedSequence children, which CreateChild supplies. Encode writes the
 * children in stored order and raises error 222 for any other child type.
 */
using System;

namespace Asn1Codec {
internal sealed class RdnSet : Asn1Constructed {
	public RdnSet() {
		Tag = 49;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		int c = 0;
		while (c < Children.Count) {
			if (!(Children.GetAt(c) is VersionedSequence))
			{
				throw new ErrorCodeException(222, "Type validation error in RDNSequence.");
			}
			((VersionedSequence) Children.GetAt(c)).Encode(b);
			c++;
		}
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}

	protected internal override Asn1Object CreateChild() {
		return new VersionedSequence();
	}
}

}
