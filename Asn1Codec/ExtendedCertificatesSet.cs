/*
 * Encodes a SET of certificate choices into a scratch stream and wraps it under Tag; SignedData
 * replaces this tag with 160 ([0]). Decoded children are created as CertificateChoice, which is
 * the type each child is cast to during encoding.
 */
using System;
using Asn1Codec;

namespace Asn1Codec
{
	// ExtendedCertificatesAndCertificates ::= SET OF ExtendedCertificateOrCertificate 
	internal sealed class ExtendedCertificatesSet : Asn1Constructed
    {
		public ExtendedCertificatesSet() : base()
		{
			Tag = (SET | CONSTRUCTED);
		}

		public override void Encode(BerStream enout)
		{
			BerStream sv = new BerStream();

			for (int i = 0; i < Children.Y(); i++)
			{
				if (!(Children.e(i) is Asn1Object))
					throw new ErrorCodeException(222, "Type validation error in ExtendedCertificatesAndCertificates.");
				((CertificateChoice)Children.e(i)).Encode(sv);
			}

			sv.SetContextTag(Tag);
			enout.WriteRawEncoding(sv.BuildEncoding());

		}

		protected internal override Asn1Object CreateChild()
		{
			return new CertificateChoice();
		}
	}
}
