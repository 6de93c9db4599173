/*
 * Encodes a SET of SignerInfo children into a scratch stream and wraps it under the SET tag. Any
 * other child type throws 222. Decoded children are created as SignerInfo.
 */
namespace Asn1Codec
{
	using System;

	internal sealed class SignerInfos : Asn1Constructed
    {
		public SignerInfos() : base()
		{
			Tag = (SET | CONSTRUCTED);
		}


		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is SignerInfo))
					throw new ErrorCodeException(222, "Type validation error in SignerInfos.");
				((SignerInfo)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());

		}

		protected internal override Asn1Object CreateChild()
		{
			return new SignerInfo();
		}
	}
}
