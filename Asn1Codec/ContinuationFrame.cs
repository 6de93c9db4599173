/*
 * Encodes and decodes an HTTP/2 CONTINUATION frame (type 9), whose payload is only a header block
 * fragment. Serialize sends the stored fragment as the payload and leaves the 9-byte frame header
 * to the base class. Deserialize lets the base class parse that header, keeps the whole payload as
 * the fragment and decodes it into header fields with the HPACK decoder in HeadersFrame.
 */
using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// This class implements the CONTINUATION frame type , as defined in Section 6.10.
	/// </summary>
	internal sealed class ContinuationFrame : Http2Frame
	{
		private byte[] headerBlock = null;
		private ObjectList headers = new ObjectList();

		private StreamContext stream = null;
		public ContinuationFrame(StreamContext s)
		{
			stream = s;
		}

		//+---------------------------------------------------------------+
		// |                   Header Block Fragment (*)                 ...
		//+---------------------------------------------------------------+
		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();

			// Header Fragment payload
			buf.WriteBytes(this.headerBlock);

			base.SetFrameType(9);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		public override void Deserialize(byte[] buffer) 
		{
			base.Deserialize(buffer);

			PacketBuffer buf = new PacketBuffer(this.GetPayload());
			this.headerBlock = buf.ReadRemaining();
			// The decode limit is the payload length taken from the frame header, so every
			// fragment byte is read.
			headers = HeadersFrame.DecodeHeaders(this.headerBlock, 0, this.GetLength(), stream);
		}

		public ObjectList GetHeaders()
		{
			return headers;
		}

		public bool IsEndHeaders()
		{
			return (base.GetFlags() & 4) == 4;
		}
	}
}
