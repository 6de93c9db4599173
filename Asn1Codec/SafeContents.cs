/*
 * Encodes a SEQUENCE of EncryptedContentInfo children into a scratch stream and wraps it under
 * Tag. Any other child type throws 222 before enout is written. Decoded children are created as
 * EncryptedContentInfo.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class SafeContents : Asn1Constructed
    {

		public SafeContents() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}


		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is EncryptedContentInfo))
					throw new ErrorCodeException(222, "Type validation error in SafeContents.");
				((EncryptedContentInfo)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());

		}

		protected internal override Asn1Object CreateChild()
		{
			return new EncryptedContentInfo();
		}

	}
}
