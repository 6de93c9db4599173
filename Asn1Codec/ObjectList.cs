using System.Collections;

namespace Asn1Codec
{
	/// <summary>
	/// The engine's growable list of objects: an ArrayList with the vector-style
	/// operations (element access, set, insert, remove, resize, stack peek) the engine uses.
	/// </summary>
	internal class ObjectList : ArrayList
	{
		public ObjectList()
		{
		}

		public ObjectList(int capacity) : base(capacity)
		{
		}

		/// <summary>Number of elements.</summary>
		public int Y()
		{
			return Count;
		}

		/// <summary>Number of elements.</summary>
		public int GetCount()
		{
			return Count;
		}

		/// <summary>True when the list holds no elements.</summary>
		public bool a()
		{
			return Count == 0;
		}

		/// <summary>Element at the given index.</summary>
		public object e(int index)
		{
			return this[index];
		}

		/// <summary>Element at the given index.</summary>
		public object F(int index)
		{
			return this[index];
		}

		/// <summary>Element at the given index.</summary>
		public object GetAt(int index)
		{
			return this[index];
		}

		/// <summary>Element at the given index.</summary>
		public object GetItem(int index)
		{
			return this[index];
		}

		/// <summary>Last element (top of the list used as a stack).</summary>
		public object b()
		{
			return this[Count - 1];
		}

		/// <summary>Appends an element.</summary>
		public void p(object value)
		{
			Add(value);
		}

		/// <summary>Appends all elements of another list.</summary>
		public void s(ObjectList values)
		{
			AddRange(values);
		}

		/// <summary>Replaces the element at the given index.</summary>
		public void i(object value, int index)
		{
			this[index] = value;
		}

		/// <summary>Inserts an element at the given index, shifting the following ones up.</summary>
		public void v(object value, int index)
		{
			Insert(index, value);
		}

		/// <summary>Inserts an element at the given index, shifting the following ones up.</summary>
		public void a(int index, object value)
		{
			Insert(index, value);
		}

		/// <summary>Removes the element at the given index.</summary>
		public void t(int index)
		{
			RemoveAt(index);
		}

		/// <summary>Removes the element at the given index.</summary>
		public void DeleteAt(int index)
		{
			RemoveAt(index);
		}

		/// <summary>Removes the first occurrence of the given element.</summary>
		public void W(object value)
		{
			Remove(value);
		}

		/// <summary>Sets the number of elements: drops elements past the new size or pads with nulls.</summary>
		public void I(int size)
		{
			if (size < Count)
			{
				RemoveRange(size, Count - size);
			}
			else
			{
				while (Count < size)
				{
					Add(null);
				}
			}
		}
	}
}
