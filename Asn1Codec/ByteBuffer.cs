using System;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// The engine's growable byte array: bytes are appended at the end, can be searched, cut and
	/// copied out, and read back as text in the buffer's charset (UTF-8 unless set). Also holds
	/// static helpers that compare and search plain byte arrays.
	/// </summary>
	internal sealed class ByteBuffer
	{
		private byte[] data;
		private int length = 0;
		private string charset = null;

		internal ByteBuffer() : this(32)
		{
		}

		internal ByteBuffer(int capacity)
		{
			data = new byte[Math.Max(capacity, 0)];
		}

		internal ByteBuffer(byte[] content) : this(content, 0, content.Length)
		{
		}

		internal ByteBuffer(byte[] content, int offset, int count)
		{
			data = new byte[count];
			Buffer.BlockCopy(content, offset, data, 0, count);
			length = count;
		}

		// ---- static helpers on plain arrays ----

		/// <summary>
		/// Whether the two arrays hold the same bytes.
		/// </summary>
		internal static bool o(byte[] a, byte[] b)
		{
			if (a == null || b == null)
			{
				return a == b;
			}
			return a.Length == b.Length && p(a, 0, b, 0, a.Length);
		}

		/// <summary>
		/// Whether count bytes of a at aOffset equal count bytes of b at bOffset.
		/// </summary>
		internal static bool p(byte[] a, int aOffset, byte[] b, int bOffset, int count)
		{
			if (aOffset < 0 || bOffset < 0 || count < 0 || aOffset + count > a.Length || bOffset + count > b.Length)
			{
				return false;
			}
			for (int i = 0; i < count; i++)
			{
				if (a[aOffset + i] != b[bOffset + i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Whether data starts with prefix.
		/// </summary>
		internal static bool y(byte[] data, byte[] prefix)
		{
			return p(data, 0, prefix, 0, prefix.Length);
		}

		/// <summary>
		/// Index of the first occurrence of pattern in data, or -1.
		/// </summary>
		internal static int P(byte[] data, byte[] pattern)
		{
			return Find(data, data.Length, pattern, 0);
		}

		/// <summary>
		/// Index of the first occurrence of pattern in data, or -1.
		/// </summary>
		internal static int X(byte[] data, byte[] pattern)
		{
			return Find(data, data.Length, pattern, 0);
		}

		private static int Find(byte[] data, int dataLength, byte[] pattern, int from)
		{
			if (from < 0)
			{
				from = 0;
			}
			for (int i = from; i + pattern.Length <= dataLength; i++)
			{
				if (p(data, i, pattern, 0, pattern.Length))
				{
					return i;
				}
			}
			return -1;
		}

		// ---- storage ----

		private void Reserve(int extra)
		{
			int needed = length + extra;
			if (needed > data.Length)
			{
				byte[] larger = new byte[Math.Max(needed, Math.Max(data.Length * 2, 32))];
				Buffer.BlockCopy(data, 0, larger, 0, length);
				data = larger;
			}
		}

		private Encoding TextEncoding()
		{
			return string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset);
		}

		private byte[] Copy(int offset, int count)
		{
			if (offset < 0 || count < 0 || offset + count > length)
			{
				throw new ArgumentOutOfRangeException("offset");
			}
			byte[] result = new byte[count];
			Buffer.BlockCopy(data, offset, result, 0, count);
			return result;
		}

		// ---- appending ----

		/// <summary>
		/// Appends count bytes of source starting at offset.
		/// </summary>
		internal void L(byte[] source, int offset, int count)
		{
			Reserve(count);
			Buffer.BlockCopy(source, offset, data, length, count);
			length += count;
		}

		internal void AppendRange(byte[] source, int offset, int count)
		{
			L(source, offset, count);
		}

		internal void Append(byte[] source, int offset, int count)
		{
			L(source, offset, count);
		}

		/// <summary>
		/// Appends all of source and returns this buffer.
		/// </summary>
		internal ByteBuffer Append(byte[] source)
		{
			L(source, 0, source.Length);
			return this;
		}

		internal ByteBuffer U(byte[] source)
		{
			return Append(source);
		}

		internal void G(byte[] source)
		{
			Append(source);
		}

		internal void b(byte[] source)
		{
			Append(source);
		}

		/// <summary>
		/// Appends the low eight bits of value.
		/// </summary>
		internal void AppendByte(int value)
		{
			Reserve(1);
			data[length++] = (byte)value;
		}

		internal void I(byte value)
		{
			AppendByte(value);
		}

		internal void k(int value)
		{
			AppendByte(value);
		}

		/// <summary>
		/// Appends text encoded in the buffer's charset.
		/// </summary>
		internal void AppendText(string text)
		{
			Append(TextEncoding().GetBytes(text));
		}

		internal void c(string text)
		{
			AppendText(text);
		}

		/// <summary>
		/// Sets the charset used to turn the content into text and back.
		/// </summary>
		internal void o(string charsetName)
		{
			charset = charsetName;
		}

		// ---- reading ----

		internal int GetLength()
		{
			return length;
		}

		internal int H()
		{
			return length;
		}

		internal int Size()
		{
			return length;
		}

		internal byte ByteAt(int index)
		{
			if (index < 0 || index >= length)
			{
				throw new ArgumentOutOfRangeException("index");
			}
			return data[index];
		}

		internal byte R(int index)
		{
			return ByteAt(index);
		}

		/// <summary>
		/// Copy of the content.
		/// </summary>
		internal byte[] ToArray()
		{
			return Copy(0, length);
		}

		internal byte[] U()
		{
			return ToArray();
		}

		/// <summary>
		/// The backing array itself (content in its first GetLength() bytes); changes made to it
		/// are changes to the content.
		/// </summary>
		internal byte[] GetBuffer()
		{
			return data;
		}

		internal byte[] p()
		{
			return data;
		}

		/// <summary>
		/// Copy of the bytes from start (inclusive) to end (exclusive).
		/// </summary>
		internal byte[] Slice(int start, int end)
		{
			return Copy(start, end - start);
		}

		/// <summary>
		/// Copy of count bytes starting at offset.
		/// </summary>
		internal byte[] h(int offset, int count)
		{
			return Copy(offset, count);
		}

		/// <summary>
		/// Copy of the bytes from start to the end.
		/// </summary>
		internal byte[] TailFrom(int start)
		{
			return Copy(start, length - start);
		}

		internal byte[] q(int start)
		{
			return TailFrom(start);
		}

		/// <summary>
		/// The content decoded in the buffer's charset.
		/// </summary>
		internal string G()
		{
			return TextEncoding().GetString(data, 0, length);
		}

		internal string e()
		{
			return G();
		}

		// ---- searching ----

		internal int IndexOf(byte[] pattern, int start)
		{
			return Find(data, length, pattern, start);
		}

		internal int IndexOf(byte[] pattern)
		{
			return IndexOf(pattern, 0);
		}

		internal int p(byte[] pattern)
		{
			return IndexOf(pattern, 0);
		}

		/// <summary>
		/// Index of the last occurrence of pattern in the content, or -1.
		/// </summary>
		internal int LastIndexOf(byte[] pattern)
		{
			for (int i = length - pattern.Length; i >= 0; i--)
			{
				if (p(data, i, pattern, 0, pattern.Length))
				{
					return i;
				}
			}
			return -1;
		}

		// ---- changing ----

		/// <summary>
		/// Empties the buffer.
		/// </summary>
		internal void s()
		{
			length = 0;
		}

		internal void J()
		{
			s();
		}

		/// <summary>
		/// Replaces the content with a copy of content.
		/// </summary>
		internal void SetContent(byte[] content)
		{
			length = 0;
			L(content, 0, content.Length);
		}

		/// <summary>
		/// Cuts the content down to its first newLength bytes and returns this buffer.
		/// </summary>
		internal ByteBuffer Truncate(int newLength)
		{
			if (newLength < 0 || newLength > length)
			{
				throw new ArgumentOutOfRangeException("newLength");
			}
			length = newLength;
			return this;
		}

		/// <summary>
		/// Removes count bytes starting at offset.
		/// </summary>
		internal void N(int offset, int count)
		{
			if (offset < 0 || count < 0 || offset + count > length)
			{
				throw new ArgumentOutOfRangeException("offset");
			}
			Array.Copy(data, offset + count, data, offset, length - offset - count);
			length -= count;
		}
	}
}
