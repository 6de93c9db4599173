using System;

namespace Asn1Codec
{
	/// <summary>
	/// This class represents an XML document opened in a tree-structure.
	/// </summary>
	internal sealed class XmlNode : CloneableBase
	{
		
		/// <summary>
		/// *******************************************************
		/// /* The tree is constructed with parent-children relationships.
		/// /* Every node (i.e. tag) can have many siblings or children.
		/// /* The 'parent' here represents the immediate parent.
		/// /* 'firstChild' represents the first child node.
		/// /* 'nextSibling' is the next node up at the same tree level.
		/// ********************************************************
		/// </summary>
		private XmlNode parent = null;
		private XmlNode previousSibling = null;
		private XmlNode nextSibling = null;
		private XmlNode firstChild = null;
		private XmlNode lastChild = null;

		/// <summary>
		/// *******************************************************
		/// /* Collection of all namespace declarations for the tag.
		/// ********************************************************
		/// </summary>
		internal ObjectList namespaces = new ObjectList();

		/// <summary>
		/// *******************************************************
		/// /* Collection of all attributes for the tag.
		/// ********************************************************
		/// </summary>
		internal ObjectList attributes = new ObjectList();

		/// <summary>
		/// *******************************************************
		/// /* A collection of all the sub-tags of this tag.  Useful
		/// /* when traversing the tree.
		/// ********************************************************
		/// </summary>
		internal ObjectList childList = null;

		/// <summary>
		/// *******************************************************
		///  The tag's text contents.
		/// *******************************************************
		/// </summary>
		internal string innerText = "";

		internal int startIndex;
		internal int endIndex;
		internal int depth;
		internal int position;
		private int childCount = 0;

		private bool isRootNode = true;
		private ElementInfo elementInfo = new ElementInfo();
        internal static byte[] buffer;

		public XmlNode()
		{
		}

		internal XmlNode(XmlNode parent, ElementInfo tag, ObjectList attributes, ObjectList namespaces, int anStartTagPos, int anStartContentPos)
		{
			this.parent = parent;
			elementInfo = tag;
			isRootNode = false;
			this.attributes = attributes;
			this.namespaces = namespaces;
			startIndex = anStartTagPos;
			depth = anStartContentPos;
		}

		public string GetName()
		{
			return elementInfo.e;
		}

		public string GetPath()
		{
			string path = "";
			if (parent != null)
			{
				path = parent.GetPath();
			}
			return path + "/" + this.GetName();
		}

		public XmlNode GetParent()
		{
			return parent;
		}

		public int GetChildCount()
		{
			return childCount;
		}

		public ObjectList GetChildren()
		{

			if (childList == null)
			{
				childList = new ObjectList(childCount);

				XmlNode child;
				
				child = firstChild;
				while (child != null)
				{
					childList.Add(child);
					child = child.nextSibling;
				}
			}

			return childList;
		}

		public string LookupNamespace(string prefix)
		{
			int i;

			i = 0;
			while (i < namespaces.Y())
			{
				NamespaceDeclaration attr = (NamespaceDeclaration) (namespaces.e(i));
				if (attr.GetPrefix().Equals(prefix) || attr.GetValue().Equals(prefix))
				{
					return attr.GetValue();
				}
				i++;
			}

			if (parent != null)
			{
				return parent.LookupNamespace(prefix);
			}

			return "";
		}

