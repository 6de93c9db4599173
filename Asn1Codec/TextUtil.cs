using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// Static text and byte helpers of the engine: string/byte conversions (raw Latin-1, UTF-8, the default
	/// code page and named charsets), substrings and splitting, comparisons, byte array copies and integer
	/// packing, and the encoders of the format codes shared with MultiFormatCodec (1 base64, 3 URL, 6 MD5,
	/// 7 SHA-1, 8 hex, 14 base64url, 15 SHA-256), including PEM armour. MailCharsetCodec derives from it.
	/// </summary>
	internal class TextUtil
	{
		private const int FormatBase64 = 1;
		private const int FormatUrl = 3;
		private const int FormatMd5 = 6;
		private const int FormatSha1 = 7;
		private const int FormatHex = 8;
		private const int FormatBase64Url = 14;
		private const int FormatSha256 = 15;

		private const int Base64LineLength = 76;
		private const int PemLineLength = 64;

		private static readonly Encoding DefaultEncoding = new UTF8Encoding(false);
		private static readonly Encoding Utf8 = new UTF8Encoding(false);

		private const string Base64Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
		private const string Base64UrlChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
		private const string LowerHex = "0123456789abcdef";
		private const string UpperHex = "0123456789ABCDEF";

		// ---------------------------------------------------------------------------------------------
		// Encodings

		/// <summary>The default code page used for text that names no charset (UTF-8).</summary>
		public static Encoding GetDefaultEncoding()
		{
			return DefaultEncoding;
		}

		/// <summary>The default code page used for text that names no charset (UTF-8).</summary>
		public static Encoding b()
		{
			return DefaultEncoding;
		}

		private static Encoding EncodingFor(string charset)
		{
			if (charset == null || charset.Length == 0)
			{
				throw new ErrorCodeException(202, "No charset specified.");
			}
			try
			{
				return Encoding.GetEncoding(charset);
			}
			catch (ArgumentException ex)
			{
				throw new ErrorCodeException(ex, 202, "Unsupported charset: " + charset + ".");
			}
			catch (NotSupportedException ex)
			{
				throw new ErrorCodeException(ex, 202, "Unsupported charset: " + charset + ".");
			}
		}

		// ---------------------------------------------------------------------------------------------
		// String to bytes

		private static byte[] RawBytes(string text)
		{
			if (text == null)
			{
				return new byte[0];
			}
			byte[] result = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				result[i] = (byte)text[i];
			}
			return result;
		}

		private static string RawString(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				return "";
			}
			char[] chars = new char[count];
			for (int i = 0; i < count; i++)
			{
				chars[i] = (char)data[offset + i];
			}
			return new string(chars);
		}

		private static string RawString(byte[] data)
		{
			return data == null ? "" : RawString(data, 0, data.Length);
		}

		private static byte[] DefaultBytes(string text)
		{
			return text == null ? new byte[0] : DefaultEncoding.GetBytes(text);
		}

		private static string DefaultString(byte[] data)
		{
			return data == null ? "" : DefaultEncoding.GetString(data);
		}

		private static byte[] Utf8Bytes(string text)
		{
			return text == null ? new byte[0] : Utf8.GetBytes(text);
		}

		private static string Utf8String(byte[] data)
		{
			return data == null ? "" : Utf8.GetString(data);
		}

		/// <summary>Raw bytes of the text: each char becomes one byte (Latin-1).</summary>
		public static byte[] kH(string text)
		{
			return RawBytes(text);
		}

		/// <summary>Raw bytes of the text: each char becomes one byte (Latin-1).</summary>
		public static byte[] GetAsciiBytes(string text)
		{
			return RawBytes(text);
		}

		/// <summary>Raw bytes of the text: each char becomes one byte (Latin-1).</summary>
		public static byte[] GetRawBytes(string text)
		{
			return RawBytes(text);
		}

		/// <summary>UTF-8 bytes of the text.</summary>
		public static byte[] kN(string text)
		{
			return Utf8Bytes(text);
		}

		/// <summary>UTF-8 bytes of the text.</summary>
		public static byte[] GetUtf8Bytes(string text)
		{
			return Utf8Bytes(text);
		}

		/// <summary>Bytes of the text in the default code page.</summary>
		public static byte[] kP(string text)
		{
			return DefaultBytes(text);
		}

		/// <summary>Bytes of the text in the default code page.</summary>
		public static byte[] GetBytes(string text)
		{
			return DefaultBytes(text);
		}

		/// <summary>Bytes of the text in the default code page.</summary>
		public static byte[] GetDefaultBytes(string text)
		{
			return DefaultBytes(text);
		}

		/// <summary>Bytes of the text in the named charset; an unknown charset raises an ErrorCodeException.</summary>
		public static byte[] nt(string text, string charset)
		{
			return EncodingFor(charset).GetBytes(text ?? "");
		}

		/// <summary>Bytes of the text in the named charset; an unknown charset raises an ErrorCodeException.</summary>
		public static byte[] GetBytes(string text, string charset)
		{
			return nt(text, charset);
		}

		// ---------------------------------------------------------------------------------------------
		// Bytes to string

		/// <summary>Text of raw bytes: each byte becomes one char (Latin-1).</summary>
		public static string kc(byte[] data)
		{
			return RawString(data);
		}

		/// <summary>Text of raw bytes: each byte becomes one char (Latin-1).</summary>
		public static string GetAsciiString(byte[] data)
		{
			return RawString(data);
		}

		/// <summary>Text of raw bytes: each byte becomes one char (Latin-1).</summary>
		public static string ToAsciiString(byte[] data)
		{
			return RawString(data);
		}

		/// <summary>Text of raw bytes: each byte becomes one char (Latin-1).</summary>
		public static string ToHex(byte[] data)
		{
			return RawString(data);
		}

		/// <summary>Text of PEM armoured bytes.</summary>
		public static string FormatPem(byte[] pem)
		{
			return RawString(pem);
		}

		/// <summary>Text of PEM armoured bytes.</summary>
		public static string FormatEncryptedPem(byte[] pem)
		{
			return RawString(pem);
		}

		/// <summary>Text of PEM armoured bytes.</summary>
		public static string PemToString(byte[] pem)
		{
			return RawString(pem);
		}

		/// <summary>Text of UTF-8 bytes.</summary>
		public static string kU(byte[] data)
		{
			return Utf8String(data);
		}

		/// <summary>Text of a UTF-8 byte range.</summary>
		public static string o(byte[] data, int offset, int count)
		{
			return data == null ? "" : Utf8.GetString(data, offset, count);
		}

		/// <summary>Text of bytes in the default code page.</summary>
		public static string kV(byte[] data)
		{
			return DefaultString(data);
		}

		/// <summary>Text of bytes in the default code page.</summary>
		public static string GetString(byte[] data)
		{
			return DefaultString(data);
		}

		/// <summary>Text of bytes in the default code page.</summary>
		public static string GetDefaultString(byte[] data)
		{
			return DefaultString(data);
		}

		/// <summary>Text of a byte range in the default code page.</summary>
		public static string p(byte[] data, int offset, int count)
		{
			return data == null ? "" : DefaultEncoding.GetString(data, offset, count);
		}

		/// <summary>Text of bytes in the named charset; an unknown charset raises an ErrorCodeException.</summary>
		public static string nn(byte[] data, string charset)
		{
			return EncodingFor(charset).GetString(data ?? new byte[0]);
		}

		/// <summary>Text of bytes in the named charset; an unknown charset raises an ErrorCodeException.</summary>
		public static string GetString(byte[] data, string charset)
		{
			return nn(data, charset);
		}

		/// <summary>Text of bytes in the named charset; an unknown charset raises an ErrorCodeException.</summary>
		public static string DecodeWithEncoding(byte[] data, string charset)
		{
			return nn(data, charset);
		}

		// ---------------------------------------------------------------------------------------------
		// Strings

		/// <summary>True when the text is null or empty.</summary>
		public static bool ky(string text)
		{
			return string.IsNullOrEmpty(text);
		}

		/// <summary>True when the text is null or empty.</summary>
		public static bool IsEmpty(string text)
		{
			return string.IsNullOrEmpty(text);
		}

		/// <summary>True when the text is null or empty.</summary>
		public static bool IsNullOrEmpty(string text)
		{
			return string.IsNullOrEmpty(text);
		}

		/// <summary>The text, or "" for null.</summary>
		public static string k(string text)
		{
			return text ?? "";
		}

		/// <summary>The text, or "" for null.</summary>
		public static string kD(string text)
		{
			return text ?? "";
		}

		/// <summary>Case-insensitive equality of two strings (two nulls are equal).</summary>
		public static bool W(string a, string c)
		{
			return string.Equals(a, c, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Case-insensitive equality of two strings (two nulls are equal).</summary>
		public static bool AreEqual(string a, string c)
		{
			return W(a, c);
		}

		/// <summary>Case-insensitive equality of two strings (two nulls are equal).</summary>
		public static bool EqualsIgnoreCase(string a, string c)
		{
			return W(a, c);
		}

		/// <summary>Case-insensitive equality of two strings (two nulls are equal).</summary>
		public static bool TextEquals(string a, string c)
		{
			return W(a, c);
		}

		/// <summary>Ordinal comparison of two strings (negative, zero or positive).</summary>
		public static int Z(string a, string c)
		{
			return string.CompareOrdinal(a, c);
		}

		/// <summary>The part of the text from start to its end.</summary>
		public static string X(string text, int start)
		{
			return text.Substring(start);
		}

		/// <summary>The part of the text from start to its end.</summary>
		public static string SubstringFrom(string text, int start)
		{
			return text.Substring(start);
		}

		/// <summary>The part of the text from start up to (not including) end.</summary>
		public static string l(string text, int start, int end)
		{
			return text.Substring(start, end - start);
		}

		/// <summary>The part of the text from start up to (not including) end.</summary>
		public static string Substring(string text, int start, int end)
		{
			return text.Substring(start, end - start);
		}

		/// <summary>The part of the text from start up to (not including) end.</summary>
		public static string Slice(string text, int start, int end)
		{
			return text.Substring(start, end - start);
		}

		/// <summary>The char of the buffer at index.</summary>
		public static char i(TextBuffer buffer, int index)
		{
			return buffer.CharAt(index);
		}

		/// <summary>The text without the given trailing chars.</summary>
		public static string K(string text, char[] chars)
		{
			return text.TrimEnd(chars);
		}

		/// <summary>The text without the given trailing chars.</summary>
		public static string TrimEnd(string text, char[] chars)
		{
			return text.TrimEnd(chars);
		}

		/// <summary>Splits the text at every delimiter, keeping empty entries.</summary>
		public static string[] s(string text, string delimiter)
		{
			return y(text, delimiter, false, false);
		}

		/// <summary>Splits the text at every delimiter, keeping empty entries.</summary>
		public static string[] Split(string text, string delimiter)
		{
			return y(text, delimiter, false, false);
		}

		/// <summary>Splits the text at every delimiter into trimmed entries, dropping empty ones when skipEmpty.</summary>
		public static string[] v(string text, string delimiter, bool skipEmpty)
		{
			return y(text, delimiter, skipEmpty, true);
		}

		/// <summary>Splits the text at every delimiter into trimmed entries, dropping empty ones when skipEmpty.</summary>
		public static string[] Split(string text, string delimiter, bool skipEmpty)
		{
			return y(text, delimiter, skipEmpty, true);
		}

		/// <summary>Splits the text at every delimiter; entries are trimmed when trim, and empty entries dropped when skipEmpty.</summary>
		public static string[] y(string text, string delimiter, bool skipEmpty, bool trim)
		{
			if (text == null)
			{
				return new string[0];
			}
			string[] parts = text.Split(new string[] { delimiter }, StringSplitOptions.None);
			System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>(parts.Length);
			foreach (string part in parts)
			{
				string entry = trim ? part.Trim() : part;
				if (skipEmpty && entry.Length == 0)
				{
					continue;
				}
				result.Add(entry);
			}
			return result.ToArray();
		}

		private static long lastUniqueTicks;

		/// <summary>A fresh value for names that must not repeat (the current time in ticks, raised past the last value given).</summary>
		public static string M()
		{
			long now = DateTime.UtcNow.Ticks;
			long last;
			long next;
			do
			{
				last = System.Threading.Interlocked.Read(ref lastUniqueTicks);
				next = now > last ? now : last + 1;
			}
			while (System.Threading.Interlocked.CompareExchange(ref lastUniqueTicks, next, last) != last);
			return next.ToString(CultureInfo.InvariantCulture);
		}

		// ---------------------------------------------------------------------------------------------
		// Numbers in text

		/// <summary>Parses a decimal int.</summary>
		public static int z(string text)
		{
			return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		/// <summary>Parses a decimal long.</summary>
		public static long kL(string text)
		{
			return long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		/// <summary>Parses an unsigned decimal 64-bit value (a native handle) into a long of the same bits.</summary>
		public static long kw(string text)
		{
			return unchecked((long)ulong.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture));
		}

		/// <summary>Parses a hexadecimal int (no prefix).</summary>
		public static int kI(string text)
		{
			return int.Parse(text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
		}

		/// <summary>The value in uppercase hexadecimal, without padding.</summary>
		public static string kA(int value)
		{
			return value.ToString("X", CultureInfo.InvariantCulture);
		}

		/// <summary>The low byteCount bytes of the value in hexadecimal, padded to two digits a byte.</summary>
		public static string f(long value, int byteCount, bool upper)
		{
			ulong bits = unchecked((ulong)value);
			if (byteCount < 8)
			{
				bits &= (1UL << (byteCount * 8)) - 1;
			}
			string text = bits.ToString(upper ? "X" : "x", CultureInfo.InvariantCulture);
			return text.PadLeft(byteCount * 2, '0');
		}

		/// <summary>The low byteCount bytes of the value in uppercase hexadecimal, padded to two digits a byte.</summary>
		public static string j(int value, int byteCount)
		{
			return f(value, byteCount, true);
		}

		/// <summary>The low byteCount bytes of the value in uppercase hexadecimal, padded to two digits a byte.</summary>
		public static string ToHex(int value, int byteCount)
		{
			return f(value, byteCount, true);
		}

		// ---------------------------------------------------------------------------------------------
		// Byte arrays

		/// <summary>True when both arrays hold the same bytes (two nulls are equal).</summary>
		public static bool O(byte[] a, byte[] c)
		{
			if (a == c)
			{
				return true;
			}
			if (a == null || c == null || a.Length != c.Length)
			{
				return false;
			}
			for (int index = 0; index < a.Length; index++)
			{
				if (a[index] != c[index])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>True when both arrays hold the same bytes (two nulls are equal).</summary>
		public static bool BytesEqual(byte[] a, byte[] c)
		{
			return O(a, c);
		}

		/// <summary>A copy of the array (null stays null).</summary>
		public static byte[] J(byte[] data)
		{
			return data == null ? null : (byte[])data.Clone();
		}

		/// <summary>A copy of the array (null stays null).</summary>
		public static byte[] CloneBytes(byte[] data)
		{
			return J(data);
		}

		/// <summary>A copy of the array (null stays null).</summary>
		public static byte[] CopyBytes(byte[] data)
		{
			return J(data);
		}

		/// <summary>The array itself, or an empty array for null.</summary>
		public static byte[] o(byte[] data)
		{
			return data ?? new byte[0];
		}

		/// <summary>A copy of count bytes of data from offset.</summary>
		public static byte[] Y(byte[] data, int offset, int count)
		{
			if (count <= 0)
			{
				return new byte[0];
			}
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}

		/// <summary>A copy of count bytes of data from offset.</summary>
		public static byte[] CopyRange(byte[] data, int offset, int count)
		{
			return Y(data, offset, count);
		}

		/// <summary>The bytes of a followed by the bytes of c.</summary>
		public static byte[] nL(byte[] a, byte[] c)
		{
			a = a ?? new byte[0];
			c = c ?? new byte[0];
			byte[] result = new byte[a.Length + c.Length];
			Array.Copy(a, 0, result, 0, a.Length);
			Array.Copy(c, 0, result, a.Length, c.Length);
			return result;
		}

		/// <summary>True when the data is DER: it starts with an ASN.1 SEQUENCE tag.</summary>
		public static bool kS(byte[] data)
		{
			return data != null && data.Length > 0 && data[0] == 0x30;
		}

		/// <summary>True when the data is DER: it starts with an ASN.1 SEQUENCE tag.</summary>
		public static bool IsBinary(byte[] data)
		{
			return kS(data);
		}

		/// <summary>True when the data is not DER (it is text such as base64 or PEM).</summary>
		public static bool mX(byte[] data)
		{
			return data != null && data.Length > 0 && data[0] != 0x30;
		}

		// ---------------------------------------------------------------------------------------------
		// Integers packed in bytes

		/// <summary>The value as a 4-byte big-endian array.</summary>
		public static byte[] kQ(int value)
		{
			return IntToBytes(value, 4);
		}

		/// <summary>The value as a count-byte big-endian array.</summary>
		public static byte[] IntToBytes(int value, int count)
		{
			byte[] result = new byte[count];
			WriteBigEndian(value, result, 0, count);
			return result;
		}

		/// <summary>The value as a count-byte little-endian array.</summary>
		public static byte[] nQ(long value, int count)
		{
			byte[] result = new byte[count];
			WriteLittleEndian(value, result, 0, count);
			return result;
		}

		/// <summary>The value as a count-byte big-endian array.</summary>
		public static byte[] F(int value, int count)
		{
			return IntToBytes(value, count);
		}

		/// <summary>Writes the value little-endian into count bytes of buffer from offset.</summary>
		public static void D(long value, byte[] buffer, int offset, int count)
		{
			WriteLittleEndian(value, buffer, offset, count);
		}

		/// <summary>Writes the value little-endian into count bytes of buffer from offset.</summary>
		public static void WriteInt64(long value, byte[] buffer, int offset, int count)
		{
			WriteLittleEndian(value, buffer, offset, count);
		}

		/// <summary>Writes the value big-endian into count bytes of buffer from offset.</summary>
		public static void L(long value, byte[] buffer, int offset, int count)
		{
			WriteBigEndian(value, buffer, offset, count);
		}

		/// <summary>Reads a little-endian integer from count bytes of buffer at offset.</summary>
		public static long n(byte[] buffer, int offset, int count)
		{
			return ReadLittleEndian(buffer, offset, count);
		}

		/// <summary>Reads a big-endian integer from count bytes of buffer at offset.</summary>
		public static long M(byte[] buffer, int offset, int count)
		{
			long value = 0;
			for (int index = 0; index < count; index++)
			{
				value = (value << 8) | buffer[offset + index];
			}
			return value;
		}

		/// <summary>Reads a big-endian int from the first two (at most) of count bytes of buffer at offset: a BIT STRING's pad byte and its first byte of named bits.</summary>
		public static int x(byte[] buffer, int offset, int count)
		{
			return (int)M(buffer, offset, Math.Min(count, 2));
		}

		/// <summary>Reads a big-endian int from count bytes of buffer at offset.</summary>
		public static int ReadInteger(byte[] buffer, int offset, int count)
		{
			return (int)M(buffer, offset, count);
		}

		/// <summary>Reads a little-endian int from count bytes of buffer at offset.</summary>
		public static int ToHex(byte[] buffer, int offset, int count)
		{
			return (int)ReadLittleEndian(buffer, offset, count);
		}

		private static void WriteBigEndian(long value, byte[] buffer, int offset, int count)
		{
			for (int index = count - 1; index >= 0; index--)
			{
				buffer[offset + index] = (byte)value;
				value >>= 8;
			}
		}

		private static void WriteLittleEndian(long value, byte[] buffer, int offset, int count)
		{
			for (int index = 0; index < count; index++)
			{
				buffer[offset + index] = (byte)value;
				value >>= 8;
			}
		}

		private static long ReadLittleEndian(byte[] buffer, int offset, int count)
		{
			long value = 0;
			for (int index = Math.Min(count, 8) - 1; index >= 0; index--)
			{
				value = (value << 8) | buffer[offset + index];
			}
			return value;
		}

		// ---------------------------------------------------------------------------------------------
		// Format codes: encoding

		/// <summary>Encodes the data in the given format (1 base64 with line breaks, 3 URL, 6 MD5, 7 SHA-1, 8 hex, 14 base64url, 15 SHA-256).</summary>
		public static byte[] D(int format, byte[] data)
		{
			data = data ?? new byte[0];
			return Encode(format, data, 0, data.Length, false);
		}

		/// <summary>Encodes the data in the given format (see D).</summary>
		public static byte[] Hash(int format, byte[] data)
		{
			return D(format, data);
		}

		/// <summary>Encodes count bytes of data from offset in the given format (see D).</summary>
		public static byte[] m(int format, byte[] data, int offset, int count)
		{
			return Encode(format, data, offset, count, false);
		}

		/// <summary>Encodes the data in the given format (see D); hex digits are uppercase when upper.</summary>
		public static byte[] C(int format, byte[] data, bool upper)
		{
			data = data ?? new byte[0];
			return Encode(format, data, 0, data.Length, upper);
		}

		/// <summary>Encodes the text (default code page) in the given format and returns the encoded text.</summary>
		public static string t(int format, string text)
		{
			return RawString(D(format, DefaultBytes(text)));
		}

		/// <summary>Encodes the text (default code page) in the given format and returns the encoded text.</summary>
		public static string b(int format, string text)
		{
			return t(format, text);
		}

		private static byte[] Encode(int format, byte[] data, int offset, int count, bool upper)
		{
			switch (format)
			{
				case FormatBase64:
					return Base64Encode(data, offset, count, false, Base64LineLength);
				case FormatUrl:
					return UrlEncode(data, offset, count);
				case FormatMd5:
					return ComputeHash("MD5", data, offset, count);
				case FormatSha1:
					return ComputeHash("SHA1", data, offset, count);
				case FormatHex:
					return HexEncode(data, offset, count, upper);
				case FormatBase64Url:
					return Base64Encode(data, offset, count, true, 0);
				case FormatSha256:
					return ComputeHash("SHA-256", data, offset, count);
				default:
					throw new ErrorCodeException(19, "The current format does not support encoding.");
			}
		}

		private static byte[] ComputeHash(string algorithm, byte[] data, int offset, int count)
		{
			using (HashAlgorithm hasher = CryptoUtil.CreateHashAlgorithm(algorithm))
			{
				return hasher.ComputeHash(data, offset, count);
			}
		}

		// ---------------------------------------------------------------------------------------------
		// Format codes: decoding

		/// <summary>Decodes the data from the given format (1 base64, 3 URL, 8 hex, 14 base64url).</summary>
		public static byte[] Y(int format, byte[] data)
		{
			data = data ?? new byte[0];
			switch (format)
			{
				case FormatBase64:
				case FormatBase64Url:
					return Base64Decode(data, 0, data.Length);
				case FormatUrl:
					return UrlDecode(data);
				case FormatHex:
					return HexDecode(data, 0, data.Length);
				default:
					throw new ErrorCodeException(19, "The current format does not support decoding.");
			}
		}

		/// <summary>Decodes the data from the given format (see Y).</summary>
		public static byte[] DecodeText(int format, byte[] data)
		{
			return Y(format, data);
		}

		/// <summary>Decodes the text (its raw bytes) from the given format; the result is read in the default code page.</summary>
		public static string n(int format, string text)
		{
			return DefaultString(Y(format, RawBytes(text)));
		}

		// ---------------------------------------------------------------------------------------------
		// Base64

		/// <summary>Base64 of the data, with CRLF every 76 chars when lineBreaks.</summary>
		public static byte[] e(byte[] data, bool lineBreaks)
		{
			data = data ?? new byte[0];
			return Base64Encode(data, 0, data.Length, false, lineBreaks ? Base64LineLength : 0);
		}

		/// <summary>Base64 of count bytes of data from offset, with CRLF every lineLength chars when lineBreaks.</summary>
		public static byte[] O(byte[] data, int offset, int count, bool lineBreaks, int lineLength)
		{
			return Base64Encode(data, offset, count, false, lineBreaks ? lineLength : 0);
		}

		/// <summary>Base64 text of the data, with CRLF every 76 chars.</summary>
		public static string U(byte[] data)
		{
			return RawString(e(data, true));
		}

		/// <summary>Base64url text of the data, without padding or line breaks.</summary>
		public static string N(byte[] data)
		{
			data = data ?? new byte[0];
			return RawString(Base64Encode(data, 0, data.Length, true, 0));
		}

		/// <summary>Decodes base64 text.</summary>
		public static byte[] c(string text)
		{
			byte[] raw = RawBytes(text);
			return Base64Decode(raw, 0, raw.Length);
		}

		/// <summary>Decodes base64url (or base64) text.</summary>
		public static byte[] FromBase64Url(string text)
		{
			return c(text);
		}

		/// <summary>Decodes base64 bytes.</summary>
		public static byte[] t(byte[] data)
		{
			data = data ?? new byte[0];
			return Base64Decode(data, 0, data.Length);
		}

		private static byte[] Base64Encode(byte[] data, int offset, int count, bool urlSafe, int lineLength)
		{
			string alphabet = urlSafe ? Base64UrlChars : Base64Chars;
			StringBuilder output = new StringBuilder((count + 2) / 3 * 4 + 8);
			int lineChars = 0;
			int end = offset + count;
			for (int pos = offset; pos < end; pos += 3)
			{
				int remaining = end - pos;
				int b0 = data[pos];
				int b1 = remaining > 1 ? data[pos + 1] : 0;
				int b2 = remaining > 2 ? data[pos + 2] : 0;
				if (lineLength > 0 && lineChars >= lineLength)
				{
					output.Append("\r\n");
					lineChars = 0;
				}
				output.Append(alphabet[b0 >> 2]);
				output.Append(alphabet[((b0 & 3) << 4) | (b1 >> 4)]);
				if (remaining > 1)
				{
					output.Append(alphabet[((b1 & 15) << 2) | (b2 >> 6)]);
				}
				else if (!urlSafe)
				{
					output.Append('=');
				}
				if (remaining > 2)
				{
					output.Append(alphabet[b2 & 63]);
				}
				else if (!urlSafe)
				{
					output.Append('=');
				}
				lineChars += 4;
			}
			return RawBytes(output.ToString());
		}

		private static int Base64Value(int c)
		{
			if (c >= 'A' && c <= 'Z') return c - 'A';
			if (c >= 'a' && c <= 'z') return c - 'a' + 26;
			if (c >= '0' && c <= '9') return c - '0' + 52;
			if (c == '+' || c == '-') return 62;
			if (c == '/' || c == '_') return 63;
			return -1;
		}

		private static byte[] Base64Decode(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count * 3 / 4 + 3];
			int length = 0;
			int accumulator = 0;
			int bits = 0;
			int end = offset + count;
			for (int pos = offset; pos < end; pos++)
			{
				int c = data[pos];
				if (c == '=')
				{
					break;
				}
				int value = Base64Value(c);
				if (value < 0)
				{
					continue;
				}
				accumulator = (accumulator << 6) | value;
				bits += 6;
				if (bits >= 8)
				{
					bits -= 8;
					result[length++] = (byte)(accumulator >> bits);
					accumulator &= (1 << bits) - 1;
				}
			}
			return Y(result, 0, length);
		}

		// ---------------------------------------------------------------------------------------------
		// Hex

		/// <summary>Lowercase hex text of the data.</summary>
		public static string kg(byte[] data)
		{
			data = data ?? new byte[0];
			return RawString(HexEncode(data, 0, data.Length, false));
		}

		/// <summary>Lowercase hex text of the data.</summary>
		public static string FormatBytes(byte[] data)
		{
			return kg(data);
		}

		/// <summary>Decodes hex text (whitespace between digits is ignored).</summary>
		public static byte[] kr(string text)
		{
			byte[] raw = RawBytes(text);
			return HexDecode(raw, 0, raw.Length);
		}

		/// <summary>Decodes hex text (whitespace between digits is ignored).</summary>
		public static byte[] FromHex(string text)
		{
			return kr(text);
		}

		/// <summary>Decodes hex text (whitespace between digits is ignored).</summary>
		public static byte[] ParseBytes(string text)
		{
			return kr(text);
		}

		private static byte[] HexEncode(byte[] data, int offset, int count, bool upper)
		{
			string digits = upper ? UpperHex : LowerHex;
			byte[] result = new byte[count * 2];
			for (int index = 0; index < count; index++)
			{
				int value = data[offset + index];
				result[index * 2] = (byte)digits[value >> 4];
				result[index * 2 + 1] = (byte)digits[value & 15];
			}
			return result;
		}

		private static int HexValue(int c)
		{
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'a' && c <= 'f') return c - 'a' + 10;
			if (c >= 'A' && c <= 'F') return c - 'A' + 10;
			return -1;
		}

		private static byte[] HexDecode(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count / 2];
			int length = 0;
			int high = -1;
			int end = offset + count;
			for (int pos = offset; pos < end; pos++)
			{
				int c = data[pos];
				if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
				{
					continue;
				}
				int value = HexValue(c);
				if (value < 0)
				{
					throw new ErrorCodeException(1, "Invalid HEX-encoded data.");
				}
				if (high < 0)
				{
					high = value;
				}
				else
				{
					result[length++] = (byte)((high << 4) | value);
					high = -1;
				}
			}
			if (high >= 0)
			{
				throw new ErrorCodeException(1, "Invalid HEX-encoded data.");
			}
			return Y(result, 0, length);
		}

		// ---------------------------------------------------------------------------------------------
		// URL encoding

		private static bool IsUrlUnreserved(int c)
		{
			return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
				|| c == '-' || c == '_' || c == '.' || c == '~' || c == '*';
		}

		private static byte[] UrlEncode(byte[] data, int offset, int count)
		{
			StringBuilder output = new StringBuilder(count * 3);
			for (int index = offset; index < offset + count; index++)
			{
				int value = data[index];
				if (IsUrlUnreserved(value))
				{
					output.Append((char)value);
				}
				else
				{
					output.Append('%').Append(UpperHex[value >> 4]).Append(UpperHex[value & 15]);
				}
			}
			return RawBytes(output.ToString());
		}

		private static byte[] UrlDecode(byte[] data)
		{
			byte[] result = new byte[data.Length];
			int length = 0;
			for (int pos = 0; pos < data.Length; pos++)
			{
				int c = data[pos];
				if (c == '%' && pos + 2 < data.Length && HexValue(data[pos + 1]) >= 0 && HexValue(data[pos + 2]) >= 0)
				{
					result[length++] = (byte)((HexValue(data[pos + 1]) << 4) | HexValue(data[pos + 2]));
					pos += 2;
				}
				else if (c == '+')
				{
					result[length++] = (byte)' ';
				}
				else
				{
					result[length++] = (byte)c;
				}
			}
			return Y(result, 0, length);
		}

		// ---------------------------------------------------------------------------------------------
		// PEM armour

		/// <summary>PEM armour of DER data: BEGIN/END lines around base64 in 64-char lines, CRLF line ends.</summary>
		public static byte[] P(byte[] der, string label)
		{
			der = der ?? new byte[0];
			StringBuilder pem = new StringBuilder();
			pem.Append("-----BEGIN ").Append(label).Append("-----\r\n");
			string body = RawString(Base64Encode(der, 0, der.Length, false, PemLineLength));
			if (body.Length > 0)
			{
				pem.Append(body).Append("\r\n");
			}
			pem.Append("-----END ").Append(label).Append("-----\r\n");
			return RawBytes(pem.ToString());
		}

		/// <summary>PEM armour of DER data (see P).</summary>
		public static byte[] ToPem(byte[] der, string label)
		{
			return P(der, label);
		}

		/// <summary>PEM armour of DER data (see P).</summary>
		public static byte[] WrapPem(byte[] der, string label)
		{
			return P(der, label);
		}

		/// <summary>
		/// The DER content of the PEM block with the given label. Data without any PEM block is taken as DER
		/// when it starts with a SEQUENCE tag, and as bare base64 otherwise. A PEM block with another label
		/// raises an ErrorCodeException.
		/// </summary>
		public static byte[] C(byte[] data, string label)
		{
			string text = RawString(data);
			string begin = "-----BEGIN " + label + "-----";
			string end = "-----END " + label + "-----";
			int start = text.IndexOf(begin, StringComparison.Ordinal);
			if (start < 0)
			{
				if (text.IndexOf("-----BEGIN ", StringComparison.Ordinal) >= 0)
				{
					throw new ErrorCodeException(280, "Invalid PEM data: no '" + begin + "' block found.");
				}
				if (kS(data))
				{
					return J(data);
				}
				return Base64Decode(data, 0, data.Length);
			}
			start += begin.Length;
			int stop = text.IndexOf(end, start, StringComparison.Ordinal);
			if (stop < 0)
			{
				throw new ErrorCodeException(280, "Invalid PEM data: no '" + end + "' line found.");
			}
			StringBuilder body = new StringBuilder();
			foreach (string line in text.Substring(start, stop - start).Split('\n'))
			{
				if (line.IndexOf(':') >= 0)
				{
					continue;
				}
				body.Append(line.Trim());
			}
			byte[] raw = RawBytes(body.ToString());
			return Base64Decode(raw, 0, raw.Length);
		}

		/// <summary>The DER content of the PEM block with the given label (see C).</summary>
		public static byte[] FromPem(byte[] data, string label)
		{
			return C(data, label);
		}
	}
}
