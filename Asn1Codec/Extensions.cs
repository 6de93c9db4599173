/*
 * Encodes a SEQUENCE of Extension objects into a scratch stream and wraps it under Tag. Any other
 * child type aborts with error 222 before the caller's stream is written. Decoded children are
 * created as Extension.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class Extensions : Asn1Constructed
    {
		public Extensions() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		//Extension ::= SEQUENCE {
        //	extnid      OBJECT IDENTIFIER,
        //	critical    BOOLEAN DEFAULT FALSE,
        //	extnvalue   OCTET STRING }
		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is Extension))
					throw new ErrorCodeException(222, "Type validation error in Extensions.");
				((Extension)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override Asn1Object CreateChild()
		{
			return new Extension();
		}
	}
}
