/*
 * Adds nothing to Asn1OctetString; it only gives that type another name.
 */
namespace Asn1Codec {
internal sealed class OctetStringWrapper : Asn1OctetString {
}

}
