using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// This class implements the SETTINGS frame type [HTTP/2], as defined in Section 6.5. 
	/// </summary>
	internal sealed class SettingsFrame : Http2Frame
	{
		// SETTINGS_HEADER_TABLE_SIZE(1): allows the sender to inform the remote endpoint of the size of the header compression. The initial value is 4,096 octets.
		private int headerTableSize = -1;

		// SETTINGS_ENABLE_PUSH(2): indicates that server push is permitted. The initial value is 1. Any value other than 0 or 1 MUST be treated as a connection (type 1) error of type PROTOCOL_ERROR.
		private int enablePush = -1;

		// MAX_CONCURRENT_STREAMS (3): Indicates the maximum number of concurrent streams that the sender will allow.
		private int maxConcurrentStreams = -1;

		// SETTINGS_INITIAL_WINDOW_SIZE (4): Indicates the sender's initial window size (in octets) for stream-level flow control. The initial value is 65,535.
		private int initialWindowSize = -1;

		// SETTINGS_MAX_FRAME_SIZE(5): Indicates the size of the largest frame payload that the sender is willing to receive, in octets. The initial value is 2^14 (16,384) octets.
		private int maxFrameSize = -1;

		// SETTINGS_MAX_HEADER_LIST_SIZE(6): This advisory setting informs a peer of the maximum size of header list that the sender is prepared to accept, in octets.
		private int maxHeaderListSize = -1;

		public int GetHeaderTableSize()
		{
			return headerTableSize;
		}
		public int GetEnablePush()
		{
			return enablePush;
		}
		public int GetMaxConcurrentStreams()
		{
			return maxConcurrentStreams;
		}
		public int GetInitialWindowSize()
		{
			return initialWindowSize;
		}
		public int GetMaxFrameSize()
		{
			return maxFrameSize;
		}
		public int GetMaxHeaderListSize()
		{
			return maxHeaderListSize;
		}
		public void SetMaxConcurrentStreams(int value)
		{
			this.maxConcurrentStreams = value;
		}

		/// <summary>
		/// Set the initial window size
		/// </summary>
		public void SetInitialWindowSize(int value)
		{
			initialWindowSize = value;
		}

		/// <summary>
		/// The ACK flag (0x1) indicates that this frame acknowledges receipt and application of the peer's SETTINGS frame.
		/// </summary>
		public bool IsAck()
		{	
			return (GetFlags() & 1) == 1;
		}

		/// <summary>
		/// The ACK flag (0x1) indicates that this frame acknowledges receipt and application of the peer's SETTINGS frame.
		/// </summary>
		public void SetAck()
		{	
			base.SetFlags(GetFlags() | 1);
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();

			// Parameter: SETTING_HEADER_TABLE_SIZE (0x1)
			if (headerTableSize != -1)
			{
				buf.WriteUInt16(1);
				buf.WriteInt32(headerTableSize);
			}
			// Parameter: SETTING_ENABLE_PUSH (0x2)
			if (enablePush != -1)
			{
				buf.WriteUInt16(2);
				buf.WriteInt32(enablePush);
			}
			// Parameter: SETTING_MAX_CONCURRENT_STREAMS (0x3)
			if (maxConcurrentStreams != -1)
			{
				buf.WriteUInt16(3);
				buf.WriteInt32(maxConcurrentStreams);
			}
			// Parameter: SETTING_INITIAL_WINDOW_SIZE (0x4)
			if (initialWindowSize != -1)
			{
				buf.WriteUInt16(4);
				buf.WriteInt32(initialWindowSize);
			}
			// Parameter: SETTING_MAX_FRAME_SIZE (0x5)
			if (maxFrameSize != -1)
			{
				buf.WriteUInt16(5);
				buf.WriteInt32(maxFrameSize);
			}
			// Parameter: SETTING_MAX_HEADER_LIST_SIZE (0x6)
			if (maxHeaderListSize != -1)
			{
				buf.WriteUInt16(6);
				buf.WriteInt32(maxHeaderListSize);
			}

			base.SetFrameType(4);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		/// <summary>
		/// Read HTTP/2 frame payload
		/// </summary>
		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);
			// Get frame payload
			PacketBuffer buf = new PacketBuffer(this.GetPayload());

			while (buf.GetRemaining() > 0)
			{
				int identifier = buf.ReadInt16();
				switch(identifier)
				{
					case 1: // HEADER_TABLE_SIZE
						headerTableSize = buf.ReadInt32();
						break;

					case 2: // ENABLE_PUSH
						enablePush = buf.ReadInt32();
						break;

					case 3: // MAX_CONCURRENT_STREAMS
						maxConcurrentStreams = buf.ReadInt32();
						break;

					case 4: // INITIAL_WINDOW_SIZE
						initialWindowSize = buf.ReadInt32();
						break;

					case 5: // MAX_FRAME_SIZE
						maxFrameSize = buf.ReadInt32();
						break;

					case 6: // MAX_HEADER_LIST_SIZE
						maxHeaderListSize = buf.ReadInt32();
						break;

					default:
						buf.ReadInt32();
						continue;
				}
			}
		}
	}
}
