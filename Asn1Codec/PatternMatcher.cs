using System.Text.RegularExpressions;

namespace Asn1Codec
{
	/// <summary>
	/// A compiled regular expression of the engine. Flags: 2 = multi-line anchors, 4 = ignore case.
	/// Matching returns a RegexReplacer positioned on the first match.
	/// </summary>
	internal sealed class PatternMatcher
	{
		private readonly Regex regex;

		public PatternMatcher(string pattern) : this(pattern, 0)
		{
		}

		public PatternMatcher(string pattern, int flags)
		{
			RegexOptions options = RegexOptions.None;
			if ((flags & 2) != 0)
			{
				options |= RegexOptions.Multiline;
			}
			if ((flags & 4) != 0)
			{
				options |= RegexOptions.IgnoreCase;
			}
			regex = new Regex(pattern, options);
		}

		/// <summary>Finds all matches of the pattern in the text.</summary>
		public RegexReplacer I(string text)
		{
			return new RegexReplacer(text, regex.Matches(text));
		}

		/// <summary>Replaces every match of pattern in text by replacement ($n refers to groups).</summary>
		public static string O(string text, string pattern, string replacement)
		{
			return Regex.Replace(text, pattern, replacement);
		}
	}
}
