using System;
using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// HTTP/2 frame with a 9-byte header: 3 bytes length, 1 type, 1 flags, 4 stream id.
	/// </summary>
	internal class Http2Frame
	{
		//Length, an unsigned 24-bit integer, indicates the length of the frame, not including the 9 bytes of the frame header.
		private int length = 0;
		/// <summary>
		/// Set only by Deserialize; Serialize derives the length from the payload instead.
		/// </summary>
		public int GetLength()
		{	
			return length;
		}
		//Type, an 8-bit unsigned integer, indicates the frame type. There are ten HTTP/2 frame types defined.
		private int frameType = 0;

		public int GetFrameType()
		{	
			return frameType;
		}

		//Flags, an 8-bit unsigned integer, is reserved for frame-specific boolean flags. 
		//Flags are assigned semantics specific to the indicated frame type.
		private int flags = 0;

		/// <summary>
		/// Current Flags
		/// </summary>
		public int GetFlags()
		{	
			return flags;
		}

		//Stream ID, a 31-bit unsigned integer that identifies the stream.
		private int streamId = 0;

		public int GetStreamId()
		{	
			return streamId;
		}

		//Payload, a variable-length sequence of octets contains application data.
		private byte[] payload = null;
		/// <summary>
		/// Frame payload bytes
		/// </summary>
		public byte[] GetPayload()
		{	
			return payload;	
		}

		/// <summary>
		/// Set frame type
		/// </summary>
		public void SetFrameType(int value)
		{	
			frameType = value;	
		}

		/// <summary>
		/// Set flags
		/// </summary>
		public void SetFlags(int value)
		{	
			flags = value;	
		}

		/// <summary>
		/// Set stream identifier
		/// </summary>
		public void SetStreamId(int value)
		{	
			streamId = value;	
		}

		/// <summary>
		/// Set frame payload data
		/// </summary>
		public void SetPayload(byte[] buffer)
		{	
			payload = buffer;	
		}

		/// <summary>
		/// Encode the frame header and payload to bytes
		/// </summary>
		public virtual byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();
			// A zero placeholder is patched once the payload has been written; for example, a
			// 5-byte payload gives length 5 and a 14-byte frame.
			buf.WriteInt24(0);
			buf.WriteByte((byte)frameType);
			buf.WriteByte((byte)flags);
			buf.WriteInt32(streamId);
			if (payload!=null) buf.WriteBytes(payload);
			
			// Length is 24-bit, so a payload must stay under 16,777,216 bytes.
			buf.PutInt24At(0, payload == null ? 0 : payload.Length);

			return buf.ToArray();
		}
		/// <summary>
		/// Decode received frame bytes
		/// </summary>
		public virtual void Deserialize(byte[] buffer)
		{
			// The buffer must hold the 9 header bytes plus length payload bytes.
			PacketBuffer buf = new PacketBuffer(buffer);
			length = buf.ReadInt24();
			frameType = buf.ReadByte()&0xff;
			flags = buf.ReadByte()&0xff;
			streamId = buf.ReadInt32();
			payload = buf.ReadBytes(length);
		}
	}
}