		/// <summary>
		/// *******************************************************
		///  Each component of the path is a pattern that can be followed
		///  by an optional expression in brackets: a 1-based index,
		///  an attribute test such as "[@id]" or "[@lang='fr']",
		///  or "[last()]" / "[last()-n]".
		/// 
		///  A prefix before a colon in the pattern is replaced by the
		///  namespace it is declared for.
		/// 
		///  Calls itself recursively...
		/// 
		///  This method is for internal use.
		/// *******************************************************
		/// </summary>
		public XmlNode SelectNodes(PathSplitter path, bool isRoot)
		{
			XmlNode next = null;
			string pattern = path.V();

			// Check for patterns "." and ".."
			if (pattern.Equals("."))
			{
				next = this;
			}
			else if (pattern.Equals(".."))
			{
				next = parent;
			}
			else
			{
				// Separate the bracketed expression from the pattern.
				int pos;
				int end;
				string index = "";
				if ((pos = pattern.IndexOf("[", System.StringComparison.Ordinal)) > - 1)
				{
					end = pattern.IndexOf("]", pos, System.StringComparison.Ordinal);
					index = TextUtil.l(pattern, pos + 1, end).Trim();
					pattern = TextUtil.l(pattern, 0, pos).Trim(); // Removes the bracketed index from the pattern.
				}

				// Check for pattern with a namespace specified
				if ((pos = pattern.IndexOf(":", System.StringComparison.Ordinal)) != -1)
				{
					// Get substring before colon
					string uri = LookupNamespace(TextUtil.l(pattern, 0, pos).Trim());
					if (uri.Length == 0)
					{
						return null;
					}

					if (!uri.EndsWith("/", System.StringComparison.Ordinal))
					{
						uri = uri + "/";
					}

					pattern = uri + TextUtil.X(pattern, pos + 1).Trim();
				}

				// The root itself must match the pattern.
				if (isRoot && pattern.Length > 0 && !MatchesName(pattern))
				{
					// Return null indicating NO match.
					return null;
				}

				// If an index is specified, search for it within
				// (i.e. sub-nodes) this node.
				if (index.Length > 0 && (firstChild != null || isRoot))
				{
					if (IsNumeric(index))
					{
						int indexA = ParseNumber(index);

						if (firstChild == null && isRoot)
						{
							if (indexA != 1)
							{
								return null;
							}
						}
						else
						{
							if (indexA < 1 || indexA > childCount)
							{
								// Indicates no match
								return null;
							}

							if (!isRoot)
							{
								if (pattern.Length == 0)
								{
									next = (XmlNode) GetChildren().e(indexA - 1);
								}
								else
								{
									next = firstChild;
									// Go to the it-th element matching the pattern.
									while (next != null)
									{
										if (next.MatchesName(pattern))
										{
											indexA--;
										}
										if (indexA == 0)
										{
											break;
										}
										next = next.nextSibling;
									}
								}
							}
							else
							{
								if (indexA != 1)
								{
									// Indicates no match
									return null;
								}
							}
						}
					}
					// Maybe they specified an attribute match like: "@X=Y"
					else if (index.StartsWith("@", System.StringComparison.Ordinal))
					{
						// Format can be:

						// "P[@id]/font" -- All TAG names P which have an attribute id, (any value). We look for font tags in them. The matched P is the one that contains the id attribute.
						// "P[@id=Ch1]/font" -- P's are tags whose id attribute is Ch1. We look for font tags in them. The matched P is the one that contains the id attribute.
						// "P[@lang=fr]/font" -- P's are tags whose lang attribute is fr. We look for font tags in them. (The matched P is the one whose lang attribute is fr.)
						// "P[@lang='fr-ca']/font" -- P's are tags whose lang attribute is fr-ca. We look for font tags in them. The matched P is the one that contains the lang attribute.
						// "P[@lang='fr ca']/font" -- the single quote can also be double quote. The matching P is the one that contains the lang attribute.
						string attrName;
						string targetAttrValue = null;

						if ((pos = index.IndexOf("=", 1, System.StringComparison.Ordinal)) > 1)
						{
							attrName = TextUtil.l(index, 1, pos).Trim();

							pos++;
							end = index.Length - 1;
							char quote = index[end];
							if ((quote == '\"') || (quote == '\''))
							{
								while (index[pos] == quote)
								{
									pos++;
								}
							}

							quote = index[end];
							if ((quote == '\"') || (quote == '\''))
							{
								while (index[end] == quote)
								{
									end--;
								}
							}
							targetAttrValue = TextUtil.l(index, pos, end + 1).Trim();
						}
						else
						{
							attrName = TextUtil.X(index, 1).Trim();
						}

						if (!isRoot)
						{
							// This module looks at all sub-nodes
							next = firstChild;
							while (next != null)
							{
								if ((next.MatchesName(pattern)) && (next.HasAttribute(attrName, targetAttrValue)))
								{
									break;
								}
								next = next.nextSibling;
							}
						}
						else
						{
							if (!HasAttribute(attrName, targetAttrValue))
							{
								return null;
							}
						}
					}
					else if (index.StartsWith("last()", System.StringComparison.Ordinal))
					{
						int lastIdx = 0;
						if ((pos = index.IndexOf("-", System.StringComparison.Ordinal)) > - 1)
						{
							string idxS = TextUtil.X(index, pos + 1).Trim();
							if (IsNumeric(idxS))
							{
								lastIdx = ParseNumber(idxS);
							}
							else
							{
								return null;
							}
						}

						next = lastChild; // The last child
						while (next != null)
						{
							if (next.MatchesName(pattern))
							{
								// When OUT of tags, we got a match
								if (lastIdx == 0)
								{
									break;
								}
								lastIdx--;
							}

							next = next.previousSibling;		// The prev sibling
						}

					}
					else
					{
						return null;
					}
				}
				else
				{
					if (!isRoot)
					{
						next = firstChild;
						while (next != null)
						{
							if (next.MatchesName(pattern))
							{
								break;
							}
							next = next.nextSibling;
						}
					}
				}

			}

			// Is this the root of a path that starts with a slash:  "/html/body/A"
			if (isRoot)
			{
				next = this;
			}

			if ((path.d()) && (next != null))
			{
				return next.SelectNodes(path, false);
			}


			return next;
		}

