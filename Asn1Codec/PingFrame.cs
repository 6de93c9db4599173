using System;
using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// Implement the PING frame [HTTP/2], as defined in Section 6.7.
	/// </summary>
	internal sealed class PingFrame : Http2Frame
	{
		//Flags:ACK (0x1) The ACK flag
		private byte[] opaqueData = null;
		
		/// <summary>
		/// Frame Payload as Opaque data
		/// </summary>
		public void SetOpaqueData(byte[] buffer)
		{
			this.opaqueData = buffer;
		}
		public byte[] GetOpaqueData()
		{
			return opaqueData;
		}

		/// <summary>
		/// True if the ACK flag is set.
		/// </summary>
		public bool IsAck()
		{	
			return (base.GetFlags() & 1) == 1;
		}
		public void SetAck()
		{	
			base.SetFlags(base.GetFlags() | 1);
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();
			buf.WriteBytes(this.opaqueData);

			base.SetFrameType(6);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		/// <summary>
		/// Decode received PING frame header and payload
		/// </summary>
		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);

			this.opaqueData = (new PacketBuffer(this.GetPayload())).ReadRemaining();
		}
	}
}
