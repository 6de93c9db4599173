using System;

namespace Asn1Codec
{
	/// <summary>
	/// Byte stream that reads another byte stream through an in-memory buffer.
	/// </summary>
	internal sealed class BufferedInputStream : ByteStream
	{
		private const int BufferSize = 8192;

		private readonly ByteStream source;
		private readonly byte[] buffer = new byte[BufferSize];
		private int position = 0;
		private int count = 0;

		internal BufferedInputStream(ByteStream source)
		{
			this.source = source;
		}

		private bool Fill()
		{
			position = 0;
			count = 0;
			int read = source.Read(buffer, 0, buffer.Length);
			if (read <= 0)
			{
				return false;
			}
			count = read;
			return true;
		}

		private int ReadOnce(byte[] target, int offset, int length)
		{
			int buffered = count - position;
			if (buffered <= 0)
			{
				if (length >= buffer.Length)
				{
					// large requests go straight to the source
					return source.Read(target, offset, length);
				}
				if (!Fill())
				{
					return -1;
				}
				buffered = count;
			}
			int n = Math.Min(buffered, length);
			Buffer.BlockCopy(buffer, position, target, offset, n);
			position += n;
			return n;
		}

		public override int ReadByte()
		{
			if (position >= count && !Fill())
			{
				return -1;
			}
			return buffer[position++];
		}

		/// <summary>
		/// Reads until length bytes are read, the data ends, or the source has nothing more
		/// available at once.
		/// </summary>
		public override int Read(byte[] target, int offset, int length)
		{
			if (length == 0)
			{
				return 0;
			}
			int total = 0;
			while (true)
			{
				int read = ReadOnce(target, offset + total, length - total);
				if (read <= 0)
				{
					return total == 0 ? read : total;
				}
				total += read;
				if (total >= length || !source.CanSeek() || source.Available() <= 0)
				{
					return total;
				}
			}
		}

		public override int Available()
		{
			long left = (long)(count - position) + source.Available();
			return (int)Math.Min(left, int.MaxValue);
		}

		public override long Seek(long newPosition)
		{
			position = 0;
			count = 0;
			return source.Seek(newPosition);
		}

		public override bool CanSeek()
		{
			return source.CanSeek();
		}

		public override void Close()
		{
			position = 0;
			count = 0;
			source.Close();
		}
	}
}
