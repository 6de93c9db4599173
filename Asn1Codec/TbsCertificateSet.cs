/*
 * A SET of ExtendedCertificateInfo children, which CreateChild supplies during decoding. Encode
 * writes them in stored order and raises error 222 for any other child type.
 */
using System;

namespace Asn1Codec {
internal sealed class TbsCertificateSet : Asn1Constructed {
	public TbsCertificateSet() {
		Tag = 49;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		int c = 0;
		while (c < Children.Count) {
			if (!(Children.GetAt(c) is ExtendedCertificateInfo))
			{
				throw new ErrorCodeException(222, "Type validation error in RDNSequence.");
			}
			((ExtendedCertificateInfo) Children.GetAt(c)).Encode(b);
			c++;
		}
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override Asn1Object CreateChild() {
		return new ExtendedCertificateInfo();
	}
}

}
