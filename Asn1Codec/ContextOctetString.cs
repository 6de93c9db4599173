/*
 * An octet string carried under the context-specific primitive tag byte 128.
 */
namespace Asn1Codec {
internal sealed class ContextOctetString : Asn1OctetString {
	public ContextOctetString() {
		Tag = 128;
	}
}

}
