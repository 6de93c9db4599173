using System;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// Growable byte buffer with a read cursor, used to build and parse wire formats
	/// (TLS records and handshake messages, HTTP/2 frames, SSH key blobs).
	/// Multi-byte integers are big-endian (network order); <see cref="ExtendedPacketBuffer"/>
	/// is the little-endian variant. Writes append after the valid data, reads advance the
	/// cursor from the start, and all indexes are relative to the start of the data.
	/// </summary>
	internal class PacketBuffer
	{
		private byte[] data;
		private int length;
		private int position;
		private readonly bool littleEndian;

		public PacketBuffer() : this(64)
		{
		}

		public PacketBuffer(int capacity) : this(new byte[capacity < 0 ? 0 : capacity], false)
		{
			length = 0;
		}

		/// <summary>
		/// Wraps the given bytes for reading; all of them are valid data.
		/// </summary>
		public PacketBuffer(byte[] source) : this(source, false)
		{
		}

		/// <summary>
		/// Holds a copy of <paramref name="count"/> bytes of <paramref name="source"/> starting at <paramref name="offset"/>.
		/// </summary>
		public PacketBuffer(byte[] source, int offset, int count) : this(new byte[0], false)
		{
			SetSegment(source, offset, count);
		}

		protected PacketBuffer(byte[] source, bool littleEndian)
		{
			this.littleEndian = littleEndian;
			SetBuffer(source);
		}

		/// <summary>
		/// Replaces the content with the given bytes and moves the cursor to the start.
		/// </summary>
		public void SetBuffer(byte[] source)
		{
			data = source ?? new byte[0];
			length = data.Length;
			position = 0;
		}

		/// <summary>
		/// Replaces the content with a copy of a part of the given bytes and moves the cursor to the start.
		/// </summary>
		public void SetSegment(byte[] source, int offset, int count)
		{
			byte[] copy = new byte[count];
			Buffer.BlockCopy(source, offset, copy, 0, count);
			data = copy;
			length = count;
			position = 0;
		}

		/// <summary>
		/// Empties the buffer.
		/// </summary>
		public void Reset()
		{
			length = 0;
			position = 0;
		}

		/// <summary>
		/// Moves the read cursor back to the start of the data.
		/// </summary>
		public void Rewind()
		{
			position = 0;
		}

		public int GetPosition()
		{
			return position;
		}

		public void SetPosition(int value)
		{
			if (value < 0 || value > length)
			{
				throw new ErrorCodeException("Invalid buffer position: " + value + ".");
			}
			position = value;
		}

		/// <summary>
		/// Number of valid bytes in the buffer.
		/// </summary>
		public int GetValidLength()
		{
			return length;
		}

		/// <summary>
		/// Number of bytes not read yet.
		/// </summary>
		public int GetRemaining()
		{
			return length - position;
		}

		public void Skip(int count)
		{
			Require(count);
			position += count;
		}

		/// <summary>
		/// The valid data as an array of exactly <see cref="GetValidLength"/> bytes
		/// (the buffer's own storage, trimmed when it has spare room).
		/// </summary>
		public byte[] GetData()
		{
			if (data.Length != length)
			{
				byte[] trimmed = new byte[length];
				Buffer.BlockCopy(data, 0, trimmed, 0, length);
				data = trimmed;
			}
			return data;
		}

		/// <summary>
		/// A copy of all valid data, whatever the cursor position.
		/// </summary>
		public byte[] ToArray()
		{
			return GetBytesAt(0, length);
		}

		// ---- random access ----

		public byte GetByte(int index)
		{
			CheckRange(index, 1);
			return data[index];
		}

		public short GetInt16At(int index)
		{
			CheckRange(index, 2);
			return (short)GetNumber(index, 2);
		}

		public int GetInt24At(int index)
		{
			CheckRange(index, 3);
			return (int)GetNumber(index, 3);
		}

		public byte[] GetBytesAt(int offset, int count)
		{
			CheckRange(offset, count);
			byte[] result = new byte[count];
			Buffer.BlockCopy(data, offset, result, 0, count);
			return result;
		}

		/// <summary>
		/// A copy of the valid data from <paramref name="offset"/> to the end.
		/// </summary>
		public byte[] GetBytesFrom(int offset)
		{
			return GetBytesAt(offset, length - offset);
		}

		public void PutInt16At(int index, long value)
		{
			CheckRange(index, 2);
			PutNumber(index, value, 2);
		}

		public void PutInt24At(int index, int value)
		{
			CheckRange(index, 3);
			PutNumber(index, value, 3);
		}

		public void PutInt32At(int index, int value)
		{
			CheckRange(index, 4);
			PutNumber(index, value, 4);
		}

		// ---- reading ----

		public byte ReadByte()
		{
			Require(1);
			return data[position++];
		}

		public short ReadInt16()
		{
			return (short)ReadNumber(2);
		}

		public int ReadInt24()
		{
			return (int)ReadNumber(3);
		}

		public int ReadInt32()
		{
			return (int)ReadNumber(4);
		}

		public long ReadInt64()
		{
			return ReadNumber(8);
		}

		public byte[] ReadBytes(int count)
		{
			Require(count);
			byte[] result = new byte[count];
			Buffer.BlockCopy(data, position, result, 0, count);
			position += count;
			return result;
		}

		/// <summary>
		/// Reads all bytes from the cursor to the end.
		/// </summary>
		public byte[] ReadRemaining()
		{
			return ReadBytes(length - position);
		}

		/// <summary>
		/// Reads a byte string prefixed with its 32-bit length.
		/// </summary>
		public byte[] ReadBlob()
		{
			return ReadBytes(ReadInt32());
		}

		/// <summary>
		/// Reads a UTF-8 string prefixed with its 32-bit length.
		/// </summary>
		public string ReadString()
		{
			byte[] bytes = ReadBlob();
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Reads a zero-terminated string (the terminator is consumed, not returned).
		/// </summary>
		public string ReadCString()
		{
			int end = position;
			while (end < length && data[end] != 0)
			{
				end++;
			}
			string text = Encoding.UTF8.GetString(data, position, end - position);
			position = end < length ? end + 1 : end;
			return text;
		}

		/// <summary>
		/// Reads an unsigned integer stored as a 32-bit bit count followed by its
		/// (bits + 7) / 8 magnitude bytes, and returns the magnitude bytes.
		/// </summary>
		public byte[] ReadBitField()
		{
			int bits = ReadInt32();
			if (bits < 0)
			{
				throw new ErrorCodeException("Invalid bit field length: " + bits + ".");
			}
			return ReadBytes((int)(((long)bits + 7) / 8));
		}

		// ---- writing ----

		public void WriteByte(byte value)
		{
			Ensure(1);
			data[length++] = value;
		}

		/// <summary>
		/// Writes the low 8 bits of <paramref name="value"/>.
		/// </summary>
		public void WriteByteInt(int value)
		{
			WriteByte((byte)value);
		}

		public void WriteInt16(int value)
		{
			WriteNumber(value, 2);
		}

		public void WriteUInt16(int value)
		{
			WriteNumber(value, 2);
		}

		public void WriteInt24(int value)
		{
			WriteNumber(value, 3);
		}

		public void WriteInt32(int value)
		{
			WriteNumber(value, 4);
		}

		public void WriteUInt32(long value)
		{
			WriteNumber(value, 4);
		}

		public void WriteInt64(long value)
		{
			WriteNumber(value, 8);
		}

		public void WriteBytes(byte[] bytes)
		{
			WriteSegment(bytes, 0, bytes.Length);
		}

		public void WriteSegment(byte[] bytes, int offset, int count)
		{
			Ensure(count);
			Buffer.BlockCopy(bytes, offset, data, length, count);
			length += count;
		}

		/// <summary>
		/// Writes a byte string prefixed with its 32-bit length.
		/// </summary>
		public void WriteBlob(byte[] bytes)
		{
			WriteInt32(bytes.Length);
			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes a UTF-8 string prefixed with its 32-bit length.
		/// </summary>
		public void WriteString(string text)
		{
			WriteBlob(Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// Writes a string followed by a zero byte.
		/// </summary>
		public void WriteCString(string text)
		{
			WriteBytes(Encoding.UTF8.GetBytes(text));
			WriteByte(0);
		}

		// ---- helpers ----

		private void Require(int count)
		{
			if (count < 0 || count > length - position)
			{
				throw new ErrorCodeException("Unexpected end of data: " + count + " bytes needed at position " + position + ", " + (length - position) + " available.");
			}
		}

		private void CheckRange(int offset, int count)
		{
			if (offset < 0 || count < 0 || offset > length - count)
			{
				throw new ErrorCodeException("Invalid data range: offset " + offset + ", length " + count + " (" + length + " bytes available).");
			}
		}

		private void Ensure(int count)
		{
			int needed = length + count;
			if (needed > data.Length)
			{
				int capacity = data.Length * 2;
				if (capacity < needed)
				{
					capacity = needed;
				}
				byte[] grown = new byte[capacity];
				Buffer.BlockCopy(data, 0, grown, 0, length);
				data = grown;
			}
		}

		private long ReadNumber(int size)
		{
			Require(size);
			long value = GetNumber(position, size);
			position += size;
			return value;
		}

		private void WriteNumber(long value, int size)
		{
			Ensure(size);
			length += size;
			PutNumber(length - size, value, size);
		}

		private long GetNumber(int index, int size)
		{
			long value = 0;
			for (int i = 0; i < size; i++)
			{
				int shift = littleEndian ? i * 8 : (size - 1 - i) * 8;
				value |= (long)data[index + i] << shift;
			}
			return value;
		}

		private void PutNumber(int index, long value, int size)
		{
			for (int i = 0; i < size; i++)
			{
				int shift = littleEndian ? i * 8 : (size - 1 - i) * 8;
				data[index + i] = (byte)(value >> shift);
			}
		}
	}
}