		/// <summary>
		/// *******************************************************
		///  Returns true if this tag matches the pattern.  An empty
		///  pattern or "*" matches any tag.
		/// *******************************************************
		/// </summary>
		public bool MatchesName(string pattern)
		{
			if ((pattern.Length == 0) || (pattern.Equals("*")))
			{
				return true;
			}

			return elementInfo.Y(pattern);
		}

		/// <summary>
		/// *******************************************************
		///  Returns true if every character of the string is a digit (e.g. "5543", "111").
		/// *******************************************************
		/// </summary>
		private static bool IsNumeric(string text)
		{
			int i = 0;
			while (i < text.Length)
			{
				if (!char.IsDigit(text[i]))
				{
					return false;
				}
				i++;
			}
			return true;
		}

		/// <summary>
		/// *******************************************************
		///  Returns the string of digits converted to an int.
		///  Assumes this string is numeric. Call IsNumeric before calling this method.
		/// *******************************************************
		/// </summary>
		private static int ParseNumber(string text)
		{
			int i;

			i = 0;
			for (int j = 0; j < text.Length; j++)
			{
				i = (i*10) + (text[j] - '0');
			}
			return i;
		}

		/// <summary>
		/// *******************************************************
		///  Returns true is the tag has an attribute of the given
		///  name/value..
		/// *******************************************************
		/// </summary>
		public bool HasAttribute(string attrName, string targetAttrValue)
		{
			string ns = "";

			// See if the attributeName contains a prefix..
			int idx = attrName.IndexOf(":", System.StringComparison.Ordinal);
			if (idx >= 0)
			{
				ns = TextUtil.l(attrName, 0, idx);
				attrName = TextUtil.X(attrName, idx + 1);
			}

			for (int i = 0; i < attributes.Y(); i++)
			{
				PrefixedAttribute attr = (PrefixedAttribute) (attributes.F(i));
				if ((ns.Length > 0) && !(attr.GetPrefix().Equals(ns)))
				{
					continue;
				}
				if (attr.GetName().Equals(attrName) && (targetAttrValue == null || attr.GetRawValue().Equals(targetAttrValue)))
				{
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// *******************************************************
		///  Adds a sub tag to the end of this tag's list of sub-tags.
		/// *******************************************************
		/// </summary>
		public void AppendChild(XmlNode node)
		{
			node.parent = this;
			this.InsertAfter(lastChild,node);
		}

		/// <summary>
		/// *******************************************************
		///  Inserts a node after 'afterChild'.
		/// *******************************************************
		/// </summary>
		private void InsertAfter(XmlNode afterChild, XmlNode node)
		{
			childCount++;
		
			// See if it is the first addition
			if ((firstChild == null) || (lastChild == null) || (afterChild == null))
			{
				this.InsertFirst(node);
				return;
			}

			// 'after' will point to the immediate sibling AFTER the
			//  position we're looking for.  (The 'afterChild' will
			//  point to the immediate sibling BEFORE the position we're looking for
			//  and will become our 'previousSibling'...)
			XmlNode after = afterChild.nextSibling;
			afterChild.nextSibling = node;
			node.previousSibling = afterChild;
			node.nextSibling = after;
			if (after == null)
			{
				lastChild = node;
			}

			this.childList = null; // Invalidate, so we'll re-create next time...
		}

		/// <summary>
		/// *******************************************************
		///  Appends a node to the front of the list of children.
		/// *******************************************************
		/// </summary>
		private void InsertFirst(XmlNode node)
		{
			// See if it is the first addition
			XmlNode first = firstChild;
			if (first == null)
			{
				lastChild = firstChild = node;
				node.previousSibling = node.nextSibling = null;
			} 
			else
			{
				node.nextSibling = firstChild;
				firstChild.previousSibling = node;
				firstChild = node;
			}
			this.childList = null; // Invalidate, so we'll re-create next time...
		}

		/// <summary>
		/// *******************************************************
		///  Returns the first child that matches the pattern.
		/// *******************************************************
		/// </summary>
		public XmlNode FindChild(string pattern)
		{
			XmlNode i = firstChild;
			while (i != null)
			{
				if (i.MatchesName(pattern))
				{
					return i;
				}
				i = i.nextSibling;
			}

			return null;
		}

		/// <summary>
		/// *******************************************************
		///  Returns the child at the given 0-based position.
		/// *******************************************************
		/// </summary>
		public XmlNode GetChildAt(int index)
		{
			int i = 0;
			XmlNode child = firstChild;
			while ((i < index) && (child != null))
			{
				child = child.nextSibling;
				i++;
			}

			return child;
		}
		
		public string GetText()
		{
			return innerText.ToString();
		}

		public void SetText(string text)
		{
			innerText = text;
		}
		public override object Clone()
		{
			return MemberwiseClone(); // Default shallow clone...
		}
	}
}
