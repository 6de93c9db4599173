/*
 * Adds nothing to Asn1ObjectIdentifier; it only gives that type another name.
 */
namespace Asn1Codec {
internal sealed class ObjectIdentifierValue : Asn1ObjectIdentifier {
}

}
