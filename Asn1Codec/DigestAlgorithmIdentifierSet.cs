/*
 * Encodes a SET of digest algorithm identifiers, and every child must be a
 * DigestAlgorithmIdentifier. Each child is encoded into a scratch stream, and the result is
 * wrapped under the SET tag.
 */
namespace Asn1Codec
{
	using System;

	//	DigestAlgorithmIdentifiers ::= SET OF DigestAlgorithmIdentifier
	internal sealed class DigestAlgorithmIdentifierSet : Asn1Constructed
    {
		public DigestAlgorithmIdentifierSet() : base()
		{
			Tag = (SET | CONSTRUCTED);
		}


		public override void Encode(BerStream enout)
		{
			// Because the set is built in a scratch stream, a rejected child throws before
			// anything reaches enout.
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is DigestAlgorithmIdentifier))
					throw new ErrorCodeException(222, "Type validation error in DigestAlgorithmIdentifiers.");
				((DigestAlgorithmIdentifier)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());

		}

		protected internal override Asn1Object CreateChild()
		{
			return new DigestAlgorithmIdentifier();
		}
	}
}
