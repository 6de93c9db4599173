using Asn1Codec;

namespace Asn1Codec
{
	/// <summary>
	/// Implements the RST_STREAM frame type [HTTP/2].
	/// </summary>
	internal sealed class RstStreamFrame : Http2Frame
	{
		private int errorCode = 0;

		/// <summary>
		/// Set the error code
		/// </summary>
		public void SetErrorCode(int value)
		{
			this.errorCode = value;
		}

		public int GetErrorCode()
		{
			return errorCode;
		}

		public override byte[] Serialize()
		{
			PacketBuffer buf = new PacketBuffer();
			buf.WriteInt32(errorCode);

			base.SetFrameType(3);
			base.SetPayload(buf.ToArray());

			return base.Serialize();
		}

		public override void Deserialize(byte[] buffer) 
		{
			// Set frame header
			base.Deserialize(buffer);

			// Error code
			PacketBuffer bur = new PacketBuffer(this.GetPayload());
			errorCode = bur.ReadInt32();
		}
	}
}
