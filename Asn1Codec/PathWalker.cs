using System;

namespace Asn1Codec
{
	/// <summary>
	/// PathWalker resolves and holds a path string, and allows
	/// consumers to iterate through the string element by element.
	/// </summary>
	internal sealed class PathWalker
	{
		/// <summary>
		/// Resolves the given path into elements for iteration.
		/// </summary>
		/// <param name="path"></param>
		public void Start(String path)
		{
			// Start must run before Next; until then HasNext is false and Next returns null.
			pathElements = splitPath(path);
			pathElementsIndex = 0;
		}

		/// <summary>
		/// Gets the next path element.
		/// </summary>
		/// <returns></returns>
		public String Next()
		{
			if (pathElements!=null && HasNext())
				return (String)pathElements.e(pathElementsIndex++);
			return null;
		}

		/// <summary>
		/// Returns true if there are path elements to iterate through.
		/// </summary>
		/// <returns></returns>
		public Boolean HasNext()
		{
			return (pathElements!=null && pathElementsIndex<pathElements.Y());
		}

		/// <summary>
		/// Returns true if the path looks like a path string that should
		/// be resolved using the PathWalker object.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static Boolean IsSimplePath(String path)
		{
			if (TextUtil.ky(path))
				return false;
			if (path[0]=='$') //root marker
				return true;
			if (path[0]=='/')
				return false;
			if (path.IndexOf("['", StringComparison.Ordinal)>=0 && path.IndexOf("']", StringComparison.Ordinal)>0)
				return true;
			// A dot counts only with text before it and a next char other than '.' or '/': "a.b"
			// is true, "a..b" and ".b" are false.
			int dotLoc = path.IndexOf('.');
			if (dotLoc > 0 && path.Length > dotLoc + 1 && path[dotLoc + 1] != '.' && path[dotLoc + 1] != '/')
				return true;
			return false;
		}

		private static ObjectList splitPath(String path)
		{
			ObjectList pathElements = new ObjectList();
			int lastDotLoc = 0;
			int pathLength = path.Length;

			if (pathLength == 0)
			{
				return pathElements;
			}

			char currentChar;
			// Any start value other than '.' or '\'' works, so the first char cannot trigger those
			// cases.
			char lastChar = '0';
			int i;
			for (i = 0; i<pathLength; i++)
			{
				currentChar = path[i];
				switch (currentChar)
				{
					case '.' :
						// Two dots in a row add a ".." element.
						if (lastChar=='.')
						{
							pathElements.Add("..");
						}
						else
						{
							// Skips the empty element a leading dot or a dot right after ']' would
							// make.
							if (i-lastDotLoc>0)
							{
								pathElements.Add(TextUtil.l(path, lastDotLoc, i));
							}
						}
						lastDotLoc = i+1;
						break;
					case '[' :
						if (i-lastDotLoc>0)
						{
							pathElements.Add(TextUtil.l(path, lastDotLoc, i));
						}
						lastDotLoc = i;
						break;
					case ']' :
						// lastDotLoc still marks the '[', so +2 steps over "['" and i-1 leaves out
						// the closing quote.
						if (lastChar=='\'')
						{
							pathElements.Add(TextUtil.l(path, lastDotLoc+2, i-1));
						}
						else
						{
							pathElements.Add(TextUtil.l(path, lastDotLoc, i+1));
						}
						lastDotLoc = i + 1;
						break;
					case '\'' :
					{
						// Jumps to the closing quote so dots and brackets inside quotes do not
						// split; with no closing quote, scanning carries on as normal.
						int j = (i + 1);
						for (; j < pathLength; ++j)
						{
							if (path[j] == '\'')
							{
								i = j;
								break;
							}
						}
						break;
					}
					case '\\' :
						break;
				}
				lastChar = currentChar;
			}
			// Text after the last separator becomes the final element.
			if (lastDotLoc < pathLength)
			{
				pathElements.Add(TextUtil.X(path, lastDotLoc));
			}
			return pathElements;
		}

		private ObjectList pathElements = null;
		private int pathElementsIndex = 0;
	}
}
