using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// Static MIME helpers of the mail code: the charset of message text (the default code page), text to and
	/// from bytes in that charset, and header lines folded to a line length, with RFC 2047 encoded words for
	/// values that hold non-ASCII text.
	/// </summary>
	internal static class MimeUtil
	{
		private const int MaxLineLength = 998;

		/// <summary>The charset name of message text (the default code page, e.g. "utf-8").</summary>
		public static string J()
		{
			return TextUtil.GetDefaultEncoding().WebName;
		}

		/// <summary>The text as bytes in the message charset.</summary>
		public static byte[] d(string text)
		{
			return TextUtil.nt(text, J());
		}

		/// <summary>The bytes as text in the message charset (null stays null).</summary>
		public static string h(byte[] data)
		{
			return data == null ? null : TextUtil.nn(data, J());
		}

		/// <summary>
		/// The header name followed by its value, non-ASCII words written as RFC 2047 encoded words in the
		/// message charset, folded so that lines stay within lineLength.
		/// </summary>
		public static string e(string name, string value, int lineLength)
		{
			// An unlimited length (int.MaxValue) would overflow the encoded-word arithmetic of the folder;
			// RFC 5322 caps a line at 998 chars anyway.
			if (lineLength > MaxLineLength)
			{
				lineLength = MaxLineLength;
			}
			return MailCharsetCodec.FoldEncodedText(name, value ?? "", lineLength, J());
		}

		/// <summary>
		/// The header line folded without encoding: where a line grows past lineLength it is broken with CRLF
		/// before the last space or tab that fits, so that the continuation line starts with that whitespace.
		/// </summary>
		public static string b(string text, int lineLength)
		{
			if (text == null)
			{
				return "";
			}
			StringBuilder result = new StringBuilder(text.Length + 16);
			int lineStart = 0;
			while (text.Length - lineStart > lineLength)
			{
				int lineEnd = text.IndexOf('\n', lineStart);
				if (lineEnd >= 0 && lineEnd - lineStart <= lineLength)
				{
					result.Append(text, lineStart, lineEnd + 1 - lineStart);
					lineStart = lineEnd + 1;
					continue;
				}
				int breakPos = -1;
				for (int pos = lineStart + lineLength; pos > lineStart; pos--)
				{
					if (text[pos] == ' ' || text[pos] == '\t')
					{
						breakPos = pos;
						break;
					}
				}
				if (breakPos < 0)
				{
					for (int pos = lineStart + lineLength + 1; pos < text.Length; pos++)
					{
						if (text[pos] == ' ' || text[pos] == '\t')
						{
							breakPos = pos;
							break;
						}
					}
				}
				if (breakPos < 0)
				{
					break;
				}
				result.Append(text, lineStart, breakPos - lineStart).Append("\r\n");
				lineStart = breakPos;
			}
			result.Append(text, lineStart, text.Length - lineStart);
			return result.ToString();
		}
	}
}
