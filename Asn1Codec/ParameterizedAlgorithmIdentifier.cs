/*
 * An algorithm identifier SEQUENCE: an object identifier plus optional parameters, whose decoder
 * is chosen by matching that identifier. Presence of the parameters is tested once, by length or
 * by an end-of-contents marker, and absent parameters are disabled so that Encode omits them too.
 * An identifier that is not matched keeps the generic parameters object, which has tag checking
 * turned off.
 */
using System;

namespace Asn1Codec {
internal class ParameterizedAlgorithmIdentifier : Asn1Object {
	internal Asn1ObjectIdentifier Algorithm = new Asn1ObjectIdentifier();
	public Asn1Object Parameters = new Asn1Object();
	private bool parametersChecked = false;
	public ParameterizedAlgorithmIdentifier() {
		base.Tag = 48;
		Parameters.SetCheckTagFlag(false);
		Parameters.SetEnabled(true);
	}

	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		Algorithm.Encode(b);
		if (Parameters.IsEnabled()) Parameters.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}

	protected internal override int DecodeContent(byte[] a, int b) {
		b = Algorithm.Decode(a, b);
		// With an indefinite length, two bytes must be present before the end-of-contents test can
		// run, so decoding pauses if they are missing.
		if (!Algorithm.Complete || (Indefinite && b + 1 >= a.Length)) {
			return b;
		}
		if (!parametersChecked) {
			// Passes the bytes used by the identifier. For example, a 2-byte header plus 7 content
			// bytes gives 9, and a Length of 9 then means no parameters follow.
			CheckParameterPresence(Algorithm.HeaderLength + Algorithm.Length, a, b);
		}
		if(Parameters.IsEnabled()) {
		if (Algorithm.ObjectId.Equals("1.2.840.113549.1.1.10")) {
			Parameters = new SignerDigestInfo();
		}
		else {
			if (Algorithm.ObjectId.Equals("1.2.840.10045.2.1")) {
				Parameters = new Asn1ObjectIdentifier();
			}
			else {
				if (Algorithm.ObjectId.Equals("1.2.840.113549.1.1.7")) {
					Parameters = new TaggedAlgorithmIdentifier();
				}
				else {
					if (Algorithm.ObjectId.Equals("1.2.840.113549.1.1.9")) {
						Parameters = new Asn1OctetString();
					}
					else {
						if (Algorithm.ObjectId.Equals("1.2.840.113549.3.2")) {
							Parameters = new AlgorithmPairSequence();
						}
					}
				}
			}
		}
		b = this.Parameters.Decode(a, b);
		if (!(this.Parameters.Complete)) {
			return b;
		}
		this.Parameters.UseReadTag();
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}

	protected internal void CheckParameterPresence(int a, byte[] b, int c) {
		if (Indefinite) {
			// Two zero bytes are the end-of-contents marker, so nothing follows the identifier.
			if ((ReadUnsignedByte(b, c) == 0 && ReadUnsignedByte(b, c+1) == 0)) {
				Parameters.SetEnabled(false); 
			}
		}
		else {
			if (a >= Length) {
				Parameters.SetEnabled(false);
			}
		}
		// Recorded so that a resumed call does not repeat the test at a later offset.
		parametersChecked = true;
	}
}

}
