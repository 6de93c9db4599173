namespace Asn1Codec
{
	using System;
	using System.Text;

	/* Node of a tree addressed by XPath- or JSON-style paths */
	internal sealed class PathNode : CloneableBase
	{
		/// <summary>
		/// Removes \[, \] and \\ escapes. The first unescaped '[' with a later ']' fills
		/// subscript[0] and ends the name; in the escaped branch anything after it is left out. A
		/// '[' with no later ']' stays in the name.
		/// </summary>
		private static string toStr(string str, string[] subscript)
		{
			if (str.Contains("\\"))
			{
				TextBuffer temp = new TextBuffer();
				for (int j = 0; j < str.Length; j++)
				{ //find escapes and remove them
					char current = str[j];
					if (current == '\\' && j + 1 < str.Length)
					{
						char next = str[j + 1];
						if (next == '[' || next == ']' || next == '\\')
						{
							j++;
							temp.AppendChar(str[j]);
							continue;
						}
					}
					if (current == '[')
					{
						int k = str.IndexOf("]", j, StringComparison.Ordinal);
						if (k>j)
						{
							subscript[0] = TextUtil.l(str, j+1, k);
							break;
						}
					}
					temp.AppendChar(current);
				}
				return temp.ToText();
			}
			else if (str.Contains("["))
			{
				int j = str.IndexOf("[", StringComparison.Ordinal);
				int k = str.IndexOf("]", j, StringComparison.Ordinal);
				if (k>j)
				{
					subscript[0] = TextUtil.l(str, j+1, k);
					return TextUtil.l(str, 0, j);
				}
				else
					return str;
			}
			else
				return str;
		}

		/// <summary>
		/// An empty string counts as a whole number, so a bare "last()-" gives an offset of 0.
		/// </summary>
		private static Boolean wholeNum(String str)
		{
			for (int i = 0; i < str.Length; ++i)
			{
				if (Char.IsDigit(str[i]) == false)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only '0'-'9' convert correctly, so callers check with wholeNum first; "42" gives 4*10+2
		/// = 42.
		/// </summary>
		private static int toWholeNum(String str)
		{
			int retval = 0;
			for (int i = 0; i < str.Length; ++i)
			{
				retval = (retval * 10) + (((int)str[i]) - '0');
			}
			return retval;
		}

		/* Adds a child node */
		public void AddChild(PathNode node)
		{
			// last() lookups read childLast's parent, so children should come in through here.
			node.parent = this;
			// Passing childLast always appends at the end.
			addToPosition(childLast, node);
		}

		private void addToPosition(PathNode prev, PathNode node)
		{
			// The count rises before either branch, so both paths count the node.
			childLength++;

			if (child == null || childLast == null || prev == null)
			{
				addNodeToEnd(node);
				return;
			}

			PathNode next = prev.nextSib;
			prev.nextSib = node;
			node.prevSib = prev;
			node.nextSib = next;

			if (next == null)
			{
				childLast = node;
			}
		}

		private void addNodeToEnd(PathNode node)
		{
			// With children already present the node becomes the new head and childLast is left as
			// is. Through AddChild this only runs for the first child, since child and childLast
			// are set together.
			PathNode last = child;
			if (last == null)
			{
				childLast =  (child = node);
				child.prevSib = null;
				node.nextSib = null;
				return;
			}

			node.nextSib = child;
			child.prevSib = node;
			child = node; //Add to head
			return;
		}

		/* Retrieves a child node that matches the name given (can include wildcard) */
		public PathNode FindChild(string nm)
		{
			PathNode node = child;
			while (node != null)
			{
				if (node.Matches(nm))
				{
					return node;
				}
				node = node.nextSib;
			}
			return null;
		}

		/* Retrieve node at index */
		public PathNode ChildAt(int pos)
		{
			// Zero-based; past the end gives null, and a negative pos gives the first child.
			PathNode node = child;

			while (pos-- > 0 && node != null)
			{
				node = node.nextSib;
			}
			return node;
		}

		/* Return the contents of a text node */
		public string Value()
		{
			return content.ToText();
		}

		/* Sets the contents of a text node */
		public void   SetValue(string nm)
		{
			content.Truncate(0);
			content.AppendText(nm);
		}

		/* Follows the path from this node until either null is returned or the last path element is reached */
		public PathNode SelectNode(PathSplitter path, Boolean forceWrite, Boolean insertFront)
		{
			PathNode destNode = null;
			String name = path.V();

			if (name.Equals("."))
			{
				destNode = this;
			}
			else if (name.Equals("..")) //Move back up in tree
			{
				destNode = parent;
			}
			else
			{
				// Subscripts here are 1-based as in XPath: b[2] is the second child matching b.
				// insertFront shifts the count by one.
				int index = 0;
				int revIndex = 0;
				string[] tempSubscript = {
					""
				};
				name = toStr(name, tempSubscript);
				String position = tempSubscript[0];

				if (position.Length > 0 && child!=null)
				{ //Subscript exists so find node at position
					if (wholeNum(position)) //Make sure that position is a whole number
					{
						index = toWholeNum(position);
						if (insertFront)
							index++;

						// The bound is checked against all children, not just matching ones, so an
						// in-range index with too few matches still ends as null.
						if (!(index >= 1 && index <= childLength)) { //Make sure position is a valid whole number
							return null;
						}
						if (!forceWrite)
						{
							destNode = child;
							while (destNode != null)
							{ //Scroll forward until we have the correct node
								if (destNode.Matches(name))
									index--;
								if (index == 0)
									break;
								destNode = destNode.nextSib;
							}
							// arrayPosition gets the subscript as written, without the insertFront
							// shift.
							if (destNode != null)
								destNode.arrayPosition = toWholeNum(position);
						}
						else
						{
							// With forceWrite only the first position is accepted; destNode then
							// stays null unless this node matches below.
							if (index != 1)
							{
								return null;
							}
						}
					}
					else
					{
						if (position.StartsWith("last()", StringComparison.Ordinal))
						{
							revIndex = 0;
							int t = 0;
							if ((t = position.IndexOf('-')) > -1)
							{ //Check to see if there is a whole number after the -
								String temp = TextUtil.X(position, t + 1).Trim();
								if (wholeNum(temp))
								{
									revIndex = toWholeNum(temp);
								}
								else
								{
									return null; //Last position has to be followed by a whole number only
								}
							}
							destNode = childLast;
							// With 5 children, last()-1 gives lastPosition 4; the scan skips
							// revIndex matches counting from the end.
							int lastPosition = destNode.parent.childLength - revIndex;
							while (destNode != null)
							{ //Scroll backwards until we have the correct node
								if (destNode.Matches(name))
								{
									if (revIndex == 0)
										break;
									revIndex--;
								}
								destNode = destNode.prevSib;
							}
							if (destNode != null)
								destNode.arrayPosition = lastPosition;
						}
						else
						{
							return null;
						}
					}
				}
				else
				{
					// With forceWrite the children are not searched; the result comes only from
					// the check below.
					if (!forceWrite)
					{
						destNode = child;
						while (destNode != null)
						{ //Scroll forward until we have the correct node
							if (destNode.Matches(name))
								break;
							destNode = destNode.nextSib;
						}
					}
				}
			}

			/* Finally if the name matches */
			if (forceWrite && Matches(name))
			{ //Attach to this node
				// Overrides any child found above.
				destNode = this;
			}

			// Deeper levels always get forceWrite false, so only the first element can attach to
			// the current node.
			if (path.d() && destNode!=null) //Scroll down tree structure
			{
				return destNode.SelectNode(path, false, insertFront);
			}
			return destNode;
		}

		/* Executes relative and absolute paths until either null is returned or the last path is encountered. */
		public PathNode ResolvePath(PathWalker xmlp)
		{
			PathNode destNode = null;
			// At least one element must remain: Next returns null when none are left, and
			// name.Equals would then throw.
			String name = xmlp.Next();

			// "@" and "$" both mean the current node; ".." is not followed and ends the lookup
			// with null.
			if (name.Equals("@") || name.Equals("$"))
			{
				destNode = this;
			}
			else if (name.Equals(".."))
			{
				return null;
			}
			else
			{
				int index = 0;
				int revIndex = 0;
				string[] tempSubscript = {
					""
				};
				name = toStr(name, tempSubscript);
				String position = tempSubscript[0];

				if (position.Length > 0 && child!=null)
				{ //Subscript exists so find node at position
					if (wholeNum(position)) //Make sure that position is a whole number
					{
						// Subscripts here are 0-based as in JSON: [0] takes the first matching
						// child, since the loop stops once index+1 matches are counted.
						index = toWholeNum(position);
						if (!(index >= 0 && index < childLength))
						{ //Make sure position is a valid whole number
							return null;
						}
						destNode = child;
						while (destNode!=null)
						{ //Scroll forward until we have the correct node
							if (destNode.Matches(name))
								index--;
							if (index < 0)
								break;
							destNode = destNode.nextSib;
						}
						// arrayPosition holds the 0-based subscript here, but the 1-based one in
						// SelectNode.
						if (destNode != null)
							destNode.arrayPosition = toWholeNum(position);
					}
					else
					{
						if (position.StartsWith("last()", StringComparison.Ordinal))
						{
							revIndex = 0;
							int t = 0;
							if ((t = position.IndexOf("-", StringComparison.Ordinal)) > -1)
							{ //Check to see if there is a whole number after the -
								String temp = TextUtil.X(position, t + 1).Trim();
								if (wholeNum(temp))
								{
									revIndex = toWholeNum(temp);
								}
								else
								{
									return null; //Last position has to be followed by a whole number only
								}
							}
							destNode = childLast;
							int lastPosition = destNode.parent.childLength - revIndex;
							while (destNode != null)
							{ //Scroll backwards until we have the correct node
								if (destNode.Matches(name))
								{
									if (revIndex == 0)
										break;
									revIndex--;
								}
								destNode = destNode.prevSib;
							}
							if (destNode != null)
								destNode.arrayPosition = lastPosition;
						}
						else
							return null;
					}
				}
				else
				{
					destNode = child;
					while (destNode != null)
					{ //Scroll forward until we have the correct node
						if (destNode.Matches(name))
							break;
						destNode = destNode.nextSib;
					}
				}
			}
			if (xmlp.HasNext() && destNode!=null)
			{
				return destNode.ResolvePath(xmlp);
			}
			return destNode;
		}

		/* Matches with wild cards and variable length segments. */
		public Boolean Matches(String nm)
		{
			// An empty name or "*" matches any node.
			if (nm.Length == 0 || nm.Equals("*"))
			{
				return true;
			}
			return TextUtil.W(name, nm);
		}

		public string ToPathString(Boolean asJson)
		{
			return asJson ? ToJsonPath() : ToXPath();
		}

		public string ToXPath()
		{
			// Recurses up to the root and each level adds "/", so root "a" with child "b" gives
			// "/a/b"; an unnamed node shows as "[arrayPosition]".
			StringBuilder builder = new StringBuilder();

			if (parent != null)
			{
				builder.Append(parent.ToXPath());
			}

			builder.Append("/");
			builder.Append(namestr());

			return builder.ToString();
		}

		public string ToJsonPath()
		{
			StringBuilder builder = new StringBuilder();

			if (parent != null)
			{
				builder.Append(parent.ToJsonPath());
			}

			builder.Append(jsonNamestr());

			return builder.ToString();
		}

		private string namestr()
		{
			if (name.Length > 0)
			{
				return name;
			}
			else
				return "[" + arrayPosition + "]";
		}

		private string jsonNamestr()
		{
			if (name.Length > 0)
			{
				// A node named "json" prints as "$", so root "json" with child "x" gives "$['x']".
				if (name.Equals("json"))
					return "$";
				return "['" + name + "']";
			}
			else
				return "[" + arrayPosition + "]";
		}

		public PathNode FirstChild()
		{
			return child;
		}

		public PathNode NextSibling()
		{
			return nextSib;
		}

		public PathNode Parent()
		{
			return parent;
		}

		public int ChildCount()
		{
			return childLength;
		}

		/* Returns detached copies of the child nodes with their names, indexes and contents */
		public ObjectList Children()
		{
			// Copies carry only name, index and text: no parent, siblings or children, and index
			// rather than arrayPosition.
			ObjectList items = new ObjectList(childLength);
			PathNode currentNode = child;
			while (currentNode!=null)
			{
				PathNode item = new PathNode(null, currentNode.name, currentNode.index);
				item.SetValue(currentNode.Value());
				items.Add(item);
				currentNode = currentNode.nextSib;
			}
			return items;
		}

		public int GetDepth()
		{
			return depth;
		}

		public void SetDepth(int d)
		{
			depth = d;
		}

		public string GetName()
		{
			return name;
		}

		public void SetName(string nm)
		{
			name = nm;
		}

		/* clones this node */
		public override object Clone()
		{
			// Shallow copy: the clone shares content and its child, sibling and parent links with
			// this node.
			return this.MemberwiseClone();
		}

		public PathNode()
		{
		}

		public PathNode(PathNode prnt, int ind) : this(prnt, "", ind)
		{
		}

		public PathNode(PathNode prnt, string nm, int ind)
		{
			name = nm;
			parent = prnt;
			index = ind;
			// originalIndex keeps the constructor value even if index changes later.
			originalIndex = ind;
		}

		private PathNode child, childLast;
		internal TextBuffer content = new TextBuffer();

		/* Siblings */
		private PathNode nextSib, prevSib;

		/* Parent node */
		private PathNode parent;
		internal int index;
		internal int ordinal;
		internal int originalIndex;
		internal bool selected = false;
		/// <summary>
		/// Must move in step with the linked list; addToPosition is the only place that changes it.
		/// </summary>
		private int childLength = 0;
		private string name = "";
		private int arrayPosition = 0;
		private int depth = 0;
	}
}
