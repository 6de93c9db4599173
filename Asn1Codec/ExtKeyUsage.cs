/*
 * Encodes a SEQUENCE of object identifiers and throws error 222 for any child that is not an
 * Asn1ObjectIdentifier. Decoded children are created as Asn1ObjectIdentifier, so they pass that
 * check when re-encoded.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class ExtKeyUsage : Asn1Constructed
    {
		public ExtKeyUsage() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is Asn1ObjectIdentifier))
					throw new ErrorCodeException(222, "Type validation error in ExtKeyUsage.");
				((Asn1ObjectIdentifier)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());

		}

		protected internal override Asn1Object CreateChild()
		{
			return new Asn1ObjectIdentifier();
		}

	}
}
