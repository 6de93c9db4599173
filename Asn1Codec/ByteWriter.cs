using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// Growable byte sink: bytes are appended one at a time and read back as one array
	/// (used to build HPACK integer encodings).
	/// </summary>
	internal sealed class ByteWriter
	{
		private readonly MemoryStream buffer = new MemoryStream();

		/// <summary>Appends one byte.</summary>
		public void c(byte value)
		{
			buffer.WriteByte(value);
		}

		/// <summary>The bytes written so far.</summary>
		public byte[] V()
		{
			return buffer.ToArray();
		}
	}
}
