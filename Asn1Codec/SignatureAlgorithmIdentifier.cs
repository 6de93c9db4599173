/*
 * Adds nothing; it gives ParameterizedAlgorithmIdentifier another name for the signature field.
 */
namespace Asn1Codec {
internal sealed class SignatureAlgorithmIdentifier : ParameterizedAlgorithmIdentifier {
}

}
