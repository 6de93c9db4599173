/*
 * Encodes a SEQUENCE whose children must all be GeneralName objects, each of which encodes its own
 * choice. A wrong child type throws 222 before the caller's stream is written. Decoded children
 * are created as GeneralName.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class GeneralNames : Asn1Constructed
    {
		public GeneralNames() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}


		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is GeneralName))
					throw new ErrorCodeException(222, "Type validation error in Extensions.");
				((GeneralName)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override Asn1Object CreateChild()
		{
			return new GeneralName();
		}
	}
}
