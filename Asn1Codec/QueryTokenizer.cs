namespace Asn1Codec
{
	/// <summary>
	/// Splits a string into tokens separated by any of a set of delimiter chars (as in "a=1&amp;b=2"
	/// split on "&amp;", then on "="). Runs of delimiters are skipped; when delimiters are returned
	/// as tokens, each delimiter char comes back as a token of its own.
	/// </summary>
	internal sealed class QueryTokenizer
	{
		private string text = "";
		private string delimiters = "";
		private bool returnDelimiters = false;
		private int position = 0;

		public QueryTokenizer()
		{
		}

		public QueryTokenizer(string text, string delimiters, bool returnDelimiters)
		{
			X(text, delimiters);
			this.returnDelimiters = returnDelimiters;
		}

		/// <summary> Starts tokenizing a new string with the given delimiter chars. </summary>
		public void X(string text, string delimiters)
		{
			this.text = text ?? "";
			this.delimiters = delimiters ?? "";
			position = 0;
		}

		/// <summary> Whether another token follows. </summary>
		public bool F()
		{
			SkipDelimiters();
			return position < text.Length;
		}

		/// <summary> The next token, or "" when there are no more. </summary>
		public string c()
		{
			SkipDelimiters();
			if (position >= text.Length)
			{
				return "";
			}
			int start = position;
			if (returnDelimiters && IsDelimiter(text[position]))
			{
				position++;
				return text.Substring(start, 1);
			}
			while (position < text.Length && !IsDelimiter(text[position]))
			{
				position++;
			}
			return text.Substring(start, position - start);
		}

		/// <summary> The next token, or "" when there are no more. </summary>
		public string h()
		{
			return c();
		}

		private void SkipDelimiters()
		{
			if (returnDelimiters)
			{
				return;
			}
			while (position < text.Length && IsDelimiter(text[position]))
			{
				position++;
			}
		}

		private bool IsDelimiter(char ch)
		{
			return delimiters.IndexOf(ch) >= 0;
		}
	}
}
