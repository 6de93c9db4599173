/*
 * A SEQUENCE of certificate fields: an optional [0] version, a serial, an algorithm identifier, an
 * issuer name, a pair of times, a subject name and public key info, followed by optional [1], [2]
 * and [3] fields. The tail fields start disabled. Each is enabled only if the next tag byte
 * matches, and that test runs once, recorded in a flag so that resumed calls do not repeat it. The
 * serial and both names keep their raw bytes so they can re-encode from the input.
 */
using System;

namespace Asn1Codec {
internal sealed class SignerInfoStructure : Asn1Object {
	internal TaggedElement Version = new TaggedElement(160);
	internal RawEncodedPrimitive RawSerial = new RawEncodedPrimitive();
	internal ParameterizedAlgorithmIdentifier SignatureAlgorithm = new ParameterizedAlgorithmIdentifier();
	internal RawEncodedSequence IssuerName = new RawEncodedSequence();
	internal TwoComponentSequence ValidityPeriod = new TwoComponentSequence();
	internal RawEncodedSequence SubjectName = new RawEncodedSequence();
	internal SubjectPublicKeyInfo PublicKeyInfo = new SubjectPublicKeyInfo();
	internal Asn1Any IssuerUniqueId = new Asn1Any();
	internal Asn1Any SubjectUniqueId = new Asn1Any();
	internal Asn1Any Extensions = new Asn1Any();
	private bool issuerUniqueIdChecked = false;
	private bool subjectUniqueIdChecked = false;
	private bool extensionsChecked = false;
	public SignerInfoStructure() {
		Tag = 48;
		IssuerUniqueId.SetTag(161);
		SubjectUniqueId.SetTag(162);
		this.Extensions.SetTag(163);
		IssuerUniqueId.SetEnabled(false);
		SubjectUniqueId.SetEnabled(false);
		this.Extensions.SetEnabled(false);
		// Version is an explicit [0] wrapper whose Inner decodes as a VersionInteger.
		Version.Inner = new VersionInteger();
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		if(Version.Enabled) {
			Version.Encode(b);
		}
		RawSerial.Encode(b);
		SignatureAlgorithm.Encode(b);
		IssuerName.Encode(b);
		this.ValidityPeriod.Encode(b);
		SubjectName.Encode(b);
		PublicKeyInfo.Encode(b);
		b.SetContextTag(Tag);
		if(IssuerUniqueId.IsEnabled()) {
			IssuerUniqueId.SetTag(161);
			IssuerUniqueId.Encode(b);
		}
		if(SubjectUniqueId.IsEnabled()) {
			SubjectUniqueId.SetTag(162);
			SubjectUniqueId.Encode(b);
		}
		if(this.Extensions.IsEnabled()) {
			this.Extensions.SetTag(163);
		this.Extensions.Encode(b); }
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		// With no byte available the version tag cannot be tested, so nothing is consumed.
		if (b >= a.Length) {
			return b;
		}
		if (base.ReadUnsignedByte(a, b) == 160) {
			b = Version.Decode(a, b);
		}
		else
		{
		 // Without a [0] tag the version is disabled and Encode omits it; a version already
		 // completed on an earlier call stays enabled.
		 if(!Version.Complete) { Version.SetEnabled(false); }
		}
		b = RawSerial.Decode(a, b);
		if (!(RawSerial.Complete)) {
			return b;
		}
		b = SignatureAlgorithm.Decode(a, b);
		if (!(this.SignatureAlgorithm.Complete)) {
			return b;
		}
		b = IssuerName.Decode(a, b);
		if (!(IssuerName.Complete)) {
			return b;
		}
		b = this.ValidityPeriod.Decode(a, b);
		if (!(this.ValidityPeriod.Complete)) {
			return b;
		}
		b = SubjectName.Decode(a, b);
		if (!(SubjectName.Complete)) {
			return b;
		}
		b = PublicKeyInfo.Decode(a, b);
		if (!(PublicKeyInfo.Complete)) {
			return b;
		}
		if(!issuerUniqueIdChecked) {
			// Each presence test needs one byte; with none left, decoding pauses before the test
			// so that it runs on a later call.
			if (b >= a.Length) {
				return b;
			}
			CheckIssuerUniqueId(a, b);
		}
		if(IssuerUniqueId.IsEnabled()) {
			b = IssuerUniqueId.Decode(a, b);
		}
		if(!subjectUniqueIdChecked) {
			if (b >= a.Length) {
				return b;
			}
			CheckSubjectUniqueId(a, b);
		}
		if(SubjectUniqueId.IsEnabled()) {
			b = SubjectUniqueId.Decode(a, b);
		}
		if(!extensionsChecked) {
			if (b >= a.Length) {
				return b;
			}
			CheckExtensions(a, b);
		}
		if(this.Extensions.IsEnabled()) {
			b = this.Extensions.Decode(a, b);
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}

	private void CheckIssuerUniqueId(byte[] a, int b) {
		if (this.ReadUnsignedByte(a, b) == 161) {
			IssuerUniqueId.SetEnabled(true);
		}
		issuerUniqueIdChecked = true;
	}

	private void CheckSubjectUniqueId(byte[] a, int b) {
		if (this.ReadUnsignedByte(a, b) == 162) {
			SubjectUniqueId.SetEnabled(true);
		}
		subjectUniqueIdChecked = true;
	}

	private void CheckExtensions(byte[] a, int b) {
		if (this.ReadUnsignedByte(a, b) == 163) {
			this.Extensions.SetEnabled(true);
		}
		extensionsChecked = true;
	}
}

}
