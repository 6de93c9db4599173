/*
 * Encodes and decodes a SEQUENCE of a DigestInfo, an octet-string payload and an optional trailing
 * integer Flag. Flag's presence is decided once by checking whether the byte after the payload
 * equals the INTEGER tag. flagChecked keeps that result across calls, and Encode writes Flag only
 * while it is enabled.
 */
namespace Asn1Codec
{
	internal sealed class SignedDataFlagged : Asn1Object
    {
		internal DigestInfo DigestInfo = new DigestInfo();
		internal Asn1OctetString Payload = new Asn1OctetString();

		internal Asn1Integer Flag = new Asn1Integer();

		private bool flagChecked = false;
		public SignedDataFlagged() : base()
		{
			base.Tag = (SEQUENCE | CONSTRUCTED);
		}


		public override void Encode(BerStream a)
		{
			BerStream c = new BerStream();
			this.DigestInfo.Encode(c);
			Payload.Encode(c);

			if (this.Flag.IsEnabled())
			{
				this.Flag.Encode(c);
			}

			c.SetContextTag(base.Tag);
			a.WriteRawEncoding(c.BuildEncoding());

		}

		protected internal override int DecodeContent(byte[] a, int c)
		{
			c = this.DigestInfo.Decode(a, c);
			if (!this.DigestInfo.Complete)
				return c;

			
			c = this.Payload.Decode(a, c);
			if (!this.Payload.Complete)
				return c;

			if (!flagChecked)
			{
				// Out of data: the method returns without deciding, so the check runs on a later
				// call.
				if (c >= a.Length)
					return c;	
				
				this.CheckFlagTag(a, c);
			}
			
			if (Flag.IsEnabled())
			{
				c = Flag.Decode(a, c);
			}


			c = this.DecodeEndOfContents(a, c);
			return c;
		}

		private void CheckFlagTag(byte[] a, int c)
		{
			Flag.SetEnabled((this.ReadUnsignedByte(a, c) == INTEGER));			
			flagChecked = true;
	}
	}
}
