/*
 * Holds a namespace URI with its prefix, lets it be compared directly with a string, and renders
 * it as attribute-style text.
 */
using System;

namespace Asn1Codec
{
	internal sealed class NamespaceDeclaration : CloneableBase
	{
		private string uri;
		private string prefix;

		public NamespaceDeclaration():this("","")
		{
		}

		public NamespaceDeclaration(string nsUri, string ns)
		{
			uri = nsUri;
			prefix = ns;
		}

		public string GetValue()
		{
			return uri;
		}

		public string GetPrefix()
		{
			return prefix;
		}
		
		/// <summary>
		/// For a string argument, both branches compare the text with the URI, because the same
		/// prefix is put in front of each side; any other object falls back to base equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			string text;

			if (obj is string)
			{
				text = (string) (obj);

				if (text.IndexOf(":", System.StringComparison.Ordinal) > 0)
				{
					return (prefix + ":" + text).Equals(prefix + ":" + uri);
				}
				else
				{
					return text.Equals(uri);
				}
			}
			else
			{
				return base.Equals(obj);
			}
		}
		
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			TextBuffer a = new TextBuffer();
			a.AppendText("");

			// With prefix "xmlns" the output is just ="uri"; any other prefix p with uri u gives
			// :p="u".
			if (prefix.Equals("xmlns") == false)
			{
				a.AppendText(":" + prefix);
			}
			a.AppendText("=\"" + uri + "\"");

			return a.ToText();
		}
		public override object Clone()
		{
			return MemberwiseClone(); // Default shallow clone...
		}
	}
}
