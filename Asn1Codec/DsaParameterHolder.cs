/*
 * Encode-only: builds SEQUENCE { SEQUENCE { fixed algorithm identifier, AlgorithmOid }, BIT STRING
 * of PublicKeyBytes }, using one scratch stream for the inner sequence and another for the outer.
 */
namespace Asn1Codec {
internal sealed class DsaParameterHolder : Asn1Object {
	internal string AlgorithmOid;
	internal byte[] PublicKeyBytes;
	public DsaParameterHolder() {
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		b.UseSequenceTag();
		b.WriteObjectIdentifier("1.2.840.10045.2.1");
		b.WriteObjectIdentifier(AlgorithmOid);
		BerStream c = new BerStream();
		c.UseSequenceTag();
		c.WriteRawEncoding(b.BuildEncoding());
		c.WriteBitStringWithTag(PublicKeyBytes, 3);
		a.WriteRawEncoding(c.BuildEncoding());
	}
}

}
