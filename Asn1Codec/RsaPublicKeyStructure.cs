/*
 * A SEQUENCE of two raw integers, modulus then exponent, decoded in order and encoded from the
 * same two fields.
 */
namespace Asn1Codec {
internal sealed class RsaPublicKeyStructure : Asn1Object {
	internal static char[] CharBuffer;
	internal Asn1RawInteger Modulus = new Asn1RawInteger();
	internal Asn1RawInteger Exponent = new Asn1RawInteger();
	public RsaPublicKeyStructure() {
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Modulus.Encode(b);
		Exponent.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	/// <summary>
	/// The exponent is read only after the modulus completes; an unfinished modulus stops decoding
	/// with this object incomplete.
	/// </summary>
	protected internal override int DecodeContent(byte[] a, int b) {
		b = this.Modulus.Decode(a, b);
		if (!(this.Modulus.Complete)) {
			return b;
		}
		b = this.Exponent.Decode(a, b);
		if (!(this.Exponent.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
