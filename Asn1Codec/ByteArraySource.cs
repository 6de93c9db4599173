using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// Byte stream that reads from a byte array (or a range of it).
	/// </summary>
	internal sealed class ByteArraySource : ByteStream
	{
		internal ByteArraySource(byte[] data) : this(data, 0, data.Length)
		{
		}

		internal ByteArraySource(byte[] data, int offset, int count) : base(new MemoryStream(data, offset, count, false))
		{
		}
	}
}
