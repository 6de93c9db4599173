using System.Collections.Generic;

namespace Asn1Codec
{
	/// <summary>
	/// The namespace declarations in scope while parsing XML: one frame per open element, each holding the
	/// declarations made on that element, above a base frame holding the predefined "" and "xml" prefixes
	/// and any declarations made before the first element.
	/// </summary>
	internal sealed class NamespaceScope
	{
		private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

		private readonly List<List<NamespaceDeclaration>> frames = new List<List<NamespaceDeclaration>>();

		public NamespaceScope()
		{
			R();
		}

		/// <summary> Clears all scopes, leaving only the predefined prefixes. </summary>
		public void R()
		{
			frames.Clear();
			List<NamespaceDeclaration> root = new List<NamespaceDeclaration>();
			root.Add(new NamespaceDeclaration("", ""));
			root.Add(new NamespaceDeclaration(XmlNamespace, "xml"));
			frames.Add(root);
		}

		/// <summary> Declares a namespace in the innermost scope. </summary>
		public void R(NamespaceDeclaration declaration)
		{
			int top = frames.Count - 1;
			if (frames[top] == null)
			{
				frames[top] = new List<NamespaceDeclaration>();
			}
			frames[top].Add(declaration);
		}

		/// <summary> Opens the scope of a new element. </summary>
		public void V()
		{
			frames.Add(null);
		}

		/// <summary> The declarations made in the innermost scope, or null when there are none. </summary>
		public List<NamespaceDeclaration> p()
		{
			return frames[frames.Count - 1];
		}

		/// <summary> Closes the innermost element scope. </summary>
		public void c()
		{
			if (frames.Count > 1)
			{
				frames.RemoveAt(frames.Count - 1);
			}
		}

		/// <summary> The declaration in scope for the prefix, the innermost one first; null when none. </summary>
		public NamespaceDeclaration U(string prefix)
		{
			for (int f = frames.Count - 1; f >= 0; f--)
			{
				List<NamespaceDeclaration> frame = frames[f];
				if (frame == null)
				{
					continue;
				}
				for (int k = frame.Count - 1; k >= 0; k--)
				{
					if (frame[k].GetPrefix().Equals(prefix))
					{
						return frame[k];
					}
				}
			}
			return null;
		}
	}
}
