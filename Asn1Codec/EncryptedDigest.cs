/*
 * An octet-string type for an encrypted digest, adding no behaviour.
 */
namespace Asn1Codec
{
	internal sealed class EncryptedDigest : Asn1OctetString
    {
		public EncryptedDigest() : base()
		{
		}
	}
}
