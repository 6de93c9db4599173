/*
 * Encodes and decodes a SEQUENCE of a type identifier and a [0] explicit value (tag 160). Decoding
 * reads the value for only two identifiers: as a UTF8String for the first and as an octet string
 * for the second. For any other identifier the value is left unread, and end-of-contents handling
 * follows straight after the identifier. GeneralName reads the decoded bytes through
 * ExplicitValue.Inner.
 */
using System;

namespace Asn1Codec
{
	internal sealed class OtherName : Asn1Object
    {
		
		internal Asn1ObjectIdentifier TypeId = new Asn1ObjectIdentifier();

		/*
		 * OtherName ::= SEQUENCE {
		 *		type-id OBJECT IDENTIFIER,
		 *		value [0] EXPLICIT ANY DEFINED BY type-id }
		 */
		internal TaggedElement ExplicitValue;
		public OtherName() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			ExplicitValue = new TaggedElement(160);
			
		}

		public override void Encode(BerStream a)
		{
			BerStream b = new BerStream();

			this.TypeId.Encode(b);
			ExplicitValue.Encode(b);

			b.SetContextTag(Tag);
			a.WriteRawEncoding(b.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = TypeId.Decode(a, b);
			if (!TypeId.Complete)
			{
				return b;
			}

            if (TypeId.ObjectId.Equals("1.3.6.1.4.1.311.20.2.3"))
            {
				b = this.ExplicitValue.DecodeWith(a, b, new Asn1Utf8String());
				if (!this.ExplicitValue.Complete)
				{
					return b;
				}
			}
            else if(TypeId.ObjectId.Equals("1.3.6.1.4.1.311.25.1"))
            {
				b = this.ExplicitValue.DecodeWith(a, b, new Asn1OctetString());
				if (!this.ExplicitValue.Complete)
				{
					return b;
				}
			}

			b = this.DecodeEndOfContents(a, b);

			return b;
		}

	}
}
