using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// This class implements The PUSH_PROMISE frame type [HTTP/2], as defined in Section 6.6.
	/// </summary>
	internal sealed class PushPromiseFrame : Http2Frame
	{
		private int padLength = 0;
		private int promisedStreamId = 0;
		private byte[] headerBlock = null;
		private ObjectList headers = new ObjectList();

		private StreamContext stream = null;
		public PushPromiseFrame(StreamContext streamTr) 
		{
			stream = streamTr;
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();

			// Pad Length
			if (padLength > 0) 
			{
				buf.WriteByteInt(padLength);
				this.SetFlags(this.GetFlags() | 8);
			}
			// Promised-Stream-ID
			buf.WriteInt32(promisedStreamId);

			// Header block fragment
			buf.WriteBytes(headerBlock);

			// Padding
			if (padLength > 0)
				buf.WriteBytes(new byte[padLength]);

			base.SetFrameType(5);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		/// <summary>
		/// Parse received PUSH_PROMISE frame bytes
		/// </summary>
		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);

			// Frame payload
			PacketBuffer buf = new PacketBuffer(this.GetPayload());
			int payloadLen = GetLength();

			// Check padding if PADDED flag is set
			if ((this.GetFlags() & 8) == 8) 
			{
				// Pad Length
				padLength = buf.ReadByte()&0xff;
				payloadLen = payloadLen -1 - padLength;
			}
			// Read Promised-Stream-ID
			promisedStreamId = buf.ReadInt32();
			headerBlock = buf.ReadBytes(payloadLen - 4);
			
			headers = HeadersFrame.DecodeHeaders(headerBlock, 0, headerBlock.Length, stream);
		}

		public ObjectList GetHeaders()
		{
			return headers;
		}

		/// <summary>
		/// END_HEADERS flag that indicates that this frame contains an entire header block and is not followed by any CONTINUATION frames. 
		/// </summary>
		public bool IsEndHeaders()
		{	
			return (this.GetFlags() & 4) == 4;
		}
	}
}
