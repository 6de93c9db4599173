using System;
using System.Globalization;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// Mutable text buffer (a string builder with search, trim, slice and encoding helpers).
	/// Used to build form data, URLs, log text and AWS signatures, and to consume
	/// distinguished names token by token. Binary data is held one byte per char.
	/// </summary>
	internal sealed class DistinguishedNameReader
	{
		private const string HexDigits = "0123456789ABCDEF";

		private StringBuilder text = new StringBuilder();

		public DistinguishedNameReader()
		{
		}

		// ---- content ----

		/// <summary>
		/// Returns the text.
		/// </summary>
		public string G()
		{
			return text.ToString();
		}

		public override string ToString()
		{
			return text.ToString();
		}

		/// <summary>
		/// Length of the text.
		/// </summary>
		public int X()
		{
			return text.Length;
		}

		/// <summary>
		/// Character at <paramref name="index"/>.
		/// </summary>
		public char NX(int index)
		{
			return text[index];
		}

		/// <summary>
		/// The text from <paramref name="start"/> to the end.
		/// </summary>
		public string NN(int start)
		{
			return text.ToString(start, text.Length - start);
		}

		// ---- replacing ----

		/// <summary>
		/// Replaces the text with <paramref name="value"/>; returns the new length.
		/// </summary>
		public int W(string value)
		{
			text.Length = 0;
			text.Append(value);
			return text.Length;
		}

		/// <summary>
		/// Replaces the text with the first <paramref name="count"/> chars of <paramref name="value"/>.
		/// </summary>
		public void J(string value, int count)
		{
			text.Length = 0;
			text.Append(value, 0, count);
		}

		/// <summary>
		/// Replaces the text with a copy of another buffer's text.
		/// </summary>
		public void o(DistinguishedNameReader source)
		{
			text.Length = 0;
			text.Append(source.text.ToString());
		}

		/// <summary>
		/// Replaces the text with the given bytes, one char per byte.
		/// </summary>
		public void a(byte[] bytes)
		{
			text.Length = 0;
			X(bytes);
		}

		/// <summary>
		/// Replaces the text with a printf-style formatted string (%s, %d, %%).
		/// </summary>
		public void d(string format, params object[] args)
		{
			text.Length = 0;
			AppendFormatted(format, args);
		}

		/// <summary>
		/// Empties the buffer.
		/// </summary>
		public void L()
		{
			text.Length = 0;
		}

		/// <summary>
		/// Empties the buffer.
		/// </summary>
		public void Clear()
		{
			text.Length = 0;
		}

		/// <summary>
		/// Keeps only the chars from <paramref name="start"/> up to (not including) <paramref name="end"/>.
		/// </summary>
		public void L(int start, int end)
		{
			string kept = text.ToString(start, end - start);
			text.Length = 0;
			text.Append(kept);
		}

		/// <summary>
		/// Removes the first <paramref name="count"/> chars.
		/// </summary>
		public void U(int count)
		{
			text.Remove(0, count);
		}

		/// <summary>
		/// Truncates the text to <paramref name="newLength"/> chars.
		/// </summary>
		public void Np(int newLength)
		{
			text.Length = newLength;
		}

		/// <summary>
		/// Strips leading and trailing white space.
		/// </summary>
		public void u()
		{
			Trim();
		}

		/// <summary>
		/// Strips leading and trailing white space.
		/// </summary>
		public void v()
		{
			Trim();
		}

		/// <summary>
		/// Converts the text to lower case.
		/// </summary>
		public void m()
		{
			string lower = text.ToString().ToLower(CultureInfo.InvariantCulture);
			text.Length = 0;
			text.Append(lower);
		}

		/// <summary>
		/// Replaces every occurrence of <paramref name="oldValue"/> with <paramref name="newValue"/>.
		/// </summary>
		public void C(string oldValue, string newValue)
		{
			text.Replace(oldValue, newValue);
		}

		// ---- appending ----

		public void N(string value)
		{
			text.Append(value);
		}

		public void q(char value)
		{
			text.Append(value);
		}

		/// <summary>
		/// Appends the decimal form of <paramref name="value"/>.
		/// </summary>
		public void p(int value)
		{
			text.Append(value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Appends a printf-style formatted string (%s, %d, %%).
		/// </summary>
		public void p(string format, params object[] args)
		{
			AppendFormatted(format, args);
		}

		/// <summary>
		/// Appends the given bytes, one char per byte.
		/// </summary>
		public void X(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				text.Append((char)bytes[i]);
			}
		}

		/// <summary>
		/// Appends the Base64 form of the first <paramref name="count"/> bytes.
		/// </summary>
		public void S(byte[] bytes, int count)
		{
			text.Append(Convert.ToBase64String(bytes, 0, count));
		}

		/// <summary>
		/// Appends a hex dump of the bytes: 16 per line, hex then printable ASCII.
		/// </summary>
		public void Na(byte[] bytes)
		{
			StringBuilder ascii = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				int b = bytes[i];
				text.Append(HexDigits[b >> 4]).Append(HexDigits[b & 0x0F]).Append(' ');
				ascii.Append(b < 32 || b > 126 ? '.' : (char)b);
				if ((i + 1) % 16 == 0)
				{
					text.Append("    ").Append(ascii.ToString()).Append("\r\n");
					ascii.Length = 0;
				}
			}
			if (ascii.Length > 0)
			{
				for (int i = ascii.Length; i < 16; i++)
				{
					text.Append("   ");
				}
				text.Append("    ").Append(ascii.ToString()).Append("\r\n");
			}
		}

		/// <summary>
		/// Appends <paramref name="value"/> percent-encoded (UTF-8, for form data and query strings):
		/// only ALPHA, DIGIT and "-._~" are left as they are.
		/// </summary>
		public void NW(string value)
		{
			AppendPercentEncoded(value, null, null);
		}

		/// <summary>
		/// Appends <paramref name="value"/> percent-encoded (UTF-8). A char c is left as it is when
		/// <paramref name="unreserved"/>[c - 32] is true or when it occurs in <paramref name="extraSafe"/>.
		/// </summary>
		public void c(string value, bool[] unreserved, string extraSafe)
		{
			AppendPercentEncoded(value, unreserved, extraSafe ?? "");
		}

		// ---- searching ----

		/// <summary>
		/// Index of the first <paramref name="value"/>, or -1.
		/// </summary>
		public int J(string value)
		{
			return text.ToString().IndexOf(value, StringComparison.Ordinal);
		}

		/// <summary>
		/// Index of the first <paramref name="value"/> at or after <paramref name="start"/>, or -1.
		/// </summary>
		public int v(string value, int start)
		{
			return text.ToString().IndexOf(value, start, StringComparison.Ordinal);
		}

		/// <summary>
		/// Index of the first <paramref name="value"/> char, or -1.
		/// </summary>
		public int d(char value)
		{
			return text.ToString().IndexOf(value);
		}

		/// <summary>
		/// Index of the last <paramref name="value"/>, or -1.
		/// </summary>
		public int t(string value)
		{
			return text.ToString().LastIndexOf(value, StringComparison.Ordinal);
		}

		/// <summary>
		/// Whether the text starts with <paramref name="value"/>.
		/// </summary>
		public bool e(string value)
		{
			return text.ToString().StartsWith(value, StringComparison.Ordinal);
		}

		/// <summary>
		/// Whether the text ends with <paramref name="value"/>.
		/// </summary>
		public bool s(string value)
		{
			return text.ToString().EndsWith(value, StringComparison.Ordinal);
		}

		/// <summary>
		/// Whether the text equals <paramref name="value"/>.
		/// </summary>
		public bool M(string value)
		{
			return string.Equals(text.ToString(), value, StringComparison.Ordinal);
		}

		/// <summary>
		/// Whether the text contains <paramref name="value"/>.
		/// </summary>
		public bool H(string value)
		{
			return text.ToString().IndexOf(value, StringComparison.Ordinal) >= 0;
		}

		// ---- helpers ----

		private void Trim()
		{
			string trimmed = text.ToString().Trim();
			text.Length = 0;
			text.Append(trimmed);
		}

		private void AppendFormatted(string format, object[] args)
		{
			int next = 0;
			for (int i = 0; i < format.Length; i++)
			{
				char ch = format[i];
				if (ch != '%' || i + 1 >= format.Length)
				{
					text.Append(ch);
					continue;
				}
				char spec = format[++i];
				switch (spec)
				{
					case '%':
						text.Append('%');
						break;
					case 's':
					case 'd':
						object arg = args != null && next < args.Length ? args[next++] : null;
						text.Append(arg == null ? "null" : Convert.ToString(arg, CultureInfo.InvariantCulture));
						break;
					default:
						text.Append('%').Append(spec);
						break;
				}
			}
		}

		private void AppendPercentEncoded(string value, bool[] unreserved, string extraSafe)
		{
			if (value == null)
			{
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			for (int i = 0; i < bytes.Length; i++)
			{
				int b = bytes[i];
				bool keep;
				if (unreserved == null)
				{
					keep = (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~';
				}
				else
				{
					keep = (b >= 32 && b < 128 && b - 32 < unreserved.Length && unreserved[b - 32]) || (b < 128 && extraSafe.IndexOf((char)b) >= 0);
				}
				if (keep)
				{
					text.Append((char)b);
				}
				else
				{
					text.Append('%').Append(HexDigits[b >> 4]).Append(HexDigits[b & 0x0F]);
				}
			}
		}
	}
}
