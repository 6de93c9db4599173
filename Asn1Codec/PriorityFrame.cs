using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// Implements the PRIORITY frame type [HTTP/2].
	/// </summary>
	internal sealed class PriorityFrame : Http2Frame
	{
		private int dependency = 0;
		private int weight = 0;

		public override byte[] Serialize()
		{
			// The payload is a 4-byte dependency plus a 1-byte weight, so 5 bytes and a 14-byte
			// frame.
			PacketBuffer buf = new PacketBuffer();
			buf.WriteInt32(dependency);
			buf.WriteByte((byte)weight);
			// Type 2 is PRIORITY in HTTP/2, and it overrides any type set before.
			base.SetFrameType(2);
			base.SetPayload(buf.ToArray());
			return base.Serialize();
		}

		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);

			// Stream dependency and weight
			PacketBuffer obv = new PacketBuffer(this.GetPayload());
			dependency = obv.ReadInt32();

			this.weight = obv.ReadByte()&0xff;
		}
	}
}
