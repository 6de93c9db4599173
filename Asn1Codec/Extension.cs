/*
 * Encodes and decodes one extension as an object identifier, an optional critical flag and an
 * octet-string value. The critical field is an Asn1Object tagged 1, the BOOLEAN tag, and is
 * written or read only while it is enabled. Whether it is enabled is decided once during decoding
 * by peeking at the byte after the identifier.
 */
namespace Asn1Codec
{
	internal sealed class Extension : Asn1Object
    {
		internal Asn1ObjectIdentifier ExtnId = new Asn1ObjectIdentifier();
		internal Asn1Object Critical = new Asn1Object();
		internal Asn1OctetString ExtnValue = new Asn1OctetString();

		/// <summary>
		/// Persists across calls, so the peek at the critical tag happens only once.
		/// </summary>
		private bool criticalChecked = false;

		public Extension() : base()
		{
			Tag = (SEQUENCE | CONSTRUCTED);
			Critical.SetTag(1);
		}

		public override void Encode(BerStream a)
		{
			BerStream sv = new BerStream();
			ExtnId.Encode(sv);
			if (Critical.IsEnabled())
			{
				Critical.Encode(sv);
			}
			ExtnValue.Encode(sv);

			sv.SetContextTag(Tag);
			a.WriteRawEncoding(sv.BuildEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b)
		{
			b = ExtnId.Decode(a, b);
			if (!ExtnId.Complete)
				return b;
			if (!this.criticalChecked)
			{
				// Out of data: the method returns without peeking and leaves criticalChecked
				// false, so the check is retried on a later call.
				if (b >= a.Length)
					return b;

				this.CheckCriticalTag(a, b);
			}
			if (Critical.IsEnabled())
			{
				b = Critical.Decode(a, b);
			}

			b = ExtnValue.Decode(a, b);

			if (!ExtnValue.Complete)
				return b;

			b = this.DecodeEndOfContents(a, b);

			return b;
		}
		private void CheckCriticalTag(byte[] a, int b)
		{
			if (this.ReadUnsignedByte(a, b) == 1)
			{
				Critical.SetEnabled(true);
			}
			else
			{
				Critical.SetEnabled(false);
			}
			this.criticalChecked = true;
		}
	}
}
