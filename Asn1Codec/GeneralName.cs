/*
 * Encodes and decodes one alternative-name choice whose context tag's low four bits select the
 * kind: 1, 2 and 6 are text, 7 is an IPv4 address and 0 is otherName. TextValue holds the readable
 * form. Encoding supports only kinds 1, 2, 6 and 7 and throws for all others. Decoding overrides
 * Decode itself: it reads the tag byte, decodes a matching inner element, and turns that element's
 * contents into TextValue.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class GeneralName : Asn1Object
    {
		internal string TextValue = "";
		internal int ChoiceTag = 0;

		public GeneralName() : base()
		{
			Tag = 160;
		}

		public override void Encode(BerStream a)
		{
			BerStream c = new BerStream();
			
			
			c.SetContextTag(Tag);

			// Only the low four bits matter; for example, Tag 0x82 gives choice 2.
			ChoiceTag = Tag & 15;

			switch (Tag & 15)
			{
				case 1: // rfc822Name
				case 2: // dNSName
				case 6: // uniformResourceIdentifier
					c.WriteRaw(TextUtil.kP(TextValue));
					break;
				case 7: // iPAddress
					string[] add = TextUtil.s(TextValue, ".");
					// Exactly four dot-separated parts are required. Each part goes through
					// Int32.Parse, which throws on non-numeric text, and is then masked to one
					// byte, so "300" becomes 44.
					if (add.Length != 4)
						throw new ErrorCodeException(TextValue + " not supported");


					byte[] ba = new byte[]
					{
						(byte) (Int32.Parse(add[0]) & 0xff),
						(byte)  (Int32.Parse(add[1]) & 0xff),
						(byte) (Int32.Parse(add[2]) & 0xff),
						(byte)  (Int32.Parse(add[3]) & 0xff)
						
					};

					c.WriteRaw(ba);

					break;
				case 0: // otherName
				case 8: // registeredID
				default:
					throw new ErrorCodeException("SubjectAltName:" + Tag + " not supported.");
			}

			a.WriteRawEncoding(c.BuildEncoding());

		}

		public override int Decode(byte[] a, int c)
		{
			
			if (c >= a.Length)
				return c;

			int start = c;
			Asn1Object element = null;
			// These are the low four bits of the tag byte: 0xA0 gives 0 and 0x87 gives 7.
			ChoiceTag = (int)(ReadUnsignedByte(a, c) & (byte)15);
			

			switch (ChoiceTag)
			{
				case 0: // otherName
				element = new OtherName();
					break;
				case 1: // rfc822Name
				element = new Asn1Ia5String();
					break;
				case 2: // dNSName
					element = new Asn1Ia5String();
					break;
				case 6: // uniformResourceIdentifier
					element = new Asn1Ia5String();
					break;
				case 7: // iPAddress
					element = new Asn1OctetString();
					break;
				default: // other choices are kept as raw contents
					element = new Asn1OctetString();
					break;
			}
			// The stored Tag always takes the primitive context form, so an otherName read as 0xA0
			// is kept as 0x80.
			Tag = ChoiceTag | (byte)128;
			// The inner element receives the exact tag byte from the input, including any
			// constructed bit.
			element.SetTag(ReadUnsignedByte(a, c));
			c = element.Decode(a, c);
			if (!element.Complete)
			{
				// An incomplete inner element makes this method return the starting offset, so the
				// caller sees no progress.
				return start;
			}


			if(ChoiceTag == 0 && ((OtherName)element).TypeId.ObjectId.Equals("1.3.6.1.4.1.311.20.2.3"))
            {
					byte[] bytes = ((OtherName)element).ExplicitValue.Inner.Contents;
					int len = 0;
					// len stops at the first zero byte or at the end of the value, whichever comes
					// first.
					for (len = 0; len < bytes.Length && bytes[len] != 0; len++) ;
					this.TextValue = TextUtil.o(bytes, 0, len);
            }
			else if (ChoiceTag == 7)
			{
				if(element.Contents.Length != 4)
                {
					throw new ErrorCodeException(446, "Error decoding.");
                }
				this.TextValue = ""+ (element.Contents[0] & 0xff) + "." + (element.Contents[1] & 0xff) + "." + (element.Contents[2] & 0xff) + "." + (element.Contents[3] & 0xff);
			}
            else
            {
				this.TextValue = TextUtil.kc(element.Contents);
			}

			// The header and length sizes are copied from the inner element, because this object
			// read no header of its own.
			this.HeaderLength = element.HeaderLength;

			this.Length = element.Length;
            c = this.DecodeEndOfContents(a, c);



			return c;


		}
	}
}
