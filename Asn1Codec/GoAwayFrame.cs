using Asn1Codec;
using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// This class implement the GOAWAY frame type [HTTP/2], as defined in Section 6.8.
	/// </summary>
	internal sealed class GoAwayFrame : Http2Frame
	{
		// Last-Stream-ID
		private int lastStreamId = 0;
		// Error code
		private int errorCode = 0;

		//Debug Data: Additional data MAY be included in a GOAWAY frame. 
		private byte[] debugData = null;

		public int GetLastStreamId()
		{
			return lastStreamId;
		}

		/// <summary>
		/// Error code
		/// </summary>
		public int GetErrorCode()
		{
			return this.errorCode;
		}
		// Debug Data
		public byte[] GetDebugData()
		{
			return debugData;
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();
			buf.WriteInt32(lastStreamId);
			buf.WriteInt32(this.errorCode);
			if (debugData != null) buf.WriteBytes(debugData);

			base.SetFrameType(7);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		/// <summary>
		/// Parse received HTTP/2 frame
		/// </summary>
		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);

			// Frame payload
			PacketBuffer buf = new PacketBuffer(this.GetPayload());
			lastStreamId = buf.ReadInt32();
			this.errorCode = buf.ReadInt32();
			if (buf.GetRemaining() > 0) debugData = buf.ReadRemaining();
		}
	}
}
