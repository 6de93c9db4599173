/*
 * The digest algorithm field, encoded and decoded entirely by the inherited parameterized
 * algorithm-identifier logic.
 */
namespace Asn1Codec
{
	/*
		DigestAlgorithmIdentifier ::= AlgorithmIdentifier
	*/

	internal sealed class DigestAlgorithmIdentifier : ParameterizedAlgorithmIdentifier
    {
		public DigestAlgorithmIdentifier() : base()
		{

		}

	}
}
