/*
 * An OCTET STRING whose decoding skips its Length content bytes unread; for example, offset 10
 * with Length 5 returns 15.
 */
namespace Asn1Codec
{
	internal sealed class RawOctetString : Asn1Object
    {
		public RawOctetString() : base()
		{
			Tag = 4;
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			this.Complete = true;
			return b+Length;
		}

	}
}
