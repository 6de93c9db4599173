using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// Implements the DATA frame type [HTTP/2] as defined in Section 6.1.
	/// </summary>
	internal sealed class DataFrame2 : Http2Frame
	{
		/// <summary>
		/// HTTP/2 Frame's Data payload
		/// </summary>
		public void SetData(byte[] buffer, int index, int count)
		{
			data = new byte[count];
			if(count > 0)
			{
				ArrayCopier.Y(buffer, index, data, 0, count);
			}
		}

		private int padLength = 0;
		public int GetPadLength()
		{
			return padLength;
		}

		//Frame Payload
		private byte[] data = null;

		public new byte[] GetPayload()
		{	
			return data;
		}

		/// <summary>
		/// True if the END_STREAM flag is set
		/// </summary>
		public bool IsEndStream()
		{	
			return (base.GetFlags() & 1) == 1;
		}

		/// <summary>
		/// Set the END_STREAM flag
		/// </summary>
		public void SetEndStream()
		{	
			base.SetFlags(base.GetFlags() | 1);
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();

			// Pad Length
			if (padLength > 0) 
			{
				buf.WriteByte((byte)padLength);
				base.SetFlags(base.GetFlags() | 8);
			}

			// Data
			buf.WriteBytes(data);

			// Padding
			if (padLength > 0)
				buf.WriteBytes(new byte[padLength]);

			base.SetFrameType(0);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		/// <summary>
		/// Decode received DATA frame bytes
		/// </summary>
		public override void Deserialize(byte[] buffer) 
		{
			base.Deserialize(buffer);
			//Frame Payload buffer instance
			PacketBuffer buf = new PacketBuffer(base.GetPayload());

			int payloadLen = GetLength();

			// Check padding if PADDED flag is set
			if ((base.GetFlags() & 8) == 8) 
			{
				padLength = buf.ReadByte()&0xff;
				payloadLen = payloadLen -1 -padLength;
				if (this.GetPadLength()>=GetLength())
					throw new ErrorCodeException(1, "PROTOCOL_ERROR: Receive Data Frame with PadLength " + GetPadLength() + " more than dataLen " + payloadLen + ".");
			}

			// Data
			data = buf.ReadBytes(payloadLen);
		}
	}
}
