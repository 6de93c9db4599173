/*
 * Encode-only: writes SEQUENCE { SEQUENCE { Identifier }, BIT STRING of Data }, nesting through
 * paired begin and end calls on one stream.
 */
namespace Asn1Codec {
internal sealed class DsaAlgorithmSequence : Asn1Object {
	internal string Identifier;
	internal byte[] Data;
	public DsaAlgorithmSequence() {
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		b.BeginSequence();
		b.BeginSequence();
		b.WriteObjectIdentifier(Identifier);
		b.EndSequence();
		b.WriteBitStringWithTag(Data, 3);
		b.EndSequence();
		a.WriteRawEncoding(b.BuildEncoding());
	}
}

}
