/*
 * Decodes a name sequence while saving the exact input bytes it spans, and re-encodes from those
 * bytes instead of from the parsed elements.
 */
namespace Asn1Codec {
internal sealed class RawEncodedSequence : Asn1Object {
	internal byte[] RawContent;
	internal RdnSequence Elements = new RdnSequence();
	public RawEncodedSequence() {
		RawContent = null;
	}

	public override void Encode(BerStream a) {
		if (RawContent != null) { a.WriteRaw(RawContent); } else { Elements.Encode(a); }
	}

	public override int Decode(byte[] a, int b) {
		if (Complete) {
			return b;
		}
		int c;
		byte[] d;
		c = b;
		b = Elements.Decode(a, b);
		// Across calls the slices are joined, so RawContent holds every byte consumed. For
		// example, 10 bytes and then 6 bytes give 16.
		if (RawContent == null) {
			RawContent = TextUtil.CopyRange(a, c, b - c);
		}
		else {
			d = new byte[RawContent.Length + (b - c)];
			NetworkHelper.CopyBytes(RawContent, 0, d, 0, RawContent.Length);
			NetworkHelper.CopyBytes(a, c, d, RawContent.Length, b - c);
			RawContent = d;
		}
		Complete = Elements.Complete;
		return b;
	}
}

}
