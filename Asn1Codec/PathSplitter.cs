namespace Asn1Codec
{
	/// <summary>
	/// Splits a path such as "a/b[@c='x/y']/d" into its steps, one at a time. Any character of the
	/// delimiter string separates steps; empty steps are skipped, and delimiters inside a bracketed
	/// expression do not split.
	/// </summary>
	internal sealed class PathSplitter
	{
		private readonly string path;
		private readonly string delimiters;
		private int position;

		public PathSplitter(string path, string delimiters)
		{
			this.path = path ?? "";
			this.delimiters = delimiters;
			position = 0;
		}

		/// <summary> Whether another step remains. </summary>
		public bool d()
		{
			SkipDelimiters();
			return position < path.Length;
		}

		/// <summary> Returns the next step, or "" when none remains. </summary>
		public string V()
		{
			SkipDelimiters();
			int start = position;
			int depth = 0;
			while (position < path.Length)
			{
				char ch = path[position];
				if (ch == '[')
				{
					depth++;
				}
				else if (ch == ']' && depth > 0)
				{
					depth--;
				}
				else if (depth == 0 && delimiters.IndexOf(ch) >= 0)
				{
					break;
				}
				position++;
			}
			return path.Substring(start, position - start);
		}

		private void SkipDelimiters()
		{
			while (position < path.Length && delimiters.IndexOf(path[position]) >= 0)
			{
				position++;
			}
		}
	}
}
