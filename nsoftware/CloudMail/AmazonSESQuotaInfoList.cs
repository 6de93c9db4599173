/*
 * Presents an untyped inner list of native quota records as a typed list of AmazonSESQuotaInfo
 * wrappers. Every write sends its value through UnwrapHelper, so the inner list receives only
 * native records or null. Every read sends the stored item through WrapHelper to hand back a
 * wrapper. A readOnly flag fixed at construction guards each mutating member, while lookups,
 * counts and enumeration run regardless. The enumerator receives the static Wrap as a delegate, so
 * enumeration converts items the same way the indexer does.
 */
namespace nsoftware.CloudMail {
	using System;
	
	public sealed class AmazonSESQuotaInfoList : ICloneable, System.Collections.Generic.IList<AmazonSESQuotaInfo>, System.Collections.IList {
		private System.Collections.IList m_List = null;
		/// <summary>
		/// Set once by the constructor. IsReadOnly reports this flag alone, not the inner list's
		/// own read-only state.
		/// </summary>
		private bool      readOnly = false;
		internal AmazonSESQuotaInfoList(System.Collections.IList list, bool readOnly) {
			m_List = list;
      this.readOnly = readOnly;
		}
		public void Add(AmazonSESQuotaInfo value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(AmazonSESQuotaInfo value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(AmazonSESQuotaInfo value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, AmazonSESQuotaInfo value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		public bool Remove(AmazonSESQuotaInfo value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // IList.Remove returns nothing, so membership is tested first. The result tells whether the
      // value was present before the removal call.
      bool o = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return o;
		}
		public void CopyTo(AmazonSESQuotaInfo[] array, int index) {
			// The typed enumerator already yields wrappers, which WrapHelper passes through.
			// Copying stops at the end of the array: 5 items copied to index 2 of a length-4 array
			// fill only slots 2 and 3, and the rest are dropped without an exception.
			System.Collections.IEnumerator e = GetEnumerator();
			while (e.MoveNext() && index < array.Length)
			  array.SetValue(WrapHelper(e.Current), index++);
		}
		public System.Collections.Generic.IEnumerator<AmazonSESQuotaInfo> GetEnumerator() {
			return new AmazonSESQuotaInfoEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		public int Add(object value) {
			if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
		}
		/// <summary>
		/// Matching runs on native records. A value that is neither a wrapper nor a native record
		/// makes Unwrap throw InvalidCastException instead of returning false.
		/// </summary>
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
		/// <summary>
		/// Each read builds a fresh wrapper around the stored native record, so two reads of one
		/// slot return different objects.
		/// </summary>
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
		private static object Wrap(object o) {
			if (o is AmazonSESQuotaInfo) return o; else return new AmazonSESQuotaInfo((Asn1Codec.NativeQuotaInfo)o);
		}
		private static object Unwrap(object o) {
			if (o is Asn1Codec.NativeQuotaInfo) return o; else return ((AmazonSESQuotaInfo)o).Unwrap();
		}
		/// <summary>
		/// Null skips Wrap and Unwrap in both directions, so null entries can be stored and read
		/// back without reaching the casts.
		/// </summary>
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
		/// Adds a clone of each item of coll rather than the item itself. An empty coll changes
		/// nothing, even on a read-only list. A non-empty one makes a read-only list throw on its
		/// first Add, and a null coll throws NullReferenceException.
		/// </summary>
		public void AddRange(AmazonSESQuotaInfoList coll) {
			  System.Collections.Generic.IEnumerator<AmazonSESQuotaInfo> __enum = coll.GetEnumerator();
			  try {
					  while (__enum.MoveNext()) {
						  AmazonSESQuotaInfo __item = __enum.Current;
						  Add((AmazonSESQuotaInfo)__item.Clone());
					  }
			  }
			  finally {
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
		public AmazonSESQuotaInfo this[int index] {
		  get { return (AmazonSESQuotaInfo)WrapHelper(m_List[index]); }
			set { 
				if(readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value); 
			}
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		/// <summary>
		/// Makes a deep copy: each element is cloned through its wrapper, unwrapped and stored in a
		/// fresh ObjectList, and the copy keeps the readOnly flag. A null element makes
		/// this[i].Clone() throw NullReferenceException.
		/// </summary>
		public object Clone() {
			Asn1Codec.ObjectList newList = new Asn1Codec.ObjectList();
			for (int i = 0; i < Count; i++) {
				newList.Add(UnwrapHelper(this[i].Clone()));
			}
			return new AmazonSESQuotaInfoList(newList, readOnly);
		}
	}
	public class AmazonSESQuotaInfoEnumerator : System.Collections.Generic.IEnumerator<AmazonSESQuotaInfo> {
		private System.Collections.IEnumerator m_Enumerator = null;
		private Asn1Codec.WrapFunction Wrap;
		internal AmazonSESQuotaInfoEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}
		protected object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		public AmazonSESQuotaInfo Current {
		  get { return (AmazonSESQuotaInfo)WrapHelper(m_Enumerator.Current); }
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
		/// Only drops the inner enumerator reference, so any later MoveNext, Reset or Current
		/// throws NullReferenceException.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}
}
