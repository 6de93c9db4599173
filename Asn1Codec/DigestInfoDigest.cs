/*
 * An octet-string type for the digest value inside DigestInfo, with no added behaviour.
 */
namespace Asn1Codec
{
	internal sealed class DigestInfoDigest : Asn1OctetString
    {
		public DigestInfoDigest() : base()
		{
		}
	}
}
