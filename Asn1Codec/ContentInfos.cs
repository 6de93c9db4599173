/*
 * Encodes a SEQUENCE whose children must all be ContentInfoChoice objects, and creates that same
 * type for decoded children.
 */
using System;


namespace Asn1Codec
{
	internal sealed class ContentInfos : Asn1Constructed
    {
		public ContentInfos() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
		}

		/*
    ContentInfo ::= SEQUENCE {
        contentType ContentType,
        content
        [0] EXPLICIT ANY DEFINED BY contentType OPTIONAL }

    ContentType ::=  OBJECT IDENTIFIER
		 */
		public override void Encode(BerStream a)
		{
			// Children are encoded into a scratch stream first, so a type error thrown partway
			// through leaves the caller's stream untouched; the finished contents are then wrapped
			// under Tag.
			BerStream enouts = new BerStream();
			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is ContentInfoChoice))
					throw new ErrorCodeException(222, "Type validation error in ContentInfos.");
				((ContentInfoChoice)Children.e(i)).Encode(enouts);
			}

			enouts.SetContextTag(Tag);
			a.WriteRawEncoding(enouts.BuildEncoding());

		}

		protected internal override Asn1Object CreateChild()
		{
			return new ContentInfoChoice();
		}

	}
}
