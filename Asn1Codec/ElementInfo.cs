namespace Asn1Codec
{
	/// <summary>
	/// The name of an XML element or attribute: its prefix, local name, namespace URI and the qualified
	/// name as written in the document.
	/// </summary>
	internal sealed class ElementInfo
	{
		/// <summary> Prefix ("" when the name has none). </summary>
		public string K = "";

		/// <summary> Namespace URI ("" when unknown). </summary>
		public string i = "";

		/// <summary> Local name. </summary>
		public string b = "";

		/// <summary> Qualified name as written. </summary>
		public string e = "";

		public ElementInfo()
		{
		}

		/// <summary> A name taken as is, without namespace resolution. </summary>
		public ElementInfo(string name)
		{
			b = name;
			e = name;
		}

		public ElementInfo(string prefix, string localName, string uri, string qualifiedName)
		{
			K = prefix;
			b = localName;
			i = uri;
			e = qualifiedName;
		}

		/// <summary>
		/// Whether the name matches a path step: either the qualified name, or the namespace URI
		/// (ending with '/') followed by the local name.
		/// </summary>
		public bool Y(string pattern)
		{
			if (pattern.Equals(e))
			{
				return true;
			}
			if (i.Length == 0)
			{
				return false;
			}
			string uri = i.EndsWith("/", System.StringComparison.Ordinal) ? i : i + "/";
			return pattern.Length == uri.Length + b.Length
				&& pattern.StartsWith(uri, System.StringComparison.Ordinal)
				&& pattern.EndsWith(b, System.StringComparison.Ordinal);
		}
	}
}
