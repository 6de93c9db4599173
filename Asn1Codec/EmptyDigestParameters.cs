/*
 * Adds nothing; it gives ParameterizedAlgorithmIdentifier another name for use as a field type.
 */
namespace Asn1Codec {
internal sealed class EmptyDigestParameters : ParameterizedAlgorithmIdentifier {
}

}
