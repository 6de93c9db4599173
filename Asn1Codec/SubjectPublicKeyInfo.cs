/*
 * A SEQUENCE of an algorithm identifier and a bit string. After both decode, the bit string
 * content is parsed into PublicKeyMaterial according to the algorithm's object identifier. Encode
 * writes only the two parsed fields, so PublicKeyMaterial does not change the output.
 */
using System;

namespace Asn1Codec {
internal sealed class SubjectPublicKeyInfo : Asn1Object {
	internal ParameterizedAlgorithmIdentifier Algorithm = new ParameterizedAlgorithmIdentifier();
	internal Asn1BitString PublicKeyBits = new Asn1BitString();
	internal Asn1Object PublicKeyMaterial = null;
	public SubjectPublicKeyInfo() {
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		this.Algorithm.Encode(b);
		this.PublicKeyBits.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		b = this.Algorithm.Decode(a, b);
		if (!(this.Algorithm.Complete)) {
			return b;
		}
		b = this.PublicKeyBits.Decode(a, b);
		if (!(this.PublicKeyBits.Complete)) {
			return b;
		}
		byte[] c = this.PublicKeyBits.Contents;
		// The first content byte is the unused-bit count and must be 0; the remaining bytes form
		// the key. For example, 5 content bytes give a 4-byte d.
		if(c[0] != 0) {
			throw new ErrorCodeException(225, "Unrecognized public key format.");
		}
		byte[] d = new byte[(c.Length - 1)];
		ArrayCopier.Copy(c, 1, d, 0, d.Length);
		if (this.Algorithm.Algorithm.ObjectId.Equals("1.2.840.113549.1.1.1")) {
			this.PublicKeyMaterial = new RsaPublicKeyStructure();
			this.PublicKeyMaterial.Decode(d, 0);
		}
		else {
			if (this.Algorithm.Algorithm.ObjectId.Equals("1.2.840.10040.4.1")) {
				this.PublicKeyMaterial = new Asn1RawInteger();
				this.PublicKeyMaterial.Decode(d, 0);
			}
			else {
				if (this.Algorithm.Algorithm.ObjectId.Equals("1.2.840.10045.2.1")) {
					// For these identifiers the key bytes are kept unparsed, wrapped as a bit
					// string.
					this.PublicKeyMaterial = new Asn1BitString(d);
				}
				else {
					if (this.Algorithm.Algorithm.ObjectId.Equals("1.3.101.112") || (this.Algorithm.Algorithm.ObjectId.Equals("1.3.101.113"))) {
						this.PublicKeyMaterial = new Asn1BitString(d);
					}
					else {
						// Any other identifier raises error 225.
						throw new ErrorCodeException(225, "Unrecognized public key format (algorithm: " + (this.Algorithm.Algorithm.ObjectId) + ").");
					}
				}
			}
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
