/*
 * An integer that keeps its decoded content bytes and re-encodes them unchanged under its tag;
 * when none were kept, it falls back to the integer encoding.
 */
namespace Asn1Codec {
internal sealed class RawEncodedPrimitive : Asn1RawInteger {
	internal byte[] RawContent = null;
	public override void Encode(BerStream a) {
		if (RawContent != null) {
			a.WriteBytesWithTag(RawContent, base.Tag);
		}
		else {
			base.Encode(a);
		}
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		if (Length > 0) RawContent = TextUtil.CopyRange(a, b, Length);
		return base.DecodeContent(a, b);
	}
}

}
