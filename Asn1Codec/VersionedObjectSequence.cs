/*
 * A SEQUENCE of an object identifier, a hash algorithm identifier and a streaming octet string,
 * read and written in that order.
 */
namespace Asn1Codec {
internal sealed class VersionedObjectSequence : Asn1Object {
	internal StreamingOctetString ContextTag;
	internal ObjectIdentifierValue Identifier = new ObjectIdentifierValue();
	internal HashAlgorithmIdentifier HashAlgorithm = new HashAlgorithmIdentifier();
	public VersionedObjectSequence() {
		base.Tag = 48;
		// Without a receiver, the octet string takes the primitive context tag byte 128 and keeps
		// its content in memory.
		this.ContextTag = new StreamingOctetString();
		this.ContextTag.SetTag(128);
	}
	public VersionedObjectSequence(IDataReceiver a) {
		base.Tag = 48;
		// With a receiver, it takes the constructed context tag byte 160 and hands content to the
		// receiver as it is decoded.
		this.ContextTag = new StreamingOctetString(a);
		this.ContextTag.SetTag(160);
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Identifier.Encode(b);
		HashAlgorithm.Encode(b);
		this.ContextTag.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		b = this.Identifier.Decode(a, b);
		if (!(this.Identifier.Complete)) {
			return b;
		}
		b = this.HashAlgorithm.Decode(a, b);
		if (!(this.HashAlgorithm.Complete)) {
			return b;
		}
		// The octet string is reached only after both identifiers complete.
		b = this.ContextTag.Decode(a, b);
		if (!(this.ContextTag.Complete)) {
			return b;
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}
}
