/*
 * Lets callers treat an internal list of Asn1Codec.Annotation records as a list of GLMessageHeader
 * objects, under both IList<GLMessageHeader> and IList. Writes unwrap each header to its
 * annotation before storing it. Reads wrap the stored annotation in a new GLMessageHeader that
 * shares it, so edits made through a header that was read change the list's own record. The
 * read-only flag chosen at construction blocks every mutating member with NotSupportedException,
 * and GLMessageHeaderEnumerator applies the same Wrap so foreach sees headers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nsoftware.CloudMail;

namespace nsoftware.CloudMail 
{
  
	public sealed class GLMessageHeaderList : ICloneable, IList<GLMessageHeader>, IList
	{
		internal static byte[] ByteBuffer;
		/// <summary>
		/// The caller's list, kept by reference; its items are annotations, never GLMessageHeader
		/// wrappers added through this class.
		/// </summary>
		private IList m_List = null;
		/// <summary>
		/// Applies only to calls through this wrapper.
		/// </summary>
		private bool readOnly = false;

		internal GLMessageHeaderList(IList list, bool readOnly)
		{
			m_List = list;
			this.readOnly = readOnly;
		}

		public void Add(GLMessageHeader value)
		{
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(GLMessageHeader value)
		{
			// Compares unwrapped annotations, so the result follows the annotation's equality;
			// null is looked up as null.
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(GLMessageHeader value)
		{
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, GLMessageHeader value)
		{
            if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		public bool Remove(GLMessageHeader value)
		{
            if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			// Checked before removing so that the non-generic Remove, which returns nothing, can
			// still report true or false.
			bool contained = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return contained;
		}

		public void CopyTo(GLMessageHeader[] array, int index)
		{
			// The loop ends at the array's end without error: 4 headers into a 2-slot array at
			// index 0 copy only the first two. Wrap returns a header unchanged, so wrapping the
			// enumerator's output again is harmless.
			IEnumerator e = GetEnumerator();
			while (e.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(e.Current), index++);
		}

		public IEnumerator<GLMessageHeader> GetEnumerator()
		{
			return new GLMessageHeaderEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}

		// IList implementation
		public int Add(object value)
		{
            if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			// Passes back the index the backing list assigns.
			return m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(object value)
		{
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(object value)
		{
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, object value)
		{
            if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		object IList.this[int index]
		{
			// Reads wrap on every call, so two reads of one slot give two wrappers over the same
			// annotation.
			get		{ return WrapHelper(m_List[index]); }
			set		{ 
                if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
                m_List[index] = UnwrapHelper(value); 
            }
		}

		public void Remove(object value)
		{
            if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}

		public void CopyTo(Array array, int index)
		{
			// Uses the raw backing enumerator and wraps each item, stopping when the array is
			// full.
			IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(e.Current), index++);
		}

		/// <summary>
		/// Annotations get a new header that holds the same object; a value that is already a
		/// header passes through, and any other type fails the cast.
		/// </summary>
		private static object Wrap(object o)
		{
            if (o is GLMessageHeader)
                return o;
			else
                return new GLMessageHeader((Asn1Codec.Annotation)o);
		}

		/// <summary>
		/// Headers give back their stored annotation; annotations pass through unchanged.
		/// </summary>
		private static object Unwrap(object o)
		{
            if (o is Asn1Codec.Annotation)
				return o;
			else
				return ((GLMessageHeader)o).Unwrap();
		}

		private object WrapHelper(object o)
		{
			return o == null ? null : Wrap(o);
		}

		private object UnwrapHelper(object o)
		{
			return o == null ? null : Unwrap(o);
		}

		public int Count { get { return m_List.Count; } }
		public bool IsSynchronized { get { return m_List.IsSynchronized; } }
		public object SyncRoot { get { return m_List.SyncRoot; } }
		/// <summary>
		/// Each element is cloned before adding, and every Add runs the read-only check, so a
		/// read-only list throws on the first element but accepts an empty source.
		/// </summary>
		public void AddRange(GLMessageHeaderList coll) {
			foreach(GLMessageHeader el in coll)
				Add((GLMessageHeader)el.Clone());
		}
		public void Clear() {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}
		public bool IsFixedSize { get { return m_List.IsFixedSize; } }
		public bool IsReadOnly { get { return readOnly; } }
		/// <summary>
		/// Out-of-range indexes are left to the backing list to reject.
		/// </summary>
		public void RemoveAt(int index) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
        	m_List.RemoveAt(index);
		}

		public GLMessageHeader this[int index]
		{
			get {
			  return (GLMessageHeader)WrapHelper(m_List[index]);
			}
			set	{
			  if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			  m_List[index] = UnwrapHelper(value);
			}
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}

		#endregion

		#region Public Methods
		/// <summary>
		/// Fills a new Asn1Codec.ObjectList with unwrapped clones of each header and keeps the
		/// read-only flag.
		/// </summary>
		public object Clone() {
			IList newColl = new Asn1Codec.ObjectList();
			for( int i = 0; i < Count; i++ ) {
				newColl.Add(UnwrapHelper(this[i].Clone()));
			}
			return new GLMessageHeaderList(newColl, readOnly);
		}
		#endregion

	}

	/// <summary>
	/// Wraps an enumerator over annotations so both Current properties yield headers, while
	/// MoveNext and Reset forward to the inner enumerator.
	/// </summary>
	public class GLMessageHeaderEnumerator : IEnumerator<GLMessageHeader>
	{
		private Asn1Codec.WrapFunction Wrap;
		private IEnumerator m_Enumerator = null;

		internal GLMessageHeaderEnumerator(IEnumerator enumerator, Asn1Codec.WrapFunction wrap)
		{
			m_Enumerator = enumerator;
			Wrap = wrap;
		}

		protected object WrapHelper(object o)
		{
			return o == null ? null : Wrap(o);
		}

		public GLMessageHeader Current
		{
			get { return (GLMessageHeader)WrapHelper(m_Enumerator.Current); }
		}

		object IEnumerator.Current
		{
			get { return WrapHelper(m_Enumerator.Current); }
		}

		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		public void Reset() {
			m_Enumerator.Reset();
		}

		public void Dispose() {
			// Clears the inner enumerator, so the enumerator cannot be used after disposal.
			m_Enumerator = null;
		}
	}

}
