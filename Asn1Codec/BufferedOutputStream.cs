using System;

namespace Asn1Codec
{
	/// <summary>
	/// Byte stream that collects writes in an in-memory buffer and passes them on to another
	/// byte stream in blocks.
	/// </summary>
	internal sealed class BufferedOutputStream : ByteStream
	{
		private const int BufferSize = 8192;

		private readonly ByteStream target;
		private readonly byte[] buffer = new byte[BufferSize];
		private int count = 0;

		internal BufferedOutputStream(ByteStream target)
		{
			this.target = target;
		}

		private void FlushBuffer()
		{
			if (count > 0)
			{
				target.Write(buffer, 0, count);
				count = 0;
			}
		}

		public override void Write(int value)
		{
			if (count >= buffer.Length)
			{
				FlushBuffer();
			}
			buffer[count++] = (byte)value;
		}

		public override void Write(byte[] data, int offset, int length)
		{
			if (length >= buffer.Length)
			{
				FlushBuffer();
				target.Write(data, offset, length);
				return;
			}
			if (length > buffer.Length - count)
			{
				FlushBuffer();
			}
			Buffer.BlockCopy(data, offset, buffer, count, length);
			count += length;
		}

		public override void Flush()
		{
			FlushBuffer();
			target.Flush();
		}

		public override void Close()
		{
			try
			{
				Flush();
			}
			finally
			{
				target.Close();
			}
		}
	}
}
