/*
 * Holds encoded bytes with the prefix offset that BuildEncoding reports.
 */
namespace Asn1Codec {
	internal sealed class EncodedValue  {
		internal byte[] Content;
		internal int PrefixLength = 0;

		public EncodedValue() {
		}
	}
}
