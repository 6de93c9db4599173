using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// Atomizes the element and attribute names read by the XML parser: a name read from a range of the
	/// text buffer is looked up without building a new string, so each distinct name is held once.
	/// </summary>
	internal sealed class NameTable
	{
		private sealed class Entry
		{
			public readonly string name;
			public readonly int hash;
			public Entry next;

			public Entry(string name, int hash, Entry next)
			{
				this.name = name;
				this.hash = hash;
				this.next = next;
			}
		}

		private Entry[] buckets = new Entry[64];
		private int count = 0;

		/// <summary> Returns the name held in buffer[start..end), adding it to the table if new. </summary>
		public string H(StringBuilder buffer, int start, int end)
		{
			int length = end - start;
			if (length <= 0)
			{
				return "";
			}

			int hash = length;
			for (int k = start; k < end; k++)
			{
				hash = (hash << 5) - hash + buffer[k];
			}

			for (Entry entry = buckets[hash & (buckets.Length - 1)]; entry != null; entry = entry.next)
			{
				if (entry.hash == hash && entry.name.Length == length && Matches(entry.name, buffer, start))
				{
					return entry.name;
				}
			}

			string name = buffer.ToString(start, length);
			if (count >= buckets.Length)
			{
				Grow();
			}
			int slot = hash & (buckets.Length - 1);
			buckets[slot] = new Entry(name, hash, buckets[slot]);
			count++;
			return name;
		}

		private static bool Matches(string name, StringBuilder buffer, int start)
		{
			for (int k = 0; k < name.Length; k++)
			{
				if (name[k] != buffer[start + k])
				{
					return false;
				}
			}
			return true;
		}

		private void Grow()
		{
			Entry[] grown = new Entry[buckets.Length * 2];
			for (int k = 0; k < buckets.Length; k++)
			{
				Entry entry = buckets[k];
				while (entry != null)
				{
					Entry next = entry.next;
					int slot = entry.hash & (grown.Length - 1);
					entry.next = grown[slot];
					grown[slot] = entry;
					entry = next;
				}
			}
			buckets = grown;
		}
	}
}
