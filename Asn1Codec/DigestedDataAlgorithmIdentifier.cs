/*
 * The digest algorithm field of DigestedData, which relies wholly on the inherited
 * algorithm-identifier codec.
 */
namespace Asn1Codec
{
	// DigestEncryptionAlgorithmIdentifier ::= AlgorithmIdentifier
	internal sealed class DigestedDataAlgorithmIdentifier : ParameterizedAlgorithmIdentifier
    {
		public DigestedDataAlgorithmIdentifier() : base()
		{
		}

	}
}
