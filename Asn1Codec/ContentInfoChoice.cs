/*
 * Decodes and encodes a SEQUENCE of a content-type object identifier and an optional [0] explicit
 * element (tag byte 160), whose inner decoder is picked by matching that identifier. The receiver
 * passed to the constructor is handed to the receiver-aware inner decoders, so they can pass
 * content on to it. An identifier that matches none of the listed ones raises error 224.
 */
using System;

namespace Asn1Codec {
internal sealed class ContentInfoChoice : Asn1Object {
	private IDataReceiver receiver;
	internal ObjectIdentifierValue ContentType = new ObjectIdentifierValue();
	internal TaggedElement ContentTagged = new TaggedElement(160);
	public ContentInfoChoice() {
		base.Tag = 48;
	}
	public ContentInfoChoice(IDataReceiver a) {
		receiver = a;
		base.Tag = 48;
	}
	public override void Encode(BerStream a) {
		BerStream b = new BerStream();
		ContentType.Encode(b);
		if(ContentTagged.IsEnabled()) ContentTagged.Encode(b);
		b.SetContextTag(Tag);
		a.WriteRawEncoding(b.BuildEncoding());
	}
	protected internal override int DecodeContent(byte[] a, int b) {
		b = ContentType.Decode(a, b);
		if (!ContentType.Complete) {
			return b;
		}
		// Counts the bytes the identifier used. For example, a 2-byte header plus 9 content bytes
		// gives 11, and a definite Length of 11 means no [0] element follows.
		int c = ContentType.HeaderLength + ContentType.Length;
		if (Indefinite) {
			// Two bytes are needed to test for the end-of-contents marker; with fewer, decoding
			// pauses here.
			if (b + 1 >= a.Length) {
				return b;
			}
			if (ReadUnsignedByte(a, b) == 0 && ReadUnsignedByte(a, b + 1) == 0) {
				ContentTagged.SetEnabled(false);
			}
		}
		else {
			if (c >= Length) {
				ContentTagged.SetEnabled(false);
			}
		}
		if(ContentTagged.IsEnabled()) {
		if (ContentType.ObjectId.Equals("1.2.840.113549.1.7.3")) {
			// DecodeWith keeps an Inner it already holds, so on a resumed call the new object
			// built here is not used.
			b = ContentTagged.DecodeWith(a, b, new SignedDataHeader(receiver));
		} else {
			if (ContentType.ObjectId.Equals("1.2.840.113549.1.7.2")) {
				b = ContentTagged.DecodeWith(a, b, new SignedData(receiver));
			} else {
				if (ContentType.ObjectId.Equals("1.2.840.113549.1.7.1")) {
					b = ContentTagged.DecodeWith(a, b, new StreamingOctetString(receiver));
				} else {
					if (ContentType.ObjectId.Equals("1.2.840.113549.1.9.16.1.9")) {
						b = ContentTagged.DecodeWith(a, b, new DigestedData(receiver));
					} else {
						if (ContentType.ObjectId.Equals("1.2.840.113549.1.7.6")) {
							b = ContentTagged.DecodeWith(a, b, new EncapsulatedContentInfo());
						} else {
							if (ContentType.ObjectId.Equals("1.3.6.1.5.5.7.12.3")) {
								b = ContentTagged.DecodeWith(a, b, new RawOctetString());
							}
							else {
								throw new ErrorCodeException(224, "Unrecognized Content-Type object identifier " + (ContentType.ObjectId));
							}
						}
					}
				}
			}
		}
		}
		if (ContentTagged.IsEnabled()) {
			if (!(this.ContentTagged.Complete)) {
				return b;
			}
		}
		b = this.DecodeEndOfContents(a, b);
		return b;
	}
}

}
