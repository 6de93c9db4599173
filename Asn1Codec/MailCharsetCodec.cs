/*
 * Encodes mail header text into folded lines of plain words and "=?charset?B?...?=" encoded words,
 * decodes such words (plus ISO-2022-JP escape segments) back to text, and doubles leading dots in
 * message bodies. FoldEncodedText splits text into runs by the charset each character needs,
 * AppendWord turns each run into plain or encoded bytes, and AppendFolded writes them into a
 * shared byte buffer, breaking lines at the last space or tab. The rest of the file supplies an
 * exception carrying a numeric error code, static socket, DNS and collection helpers, a cursor
 * that rebuilds a string from precomputed regex matches, a mapping enumerator, a StringBuilder
 * wrapper and charset conversion forwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;


namespace Asn1Codec {
	// **
	// *	Codec Implementations
	// **

	internal sealed class MailCharsetCodec: TextUtil {
		private static ObjectList defaultCharsets;
		/// <summary>
		/// Rebuilds the charset list and the primary and secondary names for a mode; any value
		/// outside 0..1 falls back to 0. Mode 1 leaves the primary name empty and sets the
		/// secondary to ISO-2022-JP, which EncodeWithPrefix then forces for non-ASCII runs.
		/// </summary>
		internal void ApplyMode(int value) {
			mode = !(value >= 0 && value < 2) ? 0 : value;
			charsets = new ObjectList();
			switch (mode) {
				case 0: secondaryCharset = primaryCharset = null;
				charsets.Add("");
				charsets.Add("US-ASCII");
				break;
				case 1: secondaryCharset = "ISO-2022-JP";
				primaryCharset = "";
				charsets.Add("");
				charsets.Add("US-ASCII");
				charsets.Add("ISO-2022-JP");
				break;
			}
		}
		static MailCharsetCodec() {
			defaultCharsets = new ObjectList();
			defaultCharsets.Add("");
			defaultCharsets.Add("US-ASCII");
		}
		private int mode;
		private ObjectList charsets = new ObjectList();
		private string primaryCharset;
		private string secondaryCharset;
		/// <summary>
		/// With detectDefault false no mode is applied, so mode stays 0, the charset list stays
		/// empty and both names stay null until ApplyMode or ParseFullName sets them.
		/// </summary>
		public MailCharsetCodec(bool detectDefault) {
			if (detectDefault) {
				// A default encoding with code page 932 selects mode 1; any other code page
				// selects mode 0.
				if (TextUtil.GetDefaultEncoding().CodePage == 932) {
					ApplyMode(1);
				}
				else {
					ApplyMode(0);
				}
			}
		}
		public MailCharsetCodec(): this(true) {
		}
		internal int GetMode() {
			return mode;
		}
		/// <summary>
		/// Joins the names as "primary/secondary", leaving out the secondary when it is empty or
		/// equals the primary. Example: "" and "ISO-2022-JP" give "ISO-2022-JP"; "A" and "B" give
		/// "A/B".
		/// </summary>
		internal string BuildFullName() {
			string name = primaryCharset == null ? "" : primaryCharset;
			if (secondaryCharset != null && secondaryCharset.Length > 0 && !name.Equals(secondaryCharset)) {
				if (name.Length > 0) name += "/";
				name += secondaryCharset;
			}
			return name;
		}
		/// <summary>
		/// Reverses BuildFullName: "A/B" sets primary "A" and secondary "B", while a name without a
		/// slash, such as "X", sets both to "X". Null is treated as "".
		/// </summary>
		internal void ParseFullName(string name) {
			if (name == null) {
				name = "";
			}
			int slash = name.IndexOf("/", System.StringComparison.Ordinal);
			primaryCharset = slash == -1 ? name : TextUtil.Substring(name, 0, slash);
			secondaryCharset = slash == -1 ? name : TextUtil.SubstringFrom(name, slash + 1);
		}
		internal string GetPrimaryName() {
			return primaryCharset == null ? "" : primaryCharset;
		}
		internal string GetSecondaryName() {
			return secondaryCharset == null ? "" : secondaryCharset;
		}
		/// <summary>
		/// The mask keeps every bit above the low seven, so any character with code 128 or higher
		/// needs UTF-8 and ASCII needs no encoding ("").
		/// </summary>
		private static string CharsetFor(char c) {
			return (c & 65408) != 0 ? "UTF-8" : "";
		}
		/// <summary>
		/// Passing an empty charset lets each non-ASCII run be encoded as UTF-8 on its own.
		/// </summary>
		internal string EncodeText(string text, int maxLength) {
			return FoldEncodedText("", text, maxLength, "");
		}
		/// <summary>
		/// Passing the secondary name forces that charset for every run that starts at a non-ASCII
		/// character.
		/// </summary>
		internal string EncodeWithPrefix(string prefix, string text, int maxLength) {
			return FoldEncodedText(prefix, text, maxLength, secondaryCharset == null ? "" : secondaryCharset);
		}
		/// <summary>
		/// pending holds finished words in currentCharset, word holds the word being built (led by
		/// its whitespace), and previousCharset remembers the charset of the run flushed last.
		/// Example with an empty charset, "abc déf": "abc" stays plain; at 'é' the plain "abc" is
		/// flushed and UTF-8 begins, so " déf" is written at the end as a raw space plus one
		/// encoded word.
		/// </summary>
		public static string FoldEncodedText(string prefix, string text, int maxLength, string charset) {
			ByteBuffer buffer = new ByteBuffer();
			buffer.AppendText(prefix);
			string pending = "";
			string word = "";
			string wordCharset = "";
			string currentCharset = "";
			string previousCharset = "";
			for (int i = 0; i < text.Length; i++) {
				char c = text[i];
				// Line breaks in the input become spaces, so only AppendFolded adds line breaks to
				// the output.
				if (c == '\r' || c == '\n') c = ' ';
				// Whitespace closes the current word and starts the next one with that character,
				// so folding can break before it.
				if (c == ' ' || c == '\t') {
					pending += word;
					word = c + "";
					wordCharset = "";
				}
				else if (c == '"') {
					// An unescaped quote flushes everything collected so far and is written as a
					// plain character, and the charset state resets so quoted text starts a fresh
					// run.
					if (!word.EndsWith("\\", System.StringComparison.Ordinal)) {
						pending += word;
						if (pending.Length > 0) AppendWord(buffer, pending, currentCharset, previousCharset, maxLength);
						pending = "";
						AppendWord(buffer, "\"", "", currentCharset, maxLength);
						previousCharset = currentCharset = wordCharset = "";
						word = "";
					}
					else {
						word += c;
					}
				}
				else {
					string needed = CharsetFor(c);
					// Switching runs only when the needed charset differs from the word's keeps
					// ASCII inside an encoded run: once currentCharset is UTF-8 or the forced
					// charset, later ASCII characters match none of the switching branches and
					// stay in that run.
					if (!needed.Equals(wordCharset)) {
						if (needed.Equals(currentCharset)) {
							wordCharset = needed;
						}
						else if (!currentCharset.Equals(charset) && charset.Length > 0) {
							if (pending.Length > 0) AppendWord(buffer, pending, currentCharset, previousCharset, maxLength);
							pending = "";
							previousCharset = currentCharset;
							wordCharset = currentCharset = charset;
						}
						else if (!needed.Equals("") && charset.Length == 0) {
							if (pending.Length > 0) AppendWord(buffer, pending, currentCharset, previousCharset, maxLength);
							pending = "";
							previousCharset = currentCharset;
							wordCharset = currentCharset = needed;
						}
					}
					word += c;
				}
			}
			pending += word;
			// Flushes the last run even when it is empty, because nothing else writes the trailing
			// text.
			AppendWord(buffer, pending, currentCharset, previousCharset, maxLength);
			return TextUtil.GetAsciiString(buffer.ToArray());
		}
		/// <summary>
		/// Writes one run at the buffer end. The column is counted from just after the last CRLF; a
		/// not-found result of -1 gives 1, which is mapped back to 0 for a buffer with no line
		/// break yet.
		/// </summary>
		static void AppendWord(ByteBuffer buffer, string text, string charset, string previousCharset, int maxLength) {
			int lineStart = buffer.LastIndexOf(EnvironmentInfo.CrLfBytes) + 2;
			if (lineStart == 1) lineStart = 0;
			int column = buffer.GetLength() - lineStart;
			if (charset.Equals("") || charset.Equals("US-ASCII")) {
				// Plain runs are split at whitespace so each word, led by its whitespace, can be
				// moved to a new line by AppendFolded.
				TextBuffer word = new TextBuffer();
				for (int i = 0; i < text.Length; i++) {
					char c = text[i];
					if (c == ' ' || c == '\t' || c == '\r' || c == '\n') {
						column = AppendFolded(buffer, TextUtil.GetAsciiBytes(word.ToText()), column, maxLength);
						word = new TextBuffer(c + "");
					}
					else {
						word.AppendChar(c);
					}
				}
				AppendFolded(buffer, TextUtil.GetAsciiBytes(word.ToText()), column, maxLength);
			}
			else {
				ByteBuffer encoded = new ByteBuffer();
				MultiFormatCodec codec = new MultiFormatCodec(null, new object());
				codec.SetMode(1);
				codec.SetBase64LineBreak(false);
				int pos = 0;
				// After a plain run a leading space or tab is written raw, outside the encoded
				// word; after an encoded run a space byte is put in front instead, so adjacent
				// encoded words stay separated.
				if (previousCharset.Equals("")) {
					char first = text[pos];
					if (first == ' ' || first == '\t') {
						pos++;
						column = AppendFolded(buffer, new byte[] { (byte)first }, column, maxLength);
					}
				}
				else {
					encoded.SetContent(EnvironmentInfo.SpaceByte);
				}
				byte[] prefix = TextUtil.GetAsciiBytes("=?" + charset + "?B?");
				byte[] suffix = TextUtil.GetAsciiBytes("?=");
				int overhead = prefix.Length + suffix.Length;
				// Converts the line limit into a budget that leaves room for the delimiters and
				// four more bytes, scaled by 3/4. Example with "UTF-8": delimiters are 10+2=12, so
				// a limit of 76 gives (76-4-12)*3/4 = 45.
				maxLength = (maxLength - 4 - overhead) * 3 / 4;
				while (pos < text.Length) {
					try {
						int room = maxLength - column;
						// With less than 16 left on this line, room is measured from the last
						// space or tab instead, since folding can move the text there; if that is
						// still too small, a whole fresh line is assumed.
						if (room < 16) {
							int breakPos = System.Math.Max(buffer.LastIndexOf(EnvironmentInfo.SpaceByte), buffer.LastIndexOf(EnvironmentInfo.TabByte));
							room = maxLength - (buffer.GetLength() - breakPos);
						}
						if (room < 16) {
							room = maxLength - 1;
						}
						// Converts room into a count of characters. Example: room 35 gives
						// 35*3/4/2 = 13, less 2 for a chunk that is not the last, so 11 characters
						// are taken.
						int end = pos + room * 3 / 4 / 2;
						if (end > text.Length) {
							end = text.Length;
						}
						else {
							end -= 2;
						}
						codec.WriteEscaped(TextUtil.GetBytes(TextUtil.Substring(text, pos, end), charset));
						codec.Decode();
						byte[] chunk = codec.IsBlocking();
						encoded.AppendRange(prefix, 0, prefix.Length);
						encoded.AppendRange(chunk, 0, chunk.Length);
						encoded.AppendRange(suffix, 0, suffix.Length);
						// A CRLF after every chunk but the last puts each following encoded word
						// on its own continuation line.
						if (end < text.Length) encoded.AppendRange(EnvironmentInfo.CrLfBytes, 0, EnvironmentInfo.CrLfBytes.Length);
						column = AppendFolded(buffer, encoded.ToArray(), column, maxLength);
						pos = end;
						encoded.SetContent(EnvironmentInfo.SpaceByte);
					}
					catch (System.Exception) {
						break;
					}
				}
			}
		}
		/// <summary>
		/// Appends data and returns the new column. Past the limit the line is broken before the
		/// last space or tab, so the tail, whitespace included, starts the continuation line and
		/// its length becomes the column. Nothing is broken when no space or tab exists, or when
		/// only whitespace lies between the break point and the previous line break.
		/// </summary>
		static int AppendFolded(ByteBuffer buffer, byte[] data, int column, int maxLength) {
			buffer.Append(data);
			column += data.Length;
			if (column > maxLength) {
				int breakPos = System.Math.Max(buffer.LastIndexOf(EnvironmentInfo.SpaceByte), buffer.LastIndexOf(EnvironmentInfo.TabByte));
				if (breakPos < 0) return column;
				for (int i = breakPos - 1; i > 0; i--) {
					byte b = buffer.ByteAt(i);
					if (b == 10 || b == 13) return column;
					if (b != 9 && b != 32) break;
				}
				byte[] tail = buffer.TailFrom(breakPos);
				buffer.Truncate(breakPos).Append(EnvironmentInfo.CrLfBytes).Append(tail);
				column = tail.Length;
			}
			return column;
		}
		/// <summary>
		/// Thin instance entry point to the static decoder.
		/// </summary>
		internal string DecodeHeader(string text) {
			return DecodeEncodedWords(text);
		}
		/// <summary>
		/// The first pass decodes each "=?charset?enc?data?=" word into result, and the second pass
		/// decodes ISO-2022-JP escape segments inside that result. Text without a complete encoded
		/// word passes through unchanged apart from the final trim.
		/// </summary>
		public static string DecodeEncodedWords(string text) {
			string result = "";
			int pos = 0;
			MultiFormatCodec codec = new MultiFormatCodec(null, new object());
			while (true) {
				int start = text.IndexOf("=?", pos, System.StringComparison.Ordinal);
				if (start == -1) break;
				start += 2;
				if (text.IndexOf("?=", start, System.StringComparison.Ordinal) == -1) break;
				string plain = TextUtil.Substring(text, pos, start - 2);
				// Once something has been decoded, gaps made only of whitespace are dropped, so
				// "=?A?B?x?= =?A?B?y?=" yields the two words joined directly.
				result += result.Length > 0 && plain.Trim().Length == 0 ? "" : plain;
				int encodingStart = text.IndexOf("?", start, System.StringComparison.Ordinal);
				if (encodingStart == -1) break;
				string charset = TextUtil.Substring(text, start, encodingStart);
				encodingStart++;
				int dataStart = text.IndexOf("?", encodingStart, System.StringComparison.Ordinal);
				if (dataStart == -1) break;
				string encoding = TextUtil.Substring(text, encodingStart, dataStart);
				dataStart++;
				pos = text.IndexOf("?=", dataStart, System.StringComparison.Ordinal);
				// An unclosed word rewinds pos to its "=?", so the rest of the text is kept
				// literally.
				if (pos == -1) {
					pos = start - 2;
					break;
				}
				string data = TextUtil.Substring(text, dataStart, pos);
				try {
					// "b" in either case selects mode 1; every other encoding letter selects mode
					// 2, where underscores first become spaces as encoded-word text requires.
					int codecMode = TextUtil.EqualsIgnoreCase(encoding, "b") ? 1 : 2;
					if (codecMode == 2) {
						data = data.Replace('_', ' ');
					}
					codec.SetOutput(TextUtil.GetAsciiBytes(data));
					codec.SetMode(codecMode);
					codec.Run(1);
					result += TextUtil.GetString(codec.UpdateLastTick(), charset);
				}
				catch (System.Exception) {
				}
				// Skips the closing "?=" so the next search starts after this word.
				pos += 2;
			}
			result += TextUtil.SubstringFrom(text, pos);
			string decoded = "";
			int segmentEnd = 0;
			while (true) {
				int plainStart = segmentEnd;
				// The "ESC $ B" opener is searched only when no "ESC $ @" follows segmentEnd, and
				// a segment ends at "ESC ( B" or, failing that, "ESC ( J". The whole segment,
				// escapes included, is decoded as ISO-2022-JP.
				int escapeStart = result.IndexOf("\u001B$@", segmentEnd, System.StringComparison.Ordinal);
				if (escapeStart == -1) escapeStart = result.IndexOf("\u001B$B", segmentEnd, System.StringComparison.Ordinal);
				if (escapeStart == -1) break;
				segmentEnd = result.IndexOf("\u001B(B", escapeStart, System.StringComparison.Ordinal);
				if (segmentEnd == -1) segmentEnd = result.IndexOf("\u001B(J", escapeStart, System.StringComparison.Ordinal);
				// Without a terminator the loop stops and the text from the last segment end
				// onward is kept as it is.
				if (segmentEnd == -1) {
					segmentEnd = plainStart;
					break;
				}
				segmentEnd += 3;
				decoded += TextUtil.Substring(result, plainStart, escapeStart);
				try {
					decoded += TextUtil.GetString(TextUtil.GetAsciiBytes(TextUtil.Substring(result, escapeStart, segmentEnd)), "ISO-2022-JP");
				}
				catch (System.Exception) {
				}
			}
			// Copies whatever follows the last decoded segment; an empty result leaves decoded
			// empty.
			if (segmentEnd >= 0 && segmentEnd < result.Length) {
				decoded += TextUtil.SubstringFrom(result, segmentEnd);
			}
			return decoded.Trim();
		}
		/// <summary>
		/// Decoding uses the primary name and EncodeString uses the secondary; an empty or null
		/// name falls back to the default encoding.
		/// </summary>
		internal string DecodeBytes(byte[] data) {
			return !(primaryCharset == null || primaryCharset.Length <= 0) ? TextUtil.GetString(data, primaryCharset) : TextUtil.GetDefaultString(data);
		}
		internal byte[] EncodeString(string text) {
			return !(secondaryCharset == null || secondaryCharset.Length <= 0) ? TextUtil.GetBytes(text, secondaryCharset) : TextUtil.GetDefaultBytes(text);
		}
		/// <summary>
		/// Applies SMTP dot-stuffing: a dot at the start of the data and each dot after a line feed
		/// is doubled. Example: "a\n.b" becomes "a\n..b".
		/// </summary>
		internal static ByteBuffer StuffDots(ByteBuffer data) {
			int pos = 0;
			int lineBreak;
			byte[] dot = TextUtil.GetAsciiBytes(".");
			byte[] lfDot = TextUtil.GetAsciiBytes("\n.");
			ByteBuffer result = new ByteBuffer();
			if (data.IndexOf(dot) == 0) {
				result.Append(dot).Append(dot);
				pos = 1;
			}
			// Copies the bytes up to each "\n." and writes it back with an extra dot, then resumes
			// just after the match.
			while ((lineBreak = data.IndexOf(lfDot, pos)) > 0) {
				result.Append(data.Slice(pos, lineBreak)).Append(lfDot).Append(dot);
				pos = lineBreak + 2;
			}
			return result.Append(data.Slice(pos, data.GetLength()));
		}
	}
}
namespace Asn1Codec {
	// **
	// *	Standard Exception Classes
	// **

	// * Base for all Exceptions that can occur explicitly in our classes. *
	internal class ErrorCodeException: System.Exception {
		/// <summary>
		/// For a type initializer failure the inner exception's message is appended, since the
		/// outer message alone does not carry it.
		/// </summary>
		public static string GetFullMessage(System.Exception ex) {
			if (ex is System.TypeInitializationException) return ex.Message + "\r\n" + ex.InnerException.Message; else return ex.Message;
		}
		public static int ExtractErrorCode(System.Exception ex) {
			return ErrorCodeOf(ex);
		}
		/// <summary>
		/// Uses the exception's own code, a socket exception's error code, or 700 for any other
		/// exception.
		/// </summary>
		private static int ErrorCodeOf(System.Exception ex) {
			if (ex is ErrorCodeException) {
				return ((ErrorCodeException)ex).GetErrorCode();
			}
			else if (ex is System.Net.Sockets.SocketException) {
				return ((System.Net.Sockets.SocketException)ex).ErrorCode;
			}
			else return 700;
		}
		/// <summary>
		/// Exceptions from outside this hierarchy are described as "System error: " followed by
		/// their full message.
		/// </summary>
		private static string DescribeException(System.Exception ex) {
			if (ex is ErrorCodeException) {
				return ((ErrorCodeException)ex).GetDescription();
			}
			else return "System error: " + GetFullMessage(ex);
		}
		private int errorCode = 0;
		public ErrorCodeException(System.Exception inner, int code, string message): base(message, inner) {
			errorCode = code;
		}
		public ErrorCodeException(int code, string message): this((System.Exception)null, code, message) {
		}
		public ErrorCodeException(string message): this(0, message) {
		}
		/// <summary>
		/// Derives the code from the inner exception; the constructor after it also derives the
		/// message from the inner exception.
		/// </summary>
		public ErrorCodeException(System.Exception inner, string message): this(inner, ErrorCodeOf(inner), message) {
		}
		public ErrorCodeException(System.Exception inner): this(inner, DescribeException(inner)) {
		}
		public virtual int GetErrorCode() {
			return errorCode;
		}
		public virtual string GetDescription() {
			return Message;
		}
	}
}
namespace Asn1Codec {
	internal sealed class NetworkHelper {
		public static void CopyBytes(byte[] source, int sourceIndex, byte[] destination, int destinationIndex, int length) {
			System.Array.Copy(source, sourceIndex, destination, destinationIndex, length);
		}
		public static System.Threading.Thread GetCurrentThread() {
			return System.Threading.Thread.CurrentThread;
		}
		public static void PulseMonitor(object target) {
			System.Threading.Monitor.PulseAll(target);
		}
		public static void WaitMonitor(object target, int timeout) {
			System.Threading.Monitor.Wait(target, timeout);
		}
		public static string GetHostName() {
			return System.Net.Dns.GetHostName();
		}
		public static bool IsIPv6Address(System.Net.IPAddress address) {
			return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
		}
		/// <summary>
		/// Returns the first address of the preferred family in DNS order. DNS failures are
		/// rethrown wrapped with a code, and having no address of that family throws with code 0.
		/// </summary>
		public static System.Net.IPAddress ResolveAddress(string host, bool preferIPv6) {
			System.Net.IPAddress[] addresses = null;
			try {
				addresses = System.Net.Dns.GetHostAddresses(host);
			}
			catch (System.Exception ex) {
				throw new ErrorCodeException(ex);
			}
			for (int i = 0; i < addresses.Length; i++) {
				if (preferIPv6 && IsIPv6Address(addresses[i])) {
					return addresses[i];
				}
				if (!preferIPv6 && !IsIPv6Address(addresses[i])) {
					return addresses[i];
				}
			}
			throw new ErrorCodeException(0, "Could not detect an IPv" + (preferIPv6 ? "6" : "4") + " address for hostname \"" + host + "\".");
		}
		public static string ResolveAddressText(string host, bool preferIPv6) {
			return ResolveAddress(host, preferIPv6).ToString();
		}
		/// <summary>
		/// Returns a one-element array holding "" when the lookup fails or finds no address, so
		/// callers always get at least one element.
		/// </summary>
		public static string[] GetHostAddressTexts(string host) {
			string[] result = new string[] { "" };
			try {
				System.Net.IPAddress[] addresses = System.Net.Dns.GetHostAddresses(host);
				if (addresses.Length > 0) result = new string[addresses.Length];
				for (int i = 0; i < addresses.Length; i++) {
					result[i] = addresses[i].ToString();
				}
			}
			catch (System.Exception) {
				result = new string[] { "" };
			}
			return result;
		}
		public static object GetDictionaryValue(IDictionary dictionary, object key) {
			return dictionary[key];
		}
		public static void SetDictionaryValue(IDictionary dictionary, object key, object value) {
			dictionary[key] = value;
		}
		/// <summary>
		/// A Hashtable is cloned first, so the key enumerator is not affected by later changes to
		/// the original table.
		/// </summary>
		public static System.Collections.IEnumerator GetDictionaryEnumerator(IDictionary dictionary) {
			if (dictionary is System.Collections.Hashtable) {
				dictionary = (IDictionary)((System.Collections.Hashtable)dictionary).Clone();
			}
			return GetCollectionEnumerator(dictionary.Keys);
		}
		public static System.Collections.IEnumerator GetCollectionEnumerator(ICollection collection) {
			return collection.GetEnumerator();
		}
		public static int GetDictionaryCount(IDictionary dictionary) {
			return dictionary.Count;
		}
		/// <summary>
		/// The socket getters return 0 or "" when the socket or its endpoint is null and otherwise
		/// read the endpoint as an IPEndPoint.
		/// </summary>
		public static int GetLocalPort(System.Net.Sockets.Socket socket) {
			if (socket == null || socket.LocalEndPoint == null) {
				return 0;
			}
			else return ((System.Net.IPEndPoint)socket.LocalEndPoint).Port;
		}
		public static string GetLocalAddress(System.Net.Sockets.Socket socket) {
			if (socket == null || socket.LocalEndPoint == null) {
				return "";
			}
			else return ((System.Net.IPEndPoint)socket.LocalEndPoint).Address.ToString();
		}
		public static string GetRemoteAddress(System.Net.Sockets.Socket socket) {
			if (socket == null || socket.RemoteEndPoint == null) {
				return "";
			}
			else return ((System.Net.IPEndPoint)socket.RemoteEndPoint).Address.ToString();
		}
		public static int GetRemotePort(System.Net.Sockets.Socket socket) {
			if (socket == null || socket.RemoteEndPoint == null) {
				return 0;
			}
			else return ((System.Net.IPEndPoint)socket.RemoteEndPoint).Port;
		}
		/// <summary>
		/// An unknown charset makes Encoding.GetEncoding throw, and then the reader uses
		/// StreamReader's default encoding.
		/// </summary>
		public static TextReader CreateTextReader(ByteStream stream, string charset) {
			try {
				return new StreamReader((Stream)stream, Encoding.GetEncoding(charset));
			}
			catch {
				return new StreamReader((Stream)stream);
			}
		}
	}
}
namespace Asn1Codec {
	// **
	// *	Helper Classes
	// **

	internal sealed class RegexReplacer {
		private System.Text.RegularExpressions.MatchCollection matches = null;
		private int matchIndex = 0;
		private Match currentMatch = null;
		private int matchStart = 0;
		private int matchEnd = 0;
		private int previousEnd = 0;
		private bool hasMatches = false;
		private string input = "";
		public RegexReplacer(string text, MatchCollection found) {
			input = text;
			matches = found;
			ResetState();
		}
		public bool HasMatches() {
			return hasMatches;
		}
		/// <summary>
		/// Advances to the next match and moves the old end into previousEnd. When no match is left
		/// currentMatch becomes null but matchEnd keeps the end of the last match, which
		/// GetRemainingText relies on.
		/// </summary>
		public bool MoveToNextMatch() {
			bool found = false;
			if (matches != null) {
				found = matchIndex < matches.Count;
				if (found) {
					currentMatch = matches[matchIndex++];
					previousEnd = matchEnd;
					matchStart = currentMatch.Index;
					matchEnd = matchStart + currentMatch.Length;
				}
				else {
					currentMatch = null;
				}
			}
			return found;
		}
		/// <summary>
		/// Valid only while a current match exists.
		/// </summary>
		public string GetGroupValue(int group) {
			return currentMatch.Groups[group].Value;
		}
		/// <summary>
		/// Rewinds to before the first match and then loads it, so hasMatches tells whether any
		/// match exists at all.
		/// </summary>
		public void ResetState() {
			matchIndex = 0;
			currentMatch = null;
			matchStart = 0;
			matchEnd = 0;
			previousEnd = 0;
			hasMatches = MoveToNextMatch();
		}
		public string GetPrecedingText() {
			return TextUtil.Substring(input, previousEnd, matchStart);
		}
		public void AppendMatchResult(TextBuffer buffer, string replacement) {
			// Match.Result expands substitutions such as "$1" in the replacement against this
			// match.
			buffer.AppendText(currentMatch.Result(replacement));
		}
		public string GetRemainingText() {
			return TextUtil.SubstringFrom(input, matchEnd);
		}
		/// <summary>
		/// Writes input with each match replaced. Without matches matchEnd stays 0, so the whole
		/// input is copied. The final ResetState lets the same instance run again.
		/// </summary>
		public void AppendReplaced(TextBuffer buffer, string replacement) {
			ResetState();
			if (HasMatches()) {
				do {
					buffer.AppendText(GetPrecedingText());
					AppendMatchResult(buffer, replacement);
				} while(MoveToNextMatch());
			}
			buffer.AppendText(GetRemainingText());
			ResetState();
		}
		public string ReplaceAll(string replacement) {
			TextBuffer buffer = new TextBuffer();
			AppendReplaced(buffer, replacement);
			return buffer.ToText();
		}
	}
}
namespace Asn1Codec {
	// * Very basic IEnumerator wrapper that transforms objects as they are returned *
	internal sealed class TransformingEnumerator: System.Collections.IEnumerator {
		private WrapFunction transform;
		private System.Collections.IEnumerator inner = null;
		internal TransformingEnumerator(System.Collections.IEnumerator source, WrapFunction function) {
			inner = source;
			transform = function;
		}
		/// <summary>
		/// Null values are passed through without calling the function.
		/// </summary>
		protected object Transform(object value) {
			return value == null ? null : transform.Invoke(value);
		}
		public object Current {
			get {
				return Transform(inner.Current);
			}
		}
		public bool MoveNext() {
			return inner.MoveNext();
		}
		public void Reset() {
			inner.Reset();
		}
	}
}
namespace Asn1Codec {
	// * String utility class *
	internal sealed class TextBuffer {
		private System.Text.StringBuilder builder;
		internal TextBuffer(string text): this() {
			AppendText(text);
		}
		internal TextBuffer() {
			builder = new System.Text.StringBuilder();
		}
		internal TextBuffer(int capacity) {
			builder = new System.Text.StringBuilder(capacity);
		}
		internal void Truncate(int length) {
			SetLength(length);
		}
		public int GetLength() {
			return builder.Length;
		}
		public void SetLength(int length) {
			builder.Length = length;
		}
		/// <summary>
		/// StringBuilder.Append(byte) writes the decimal text of the value, not a character.
		/// </summary>
		public TextBuffer AppendByte(byte value) {
			builder.Append(value);
			return this;
		}
		public TextBuffer AppendObject(object value) {
			return AppendText(value.ToString());
		}
		public TextBuffer AppendBuffer(TextBuffer other) {
			return AppendText(other.ToText());
		}
		public TextBuffer AppendBytes(byte[] data) {
			return AppendBytesRange(data, 0, data.Length);
		}
		/// <summary>
		/// Bytes are decoded with the default encoding, so their text depends on that encoding.
		/// </summary>
		public TextBuffer AppendBytesRange(byte[] data, int offset, int count) {
			builder.Append(TextUtil.GetDefaultEncoding().GetChars(data, offset, count));
			return this;
		}
		public TextBuffer AppendText(string text) {
			builder.Append(text);
			return this;
		}
		public TextBuffer AppendChar(char c) {
			builder.Append(c);
			return this;
		}
		public TextBuffer AppendCharsRange(char[] chars, int offset, int count) {
			builder.Append(chars, offset, count);
			return this;
		}
		/// <summary>
		/// end is exclusive: RemoveRange(2, 5) removes three characters.
		/// </summary>
		public TextBuffer RemoveRange(int start, int end) {
			builder.Remove(start, end - start);
			return this;
		}
		public char this[int index] {
			get {
				return builder[index];
			}
		}
		public char CharAt(int index) {
			return builder[index];
		}
		public void SetCharAt(int index, char c) {
			builder[index] = c;
		}
		public byte[] ToBytes() {
			return TextUtil.GetDefaultBytes(ToText());
		}
		public string ToText() {
			return builder.ToString();
		}
		public string GetSubstring(int start, int length) {
			return builder.ToString(start, length);
		}
		/// <summary>
		/// Both searches build the full string on each call and compare ordinally.
		/// </summary>
		public int IndexOf2(string value) {
			return builder.ToString().IndexOf(value, System.StringComparison.Ordinal);
		}
		public int IndexOfFrom(string value, int start) {
			return builder.ToString().IndexOf(value, start, System.StringComparison.Ordinal);
		}
		/// <summary>
		/// A range that is empty, reversed or out of bounds leaves the text unchanged, so this call
		/// cannot be used to insert at a point.
		/// </summary>
		public TextBuffer ReplaceRange(int start, int end, string replacement) {
			if (start >= 0 && start < end && end <= builder.Length) {
				builder.Remove(start, end - start);
				builder.Insert(start, replacement);
			}
			return this;
		}
		public TextBuffer InsertChars(int index, params char[] chars) {
			builder.Insert(index, chars);
			return this;
		}
	}
}
namespace Asn1Codec {
	internal sealed class EncodingConverter {
		public static byte[] GetBytes(string text, string charset) {
			return TextUtil.GetBytes(text, charset);
		}
		public static string GetString(byte[] data, string charset) {
			return TextUtil.GetString(data, charset);
		}
	}
}
