/*
 * Encodes a SEQUENCE of OtherPrimeInfo entries, which forms RsaPrivateKey's optional tail. Any
 * other child type throws 222 before anything reaches the caller's stream. Decoded children are
 * created as OtherPrimeInfo, so they pass that check when re-encoded.
 */
using System;


namespace Asn1Codec
{
    internal sealed class OtherPrimeInfos : Asn1Constructed
    {

        public OtherPrimeInfos() : base()
        {
            Tag = (SEQUENCE | CONSTRUCTED);
        }

        public override void Encode(BerStream a)
        {
            BerStream enouts = new BerStream();
            for (int i = 0; i < Children.Y(); i++)
            {
                if (!(Children.e(i) is OtherPrimeInfo))
                    throw new ErrorCodeException(222, "Type validation error in OtherPrimeInfos.");
                ((OtherPrimeInfo)Children.e(i)).Encode(enouts);
            }

            enouts.SetContextTag(Tag);
            a.WriteRawEncoding(enouts.BuildEncoding());

        }

        protected internal override Asn1Object CreateChild()
        {
            return new OtherPrimeInfo();
        }

    }
}
