/*
 * A distinct integer type that reuses the raw integer codec unchanged.
 */
namespace Asn1Codec
{
	internal sealed class DerIntegerValue : Asn1RawInteger
    {
		public DerIntegerValue() : base()
		{
		}

	}
}
