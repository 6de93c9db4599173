using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// This class implements the WINDOW_UPDATE frame type [HTTP/2], as defined in Section 6.9.
	/// </summary>
	internal sealed class WindowUpdateFrame : Http2Frame
	{
		private int windowSizeIncrement = 0;

		public void SetWindowSizeIncrement(int value)
		{
			windowSizeIncrement = value;
		}

		public int GetWindowSizeIncrement()
		{
			return windowSizeIncrement;
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();
			// The payload is 4 bytes, giving a 13-byte frame.
			buf.WriteInt32(windowSizeIncrement);

			// Type 8 is WINDOW_UPDATE in HTTP/2, and it overrides any type set before.
			base.SetFrameType(8);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		public override void Deserialize(byte[] buffer) 
		{
			// Frame header
			base.Deserialize(buffer);

			// frame payload
			PacketBuffer N = new PacketBuffer(this.GetPayload());
			windowSizeIncrement = N.ReadInt32();
		}
	}
}
