/*
 * Exposes an untyped inner list of native send data point records as a typed, optionally read-only
 * list of AmazonSESSendDataPoint objects. Values going in pass through UnwrapHelper and values
 * coming out pass through WrapHelper, so the inner list holds only native records or null while
 * callers see only wrappers. Mutating members check the readOnly flag before touching the inner
 * list, and reads never check it. Both the typed and the non-generic enumerator use the static
 * Wrap, so enumeration matches indexing.
 */
namespace nsoftware.CloudMail {
	using System;
	
	public sealed class AmazonSESSendDataPointList : ICloneable, System.Collections.Generic.IList<AmazonSESSendDataPoint>, System.Collections.IList {
		/// <summary>
		/// Kept by reference, so the list passed to the constructor and this wrapper see each
		/// other's changes.
		/// </summary>
		private System.Collections.IList m_List = null;
		private bool      readOnly = false;
		internal AmazonSESSendDataPointList(System.Collections.IList list, bool readOnly) {
			m_List = list;
      this.readOnly = readOnly;
		}
		public void Add(AmazonSESSendDataPoint value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(AmazonSESSendDataPoint value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(AmazonSESSendDataPoint value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, AmazonSESSendDataPoint value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		public bool Remove(AmazonSESSendDataPoint value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // Presence is checked before the void IList.Remove so that a bool can be returned; absent
      // values yield false.
      bool o = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return o;
		}
		public void CopyTo(AmazonSESSendDataPoint[] array, int index) {
			// The typed enumerator already wraps, so WrapHelper returns items unchanged here. With
			// 3 items copied to index 1 of a length-2 array, only the first item lands in slot 1
			// and the others are dropped silently.
			System.Collections.IEnumerator e = GetEnumerator();
			while (e.MoveNext() && index < array.Length)
			  array.SetValue(WrapHelper(e.Current), index++);
		}
		public System.Collections.Generic.IEnumerator<AmazonSESSendDataPoint> GetEnumerator() {
			return new AmazonSESSendDataPointEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		public int Add(object value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, object value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		object System.Collections.IList.this[int index] {
		  get { return WrapHelper(m_List[index]); }
			set { 
				if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value); 
			}
		}
		public void Remove(object value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length)
			  array.SetValue(WrapHelper(e.Current), index++);
		}
		/// <summary>
		/// A native record is wrapped through the internal constructor, which keeps that same
		/// record. Disposing a wrapper read from this list therefore disposes the stored record
		/// when it implements IDisposable, and the list still holds it.
		/// </summary>
		private static object Wrap(object o) {
			if (o is AmazonSESSendDataPoint) return o; else return new AmazonSESSendDataPoint((Asn1Codec.NativeSendDataPoint)o);
		}
		/// <summary>
		/// A wrapper hands over its own record via Unwrap, so after an Add the list and that
		/// wrapper share one record.
		/// </summary>
		private static object Unwrap(object o) {
			if (o is Asn1Codec.NativeSendDataPoint) return o; else return ((AmazonSESSendDataPoint)o).Unwrap();
		}
		private object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		private object UnwrapHelper(object o) {
			return o == null ? null : Unwrap(o);
		}
 
		public int Count {
			get { return m_List.Count; }
		}
		public bool IsSynchronized {
			get { return m_List.IsSynchronized; }
		}
		public object SyncRoot {
			get { return m_List.SyncRoot; }
		}
		/// <summary>
		/// Each source item is cloned before Add, so what gets stored is the record of each clone
		/// rather than the source item's record. An empty source is a no-op even on a read-only
		/// list, and a null source throws NullReferenceException.
		/// </summary>
		public void AddRange(AmazonSESSendDataPointList coll) {
			  System.Collections.Generic.IEnumerator<AmazonSESSendDataPoint> __enum = coll.GetEnumerator();
			  try {
					  while (__enum.MoveNext()) {
						  AmazonSESSendDataPoint __item = __enum.Current;
						  Add((AmazonSESSendDataPoint)__item.Clone());
					  }
			  }
			  finally {
				  // Disposes the enumerator even if Clone or Add throws partway, leaving earlier
				  // additions in place.
				  if (__enum != null) __enum.Dispose();
			  }
		}

		public void Clear() {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}
		public bool IsFixedSize {
			get { return m_List.IsFixedSize; }
		}
		public bool IsReadOnly {
      get { return readOnly; }
		}
		public void RemoveAt(int index) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}
		public AmazonSESSendDataPoint this[int index] {
		  get { return (AmazonSESSendDataPoint)WrapHelper(m_List[index]); }
			set { 
				if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value); 
			}
		}
		/// <summary>
		/// Non-generic enumeration converts items with the same Wrap as the typed path.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		/// <summary>
		/// Each element is cloned and unwrapped into a new ObjectList, which becomes the copy's
		/// backing store, and the copy keeps this list's readOnly flag. A null element makes
		/// this[i].Clone() throw NullReferenceException.
		/// </summary>
		public object Clone() {
			Asn1Codec.ObjectList newList = new Asn1Codec.ObjectList();
			for (int i = 0; i < Count; i++) {
				newList.Add(UnwrapHelper(this[i].Clone()));
			}
			return new AmazonSESSendDataPointList(newList, readOnly);
		}
	}
	public class AmazonSESSendDataPointEnumerator : System.Collections.Generic.IEnumerator<AmazonSESSendDataPoint> {
		private System.Collections.IEnumerator m_Enumerator = null;
		private Asn1Codec.WrapFunction Wrap;
		internal AmazonSESSendDataPointEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}
		protected object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		public AmazonSESSendDataPoint Current {
		  get { return (AmazonSESSendDataPoint)WrapHelper(m_Enumerator.Current); }
		}
		object System.Collections.IEnumerator.Current {
		  get { return WrapHelper(m_Enumerator.Current); }
		}
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}
		public void Reset() {
			m_Enumerator.Reset();
		}

		/// <summary>
		/// Clears the inner enumerator reference, after which MoveNext, Reset and Current throw
		/// NullReferenceException.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}
}
