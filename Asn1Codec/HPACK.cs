/*
 * Supports HPACK-style header handling with a header table and a Huffman decoder. HeaderTable
 * keeps an ordered list of name/value pairs: an empty slot at index 0, then 61 predefined entries,
 * then any added entries. It tracks a size budget for the added entries, trims them on request,
 * and finds entries by exact pair or by name. HuffmanTree turns the code table from HuffmanCodec
 * into a binary trie and maps one complete code back to its character. The two classes share no
 * state.
 */
using System;

namespace Asn1Codec {
	/// <summary>
	/// Holds one immutable name/value pair; both parts default to empty strings.
	/// </summary>
	internal sealed class HeaderField {
		private string name = "";
		private string value = "";
		public HeaderField(string fieldName, string fieldValue) {
			name = fieldName;
			value = fieldValue;
		}
		public string Name() {
			return name;
		}
		public string Value() {
			return value;
		}
	}
	internal sealed class HeaderTable {
		private ObjectList entries = new ObjectList();
		/// <summary>
		/// Only entries added through Add count toward this total; the predefined entries from
		/// Reset never do.
		/// </summary>
		private int size = 0;
		internal HeaderTable() {
            this.Reset();
		}
		/// <summary>
		/// Rebuilds the table with its 62 predefined rows and zeroes the size, which drops every
		/// added entry.
		/// </summary>
		public void Reset() {
			size = 0;
			entries.Clear();
			// Index 0 is a placeholder, so real entries start at 1 and both lookups below begin
			// their scan at 1.
			entries.Add(new HeaderField("", ""));
			entries.Add(new HeaderField(":authority", ""));
			entries.Add(new HeaderField(":method", "GET"));
			entries.Add(new HeaderField(":method", "POST"));
			entries.Add(new HeaderField(":path", "/"));
			entries.Add(new HeaderField(":path", "/index.html"));
			entries.Add(new HeaderField(":scheme", "http"));
			entries.Add(new HeaderField(":scheme", "https"));
			entries.Add(new HeaderField(":status", "200"));
			entries.Add(new HeaderField(":status", "204"));
			entries.Add(new HeaderField(":status", "206"));
			entries.Add(new HeaderField(":status", "304"));
			entries.Add(new HeaderField(":status", "400"));
			entries.Add(new HeaderField(":status", "404"));
			entries.Add(new HeaderField(":status", "500"));
			entries.Add(new HeaderField("accept-charset", ""));
			entries.Add(new HeaderField("accept-encoding", "gzip, deflate"));
			entries.Add(new HeaderField("accept-language", ""));
			entries.Add(new HeaderField("accept-ranges", ""));
			entries.Add(new HeaderField("accept", ""));
			entries.Add(new HeaderField("access-control-allow-origin", ""));
			entries.Add(new HeaderField("age", ""));
			entries.Add(new HeaderField("allow", ""));
			entries.Add(new HeaderField("authorization", ""));
			entries.Add(new HeaderField("cache-control", ""));
			entries.Add(new HeaderField("content-disposition", ""));
			entries.Add(new HeaderField("content-encoding", ""));
			entries.Add(new HeaderField("content-language", ""));
			entries.Add(new HeaderField("content-length", ""));
			entries.Add(new HeaderField("content-location", ""));
			entries.Add(new HeaderField("content-range", ""));
			entries.Add(new HeaderField("content-type", ""));
			entries.Add(new HeaderField("cookie", ""));
			entries.Add(new HeaderField("date", ""));
			entries.Add(new HeaderField("etag", ""));
			entries.Add(new HeaderField("expect", ""));
			entries.Add(new HeaderField("expires", ""));
			entries.Add(new HeaderField("from", ""));
			entries.Add(new HeaderField("host", ""));
			entries.Add(new HeaderField("if-match", ""));
			entries.Add(new HeaderField("if-modified-since", ""));
			entries.Add(new HeaderField("if-none-match", ""));
			entries.Add(new HeaderField("if-range", ""));
			entries.Add(new HeaderField("if-unmodified-since", ""));
			entries.Add(new HeaderField("last-modified", ""));
			entries.Add(new HeaderField("link", ""));
			entries.Add(new HeaderField("location", ""));
			entries.Add(new HeaderField("max-forwards", ""));
			entries.Add(new HeaderField("proxy-authenticate", ""));
			entries.Add(new HeaderField("proxy-authorization", ""));
			entries.Add(new HeaderField("range", ""));
			entries.Add(new HeaderField("referer", ""));
			entries.Add(new HeaderField("refresh", ""));
			entries.Add(new HeaderField("retry-after", ""));
			entries.Add(new HeaderField("server", ""));
			entries.Add(new HeaderField("set-cookie", ""));
			entries.Add(new HeaderField("strict-transport-security", ""));
			entries.Add(new HeaderField("transfer-encoding", ""));
			entries.Add(new HeaderField("user-agent", ""));
			entries.Add(new HeaderField("vary", ""));
			entries.Add(new HeaderField("via", ""));
			entries.Add(new HeaderField("www-authenticate", ""));
		}
		public HeaderField GetEntry(int index) {
			return (HeaderField)entries.e(index);
		}
		/// <summary>
		/// Removes entries from the end of the list until the tracked size is at most maxSize. For
		/// example, with two added entries of 38 each (size 76), EvictTo(40) removes the last one
		/// and stops at 38.
		/// </summary>
		public void EvictTo(int maxSize) {
			while (size > maxSize) {
				int last = entries.Y() - 1;
				HeaderField field = (HeaderField)entries.e(last);
				entries.Remove(field);
				// Uses the same name length + value length + 32 cost that Add charged, so the
				// totals stay in step.
				size -= field.Name().Length + field.Value().Length + 32;
			}
		}
		public void Add(string name, string value) {
			entries.a(62, new HeaderField(name, value));
			// The cost counts UTF-16 characters, not encoded bytes. For example, Add("x-id", "42")
			// adds 4 + 2 + 32 = 38.
			size += name.Length + value.Length + 32;
		}
		/// <summary>
		/// Returns the lowest index whose name and value both match with ordinal, case-sensitive
		/// comparison, or -1 if none do.
		/// </summary>
		public int IndexOf(HeaderField field) {
			int i = 1;
			while (i < entries.Y()) {
				if (((HeaderField)entries.e(i)).Name().Equals(field.Name()) && ((HeaderField)entries.e(i)).Value().Equals(field.Value())) {
					return i;
				}
				i++;
			}
			return -1;
		}
		/// <summary>
		/// Returns the first index whose name matches, whatever its value, or -1 if none does.
		/// </summary>
		public int IndexOfName(string name) {
			int result = -1;
			int i = 1;
			while (i < entries.Y()) {
				if (((HeaderField)entries.e(i)).Name().Equals(name)) {
					result = i;
					return result;
				}
				i++;
			}
			return result;
		}
	}
	/// <summary>
	/// A node of a binary trie: the Zero and One children follow the bits of a code, and Parent
	/// points back toward the root.
	/// </summary>
	internal sealed class TrieNode {
		public TrieNode Zero = null;
		public TrieNode One = null;
		public TrieNode Parent = null;
		/// <summary>
		/// Holds a real character only on the node where a code ends; other nodes keep '\0'.
		/// </summary>
		public char Symbol = '\0';
		internal TrieNode(TrieNode parent, TrieNode zero, TrieNode one) {
			Zero = zero;
			One = one;
			Parent = parent;
		}
	}
	internal sealed class HuffmanTree {
		private TrieNode root;
		internal HuffmanTree() {
			root = new TrieNode(null, null, null);
			this.Build();
		}
		private void Build() {
			for (int i = 0; i < HuffmanCodec.GetCodeCount(); i++) {
				Insert(HuffmanCodec.GetByteCode(i), HuffmanCodec.GetChar(i));
			}
		}
		/// <summary>
		/// Walks or creates one node per bit from the root and stores the symbol on the final node.
		/// Only a value of 1 goes to One; any other value goes to Zero.
		/// </summary>
		private void Insert(byte[] code, char symbol) {
			TrieNode node = root;
			int i = 0;
			while (i < code.Length) {
				if (code[i] == 1) {
					if (node.One == null) {
						node.One = new TrieNode(node, null, null);
					}
					node = node.One;
				}
				else {
					if (node.Zero == null) {
						node.Zero = new TrieNode(node, null, null);
					}
					node = node.Zero;
				}
				i++;
			}
			node.Symbol = symbol;
		}
		/// <summary>
		/// Decodes exactly one code, not a stream of codes. The whole bit array must follow a path
		/// that exists in the trie.
		/// </summary>
		public bool Decode(byte[] bits, TextBuffer output) {
			TrieNode node = root;
			int i = 0;
			while (i < bits.Length) {
				node = (bits[i] == 1) ? node.One : node.Zero;
				i++;
			}
			// Succeeds only on a node with no children, so a prefix that stops at an inner node
			// returns false and appends nothing.
			if (node.Zero == null && node.One == null) {
				output.AppendChar(node.Symbol);
				return true;
			}
			return false;
		}
	}
}
