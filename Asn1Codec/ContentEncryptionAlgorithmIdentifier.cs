/*
 * Names the content-encryption algorithm field and adds nothing to the inherited parameterized
 * algorithm-identifier codec.
 */
namespace Asn1Codec
{
	internal sealed class ContentEncryptionAlgorithmIdentifier : ParameterizedAlgorithmIdentifier
    {
		public ContentEncryptionAlgorithmIdentifier() : base()
		{
		}
	}
}
