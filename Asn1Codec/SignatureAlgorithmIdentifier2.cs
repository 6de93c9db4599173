/*
 * The signature algorithm field, using the inherited parameterized algorithm-identifier codec
 * unchanged.
 */
namespace Asn1Codec
{
	internal sealed class SignatureAlgorithmIdentifier2 : ParameterizedAlgorithmIdentifier
    {
		public SignatureAlgorithmIdentifier2() : base()
		{
		}
	}
}
