/*
 * An octet-string type for the encrypted content, with no added behaviour.
 */
namespace Asn1Codec
{
	internal sealed class EncryptedContentOctets : Asn1OctetString
    {
		public EncryptedContentOctets() : base()
		{
			
		}

	}
}
