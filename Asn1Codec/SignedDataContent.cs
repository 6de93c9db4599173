/*
 * A SEQUENCE of a signer-info structure, an algorithm identifier and a bit string, decoded in that
 * order. When RawContent is set, Encode writes those bytes unchanged and skips the fields.
 */
namespace Asn1Codec {
internal sealed class SignedDataContent : Asn1Object {
	internal SignerInfoStructure CertificateInfo = new SignerInfoStructure();
	internal ParameterizedAlgorithmIdentifier SignatureAlgorithm = new ParameterizedAlgorithmIdentifier();
	internal Asn1BitString SignatureValue = new Asn1BitString();
	internal byte[] RawContent = null;
	public SignedDataContent() {
		Tag = 48;
	}
	public override void Encode(BerStream a) {
		if(RawContent != null) { a.WriteRaw(RawContent); } else {
		BerStream b = new BerStream();
		CertificateInfo.Encode(b);
		SignatureAlgorithm.Encode(b);
		SignatureValue.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
		}
	}
	/// <summary>
	/// Decoding here leaves RawContent untouched, so the raw path in Encode applies only when
	/// something else sets it.
	/// </summary>
	protected internal override int DecodeContent(byte[] a, int b) {
		b = CertificateInfo.Decode(a, b);
		if (!CertificateInfo.Complete) {
			return b;
		}
		b = SignatureAlgorithm.Decode(a, b);
		if (!SignatureAlgorithm.Complete) {
			return b;
		}
		b = SignatureValue.Decode(a, b);
		if (!SignatureValue.Complete) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
