/*
 * Adds nothing to Asn1Integer; it only gives that type another name.
 */
namespace Asn1Codec {
internal sealed class VersionInteger : Asn1Integer {
}

}
