using System;

namespace Asn1Codec {
internal sealed class HeaderCodec {
	private static bool IsWhitespace(char ch) {
		return (ch == ' ') || (ch == '\t');
	}
	private string rawText = "";
	private ObjectList headerList = new ObjectList();
	internal HeaderCodec()
	{
	}
	internal static string GetHeaderName(string line)
	{
		int index;
		// Lines starting with a space or tab are continuations and have no name; a line with no
		// colon is all name.
		bool flag = (line != null) && (line.Length > 0) && !IsWhitespace(line[0]);
		if (!flag) {
			return "";
		}
		index = line.IndexOf(':');
		flag = index == -1;
		if (flag) {
			index = line.Length;
		}
		return TextUtil.l(line, 0, index);
	}
	internal static string GetHeaderValue(string line)
	{
		int index;
		bool flag = (line != null) && (line.Length > 0) && !IsWhitespace(line[0]);
		if (!flag) {
			return TextUtil.X(line, 0);
		}
		// A colon followed by a space is preferred, so one space after it is skipped; otherwise
		// the value starts right after the first colon.
		index = line.IndexOf(": ", StringComparison.Ordinal);
		flag = index == -1;
		if (!flag) {
			return TextUtil.X(line, index + 2);
		}
		index = line.IndexOf(':');
		return (index == -1) ? "" : TextUtil.X(line, index + 1);
	}
	public static void Parse(ObjectList list, string data)
	{
		ParseHeaders(list, data, null);
	}

	public static void ParseHeaders(ObjectList list, string data, string[] errors)
	{
		// The list is cleared even when data is null or empty.
		list.Clear();
		bool flag = ((data != null) && (data.Length > 0));
		if (!flag) {
			return;
		}
		int pos = 0;
		while (pos < data.Length) {
			string line = "";
			// A line break followed by a space or tab joins the next line on, keeping the CRLF
			// inside the value.
			while (pos < data.Length) {
				int end = data.IndexOf("\r\n", pos, StringComparison.Ordinal);
				flag = end == -1;
				if (flag) {
					int start = pos;
					pos = data.Length;
					line += TextUtil.X(data, start);
					break;
				} else {
					line += TextUtil.l(data, pos, end);
					pos = end + 2;
				}
				flag = pos == data.Length;
				if (flag) {
					break;
				} else {
					flag = !IsWhitespace(data[pos]);
					if (flag) {
						break;
					} else {
						line += "\r\n";
					}
				}
			}
			flag = line.Length == 0;
			if (flag) {
				continue;
			}
			int index = 0;
			bool inQuotes = false;
			// Each double quote toggles quoting, so a colon between quotes does not end the name.
			while (index < line.Length) {
				char ch = line[index];
				flag = ch == '"';
				inQuotes = flag ? !inQuotes : inQuotes;
				flag = (ch == ':') && !inQuotes;
				if (flag) {
					break;
				}
				index++;
			}
			flag = !(index < line.Length);
			if (flag) {
				// Only errors[0] is set, so a later bad line overwrites an earlier message;
				// parsing goes on.
				if (errors != null) errors[0] = "Invalid header line '" + line + "'.";
			}
			else {
				string name = TextUtil.l(line, 0, index++).Trim();
				while (index < line.Length && IsWhitespace(line[index])) {
					index++;
				}
				string value = TextUtil.X(line, index).Trim();
				flag = name.Length == 0;
				// A line whose name trims to empty makes no new pair; AppendValue adds its value
				// to an existing entry.
				if (flag) {
					((OptionPair) list.b()).AppendValue(value);
					continue;
				}
				list.p(new OptionPair(name, value));
			}
		}
	}

	public static string Serialize(ObjectList list)
	{
		string result = "";
		int index = 0;
		while (index < list.Y()) {
			OptionPair pair = (OptionPair) list.F(index);
			bool hasKey = pair.GetKey().Length > 0;
			if (hasKey) {
				result = result + pair.GetKey() + ":";
			}
			// An empty key writes " value", which parses back as a continuation of the line
			// before.
			result = result + " " + pair.GetValue() + "\r\n";
			index++;
		}
		return result;
	}
	public static bool ContainsHeader(ObjectList list, string name)
	{
		int index = 0;
		while (index < list.Y()) {
			OptionPair pair = (OptionPair) list.F(index);
			bool flag = !pair.MatchesKey(name);
			if (!flag) {
				return true;
			}
			index++;
		}
		return false;
	}

	public static OptionPair FindHeader(ObjectList list, string name)
	{
		bool flag = list == null;
		if (flag) {
			return null;
		}
		int index = 0;
		while (index < list.Y()) {
			OptionPair pair = (OptionPair) list.F(index);
			flag = !pair.MatchesKey(name);
			if (!flag) {
				return pair;
			}
			index++;
		}
		return null;
	}
	public static string UnfoldLines(string text)
	{
		string result = "";
		int pos = 0;
		while (pos < text.Length) {
			int end = text.IndexOf("\r\n", pos, StringComparison.Ordinal);
			bool notFound = end < 0;
			if (notFound) {
				result += TextUtil.X(text, pos);
				pos = text.Length;
			}
			else {
				result += TextUtil.l(text, pos, end);
				pos = end + 2;
				// A CRLF before a space or tab, or at the very end, is dropped, so "a\r\n b"
				// becomes "a b".
				bool folded = (pos >= text.Length) || IsWhitespace(text[pos]);
				if (!folded) {
					result += "\r\n";
				}
			}
		}
		return result;
	}
}
}
