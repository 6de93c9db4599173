/*
 * A SET (tag byte 49) of VersionedSequenceBase children. Before the base class parses the
 * children, it also copies its whole content, Length bytes, into Contents.
 */
using System;

namespace Asn1Codec {
internal sealed class SetOfAttributeValues : Asn1Constructed {
	public SetOfAttributeValues() {
		base.Tag = 49;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		int c = 0;
		while (c < Children.Count) {
			// Raises error 222 if any child is of another type.
			if (!(Children.GetAt(c) is VersionedSequenceBase))
			{
				throw new ErrorCodeException(222, "Type validation error in SetOfAttributeValues.");
			}
			((VersionedSequenceBase) Children.GetAt(c)).Encode(b);
			c++;
		}
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		Contents = TextUtil.CopyRange(a, b, Length);
		return base.DecodeContent(a, b);
	}

	protected internal override Asn1Object CreateChild() {
		return new VersionedSequenceBase();
	}
}

}
