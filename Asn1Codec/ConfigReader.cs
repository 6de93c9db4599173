using System;
using System.Globalization;

namespace Asn1Codec
{
	/// <summary>
	/// One configuration setting as passed to ApplyConfig: "Name" queries the setting,
	/// "Name=Value" sets it. The name may carry an index, "Name[index]".
	/// </summary>
	internal sealed class ConfigReader
	{
		private readonly string name;
		private readonly string index;
		private readonly string value;

		public ConfigReader(string text)
		{
			int equals = text.IndexOf('=');
			string key = equals < 0 ? text : text.Substring(0, equals);
			value = equals < 0 ? null : text.Substring(equals + 1);
			key = key.Trim();
			int open = key.IndexOf('[');
			if (open < 0)
			{
				index = "";
			}
			else
			{
				int close = key.IndexOf(']', open + 1);
				index = (close < 0 ? key.Substring(open + 1) : key.Substring(open + 1, close - open - 1)).Trim();
				key = key.Substring(0, open).TrimEnd();
			}
			name = key;
		}

		/// <summary>True when the setting has the given name (case-insensitive, index ignored).</summary>
		public bool Y(string settingName)
		{
			return string.Equals(name, settingName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>True when the setting has the given name (case-insensitive, index ignored).</summary>
		public bool IsKey(string settingName)
		{
			return Y(settingName);
		}

		/// <summary>True when the setting is read ("Name") rather than set ("Name=Value").</summary>
		public bool a()
		{
			return value == null;
		}

		/// <summary>True when the setting is read ("Name") rather than set ("Name=Value").</summary>
		public bool IsQuery()
		{
			return a();
		}

		/// <summary>The setting name without its index.</summary>
		public string j()
		{
			return name;
		}

		/// <summary>The index text between the brackets after the name; empty when there is none.</summary>
		public string B()
		{
			return index;
		}

		/// <summary>The index after the name as a number; 0 when there is none.</summary>
		public int F()
		{
			return (int)ParseNumber(index, int.MinValue, int.MaxValue);
		}

		/// <summary>The value as text, exactly as given.</summary>
		public string G()
		{
			return value ?? "";
		}

		/// <summary>The value as text, exactly as given.</summary>
		public string N()
		{
			return value ?? "";
		}

		/// <summary>The value as text, exactly as given.</summary>
		public string GetValue()
		{
			return value ?? "";
		}

		/// <summary>The value as a number (leading digits, 0 when there are none).</summary>
		public int Y()
		{
			return (int)ParseNumber(value, int.MinValue, int.MaxValue);
		}

		/// <summary>The value as a number (leading digits, 0 when there are none).</summary>
		public int GetIntValue()
		{
			return Y();
		}

		/// <summary>The value as a long number (leading digits, 0 when there are none).</summary>
		public long k()
		{
			return ParseNumber(value, long.MinValue, long.MaxValue);
		}

		/// <summary>The value as a flag: "true" (any case) or a non-zero number.</summary>
		public bool M()
		{
			string text = G().Trim();
			if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return ParseNumber(text, long.MinValue, long.MaxValue) != 0;
		}

		private static long ParseNumber(string text, long min, long max)
		{
			if (text == null)
			{
				return 0;
			}
			text = text.Trim();
			int end = 0;
			if (end < text.Length && (text[end] == '-' || text[end] == '+'))
			{
				end++;
			}
			int digits = end;
			while (end < text.Length && text[end] >= '0' && text[end] <= '9')
			{
				end++;
			}
			long result;
			if (end == digits || !long.TryParse(text.Substring(0, end), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result))
			{
				return 0;
			}
			return (result < min || result > max) ? 0 : result;
		}
	}
}
