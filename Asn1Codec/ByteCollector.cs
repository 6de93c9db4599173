using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// Byte stream that collects everything written to it in memory. Closing it has no effect;
	/// the collected bytes stay available.
	/// </summary>
	internal sealed class ByteCollector : ByteStream
	{
		private readonly MemoryStream data = new MemoryStream();

		internal ByteCollector()
		{
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			data.Write(buffer, offset, count);
		}

		public override void Write(int value)
		{
			data.WriteByte((byte)value);
		}

		public override void Flush()
		{
		}

		public override void Close()
		{
		}

		/// <summary>
		/// Copy of the collected bytes.
		/// </summary>
		internal byte[] t()
		{
			return data.ToArray();
		}

		/// <summary>
		/// Number of bytes collected.
		/// </summary>
		internal int U()
		{
			return (int)data.Length;
		}

		/// <summary>
		/// Discards the collected bytes.
		/// </summary>
		internal void p()
		{
			data.SetLength(0);
		}
	}
}
