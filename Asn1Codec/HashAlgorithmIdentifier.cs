/*
 * Adds nothing; it gives ParameterizedAlgorithmIdentifier another name for the hash field.
 */
namespace Asn1Codec {
internal sealed class HashAlgorithmIdentifier : ParameterizedAlgorithmIdentifier {
}

}
