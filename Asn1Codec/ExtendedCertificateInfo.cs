/*
 * A SEQUENCE whose middle field depends on the decoded version: 0 brings an
 * EncapsulatedPairSequence, 2 brings a context octet string, and any other value brings neither. A
 * signature algorithm and an octet string always follow. Encode applies the same version test, so
 * the field written matches the one that would be read.
 */
using System;

namespace Asn1Codec {
internal sealed class ExtendedCertificateInfo : Asn1Object {
	internal VersionInteger Version = new VersionInteger();
	internal EncapsulatedPairSequence Identity = new EncapsulatedPairSequence();
	internal ContextOctetString ExtensionsBlock = new ContextOctetString();
	internal SignatureAlgorithmIdentifier Signature = new SignatureAlgorithmIdentifier();
	internal OctetStringWrapper Payload = new OctetStringWrapper();
	public ExtendedCertificateInfo() {
		Tag = 48;
	}

	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Version.Encode(b);
		// Only Version.Value decides which optional field is written; the field that does not
		// match is ignored even if it is filled.
		if(Version.Value == 0) {
			Identity.Encode(b);
		}
		else {
			if (Version.Value == 2) {
				ExtensionsBlock.Encode(b);
			}
		}
		Signature.Encode(b);
		Payload.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		b = Version.Decode(a, b);
		if (!(this.Version.Complete)) {
			return b;
		}
		// For example, version 1 or 3 goes straight on to the signature algorithm.
		if(Version.Value == 0) {
			b = Identity.Decode(a, b);
			if (!(this.Identity.Complete)) {
				return b;
			}
		}
		else {
			if (Version.Value == 2) {
				b = ExtensionsBlock.Decode(a, b);
				if (!(this.ExtensionsBlock.Complete)) {
					return b;
				}
			}
		}
		b = Signature.Decode(a, b);
		if (!(this.Signature.Complete)) {
			return b;
		}
		b = Payload.Decode(a, b);
		if (!(this.Payload.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
