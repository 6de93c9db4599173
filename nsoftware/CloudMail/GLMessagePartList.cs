/*
 * Presents an internal untyped list of Asn1Codec.ContactDetails objects as a typed, optionally
 * read-only collection of GLMessagePart wrappers. Values going in pass through Unwrap, so the
 * backing list receives the inner object or null. Values coming out pass through Wrap, which
 * builds a new GLMessagePart around each stored ContactDetails. GLMessagePartEnumerator applies
 * the same Wrap delegate lazily, one element per read of Current.
 */
namespace nsoftware.CloudMail {
	using System;
	using System.Collections.Generic;
	using System.Collections;
	using System.ComponentModel.Design;
	using System.Windows.Forms;
	using nsoftware.async;
	using nsoftware;

  /// <summary>
  /// The list given to the constructor is kept by reference, not copied, so other holders of it see
  /// every change. Each mutating member tests readOnly and throws NotSupportedException before
  /// m_List is touched; reads never test it.
  /// </summary>
  public sealed class GLMessagePartList : ICloneable, IList<GLMessagePart>, IList {
		IList m_List = null;
		bool readOnly = false;

		internal GLMessagePartList(IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		// IList<GLMessagePart> implementation
		public void Add(GLMessagePart value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(GLMessagePart value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(GLMessagePart value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, GLMessagePart value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		public bool Remove(GLMessagePart value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			// IList.Remove returns nothing, so presence is tested first. The result is true only
			// if an element equal to the unwrapped value was there before removal.
			bool fres = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return fres;
		}

		public void CopyTo(GLMessagePart[] array, int index) {
			// Items from the typed enumerator are already GLMessagePart, so Wrap returns them
			// unchanged. Copying stops silently when the array fills: 5 elements, a 4-slot array
			// and index 2 copy only the first two.
			IEnumerator e = this.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

    public IEnumerator<GLMessagePart> GetEnumerator() {
      return (IEnumerator<GLMessagePart>)(new GLMessagePartEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap)));
    }
  
  		// IList implementation
		public int Add(object value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			return m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, object value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		object System.Collections.IList.this[int index] {
			get {
				// For a stored Asn1Codec.ContactDetails, every read wraps again, so two reads of
				// one index give different GLMessagePart objects over the same stored object.
				// Contains and IndexOf avoid this by comparing unwrapped values.
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		public void Remove(object value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}

		public void CopyTo(Array array, int index) {
			IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

		static object Wrap(object o) {
			// An element already of the wrapper type is returned as is. Any other non-null element
			// is cast to Asn1Codec.ContactDetails, and a value of a third type throws
			// InvalidCastException.
			if (o is GLMessagePart) return (GLMessagePart)o;
			return new GLMessagePart((Asn1Codec.ContactDetails)o);
		}
		static object Unwrap(object o) {
			if (o is Asn1Codec.ContactDetails) return (Asn1Codec.ContactDetails)o;
			return ((GLMessagePart)o).Unwrap();
		}

    object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }
    object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }

		public int Count {
			get {
				return m_List.Count;
			}
		}

		public bool IsSynchronized {
			get {
				return m_List.IsSynchronized;
			}
		}

		public object SyncRoot {
			get {
				return m_List.SyncRoot;
			}
		}

		public void AddRange(GLMessagePartList coll) {
			// Adds the result of each element's Clone rather than coll's own wrappers. On a
			// read-only list the first Add throws and nothing is added.
			foreach (GLMessagePart value in coll) {
				Add((GLMessagePart)value.Clone());
			}
		}

		public void Clear() {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

		public bool IsFixedSize {
			get {
				return m_List.IsFixedSize;
			}
		}

		public bool IsReadOnly {
			get {
				return readOnly;
			}
		}

		public void RemoveAt(int index) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}

    public GLMessagePart this[int index] {
      get {
        return (GLMessagePart)WrapHelper(m_List[index]);
      }
			set {
				if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return (IEnumerator)(new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap)));
    }

		public object Clone() {
			// Fills a new Asn1Codec.ObjectList from each element's Clone, unwrapped before
			// storing, and carries readOnly over, so a clone of a read-only list is read-only too.
			IList list = new Asn1Codec.ObjectList();
			for (int i=0; i<this.Count; i++) {
				list.Add(UnwrapHelper(((ICloneable)this[i]).Clone()));
			}
			return new GLMessagePartList(list, this.readOnly);
		}
	}

  public class GLMessagePartEnumerator : IEnumerator<GLMessagePart> {
    IEnumerator m_Enumerator = null;
    Asn1Codec.WrapFunction Wrap;

    internal GLMessagePartEnumerator(IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }

		protected object WrapHelper(object o) {
			return (o == null) ? null : Wrap(o);
		}

    public GLMessagePart Current {
      get {
        return (GLMessagePart)WrapHelper(m_Enumerator.Current);
      }
    }
    object IEnumerator.Current {
      get {
        return WrapHelper(m_Enumerator.Current);
      }
    }

    public bool MoveNext() {
      return m_Enumerator.MoveNext();
    }

    public void Reset() {
      m_Enumerator.Reset();
    }

    public void Dispose() {
      // After Dispose, MoveNext, Reset and Current all dereference null and throw
      // NullReferenceException.
      m_Enumerator = null;
    }
  }

}
