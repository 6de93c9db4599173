using System;
using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// The engine's byte stream: an input/output stream with end-of-data reported as -1 by the read
	/// members. A plain instance wraps a System.IO.Stream; subclasses supply their own reading or
	/// writing. Converts to and from System.IO.Stream so that streams can cross the public API.
	/// </summary>
	internal class ByteStream
	{
		// the wrapped .NET stream, or null for streams that implement the members themselves
		private readonly Stream stream;

		// the System.IO.Stream view of a stream that wraps none
		private StreamView view;

		protected internal ByteStream()
		{
		}

		internal ByteStream(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>
		/// The stream as a System.IO.Stream: the wrapped stream, or a view that reads and writes
		/// through this object.
		/// </summary>
		internal Stream b
		{
			get
			{
				if (stream != null)
				{
					return stream;
				}
				if (view == null)
				{
					view = new StreamView(this);
				}
				return view;
			}
		}

		public static implicit operator Stream(ByteStream value)
		{
			return value == null ? null : value.b;
		}

		public static explicit operator ByteStream(Stream value)
		{
			if (value == null)
			{
				return null;
			}
			StreamView existing = value as StreamView;
			return existing != null ? existing.Owner : new ByteStream(value);
		}

		/// <summary>
		/// Reads up to count bytes; returns the number read, or -1 at the end of the data.
		/// </summary>
		public virtual int Read(byte[] buffer, int offset, int count)
		{
			if (stream == null)
			{
				throw new NotSupportedException("The stream does not support reading.");
			}
			int read = stream.Read(buffer, offset, count);
			return read == 0 && count > 0 ? -1 : read;
		}

		public virtual int Read(byte[] buffer)
		{
			return Read(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Reads one byte; returns it as 0..255, or -1 at the end of the data.
		/// </summary>
		public virtual int ReadByte()
		{
			if (stream != null)
			{
				return stream.ReadByte();
			}
			byte[] one = new byte[1];
			return Read(one, 0, 1) <= 0 ? -1 : one[0];
		}

		public virtual void Write(byte[] buffer, int offset, int count)
		{
			if (stream == null)
			{
				throw new NotSupportedException("The stream does not support writing.");
			}
			stream.Write(buffer, offset, count);
		}

		public virtual void Write(byte[] buffer)
		{
			Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Writes the low eight bits of value as one byte.
		/// </summary>
		public virtual void Write(int value)
		{
			if (stream != null)
			{
				stream.WriteByte((byte)value);
			}
			else
			{
				Write(new byte[] { (byte)value }, 0, 1);
			}
		}

		public virtual void Write(long value)
		{
			Write((int)value);
		}

		public virtual void Write(char value)
		{
			Write((int)value);
		}

		public virtual void Write(string value)
		{
			Write(TextUtil.b().GetBytes(value));
		}

		public virtual void Flush()
		{
			if (stream != null)
			{
				stream.Flush();
			}
		}

		public virtual void Close()
		{
			if (stream != null)
			{
				stream.Close();
			}
		}

		/// <summary>
		/// Moves to the given absolute position and returns it.
		/// </summary>
		public virtual long Seek(long position)
		{
			if (stream == null)
			{
				throw new NotSupportedException("The stream does not support seeking.");
			}
			return stream.Seek(position, SeekOrigin.Begin);
		}

		/// <summary>
		/// Number of bytes that can still be read.
		/// </summary>
		public virtual int Available()
		{
			if (stream == null)
			{
				return 0;
			}
			long left = stream.Length - stream.Position;
			return left <= 0 ? 0 : (int)Math.Min(left, int.MaxValue);
		}

		public virtual bool CanSeek()
		{
			return stream != null && stream.CanSeek;
		}

		internal int y(byte[] buffer, int offset, int count)
		{
			return Read(buffer, offset, count);
		}

		internal int rA(byte[] buffer)
		{
			return Read(buffer);
		}

		internal int B()
		{
			return ReadByte();
		}

		internal void w(byte[] buffer, int offset, int count)
		{
			Write(buffer, offset, count);
		}

		internal void rr(byte[] buffer)
		{
			Write(buffer);
		}

		internal void rr(int value)
		{
			Write(value);
		}

		internal void rr(long value)
		{
			Write(value);
		}

		internal void rr(char value)
		{
			Write(value);
		}

		internal void m()
		{
			Flush();
		}

		internal void u()
		{
			Close();
		}

		internal int H()
		{
			return Available();
		}

		/// <summary>
		/// System.IO.Stream over a ByteStream that wraps no .NET stream.
		/// </summary>
		private sealed class StreamView : Stream
		{
			internal readonly ByteStream Owner;

			internal StreamView(ByteStream owner)
			{
				Owner = owner;
			}

			public override bool CanRead
			{
				get { return true; }
			}

			public override bool CanWrite
			{
				get { return true; }
			}

			public override bool CanSeek
			{
				get { return false; }
			}

			public override long Length
			{
				get { throw new NotSupportedException(); }
			}

			public override long Position
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int read = Owner.Read(buffer, offset, count);
				return read < 0 ? 0 : read;
			}

			public override int ReadByte()
			{
				return Owner.ReadByte();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				Owner.Write(buffer, offset, count);
			}

			public override void WriteByte(byte value)
			{
				Owner.Write((int)value);
			}

			public override void Flush()
			{
				Owner.Flush();
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					Owner.Close();
				}
				base.Dispose(disposing);
			}
		}
	}
}
