/*
 * Wraps an Asn1Codec.Cookie as a public cookie with name, value, domain, path, expiration and
 * secure flag, and supplies a typed list and enumerator over such cookies. Each property forwards
 * to the inner object and rethrows its Asn1Codec.ErrorCodeException as a CloudMailException.
 * HTTPCookieList stores unwrapped Cookie objects and puts a new HTTPCookie around one on each
 * read. That wrapper shares the stored object, so setting Name or Value on a cookie read from the
 * list changes the list's element.
 */
namespace nsoftware.CloudMail {
	using System;
	using System.Collections.Generic;
	using System.Collections;
	using System.ComponentModel;
	using System.IO;
	using System.ComponentModel.Design;
	using System.Windows.Forms;
	using nsoftware.async;
	using nsoftware;

	/// <summary>
	/// ExpandableObjectConverter and the DefaultValue attributes serve property-grid display.
	/// GetDescriptiveProps and GetShouldSerialize are hidden from code completion and defer to the
	/// inner object.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))] public class HTTPCookie : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps {
		private Asn1Codec.Cookie obj = null;

		public HTTPCookie() {
			obj = new Asn1Codec.Cookie();
	 	}

		public HTTPCookie(string name, string value) {
			obj = new Asn1Codec.Cookie(name, value);
	 	}

		/// <summary>
		/// Shares the given Cookie instead of copying it; HTTPCookieList.Wrap relies on this to
		/// expose stored elements.
		/// </summary>
		internal HTTPCookie(Asn1Codec.Cookie obj) {
			this.obj = obj;
	 	}

		internal Asn1Codec.Cookie Unwrap() {
			return obj;
		}

		[DefaultValue("")]
		public string Domain {
			get {
				try {
					return obj.GetDomain();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					// Only Asn1Codec.ErrorCodeException is converted: the original is handed to
					// the CloudMailException constructor, and any other exception passes through
					// unchanged.
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Expiration {
			get {
				try {
					// Expiration reads the inner expires value; like Domain, Path and Secure, it
					// has no setter.
					return obj.GetExpires();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Name {
			get {
				try {
					return obj.GetName();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetName( value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Path {
			get {
				try {
					return obj.GetPath();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue(false)]
		public bool Secure {
			get {
				try {
					return obj.IsSecure();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Value {
			get {
				try {
					return obj.GetValue();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetValue( value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}



		public void Dispose() {
			// Disposes the inner object only if it implements IDisposable, then clears the
			// reference. A second Dispose therefore does nothing, but any later property read or
			// Clone throws NullReferenceException.
			if ((obj != null) && (obj is IDisposable)) ((IDisposable)obj).Dispose();
			obj = null;
		}

		public object Clone() {
			// Wraps the result of the inner cookie's Clone, not the inner cookie itself.
			return new HTTPCookie((Asn1Codec.Cookie)obj.Clone());
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			// Falls back to an empty array, never null, when the inner object lacks
			// Asn1Codec.IDescriptiveProps; GetShouldSerialize falls back to false in the same
			// case.
			return obj is Asn1Codec.IDescriptiveProps ? ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps() : new string[0];
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			return obj is Asn1Codec.IDescriptiveProps ? ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize() : false;
		}
	}

	/// <summary>
	/// The backing list is kept by reference. Every mutating member throws NotSupportedException
	/// while readOnly is set, before m_List is touched, and read members ignore the flag.
	/// </summary>
	public sealed class HTTPCookieList : ICloneable, IList<HTTPCookie>, IList {
		IList m_List = null;
		bool readOnly = false;

		internal HTTPCookieList(IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		// IList<HTTPCookie> implementation
		public void Add(HTTPCookie value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}
		public bool Contains(HTTPCookie value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(HTTPCookie value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, HTTPCookie value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		public bool Remove(HTTPCookie value) {
			if (readOnly) throw new NotSupportedException("Operation prohibited: list is read-only.");
			// IList.Remove gives no result, so presence is tested first; a cookie not in the list
			// yields false and changes nothing.
			bool fres = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return fres;
		}

		public void CopyTo(HTTPCookie[] array, int index) {
			IEnumerator e = this.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

    public IEnumerator<HTTPCookie> GetEnumerator() {
      return (IEnumerator<HTTPCookie>)(new HTTPCookieEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap)));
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
			// Reads the backing list directly and wraps each raw element. A 3-element list copied
			// into a 2-slot array at index 0 fills both slots and drops the third without error.
			IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}

		static object Wrap(object o) {
			// An HTTPCookie found in the backing list is returned as is; any other non-null
			// element is cast to Asn1Codec.Cookie and gets a new wrapper.
			if (o is HTTPCookie) return (HTTPCookie)o;
			return new HTTPCookie((Asn1Codec.Cookie)o);
		}
		static object Unwrap(object o) {
			if (o is Asn1Codec.Cookie) return (Asn1Codec.Cookie)o;
			return ((HTTPCookie)o).Unwrap();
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

		public void AddRange(HTTPCookieList coll) {
			// Adds copies from HTTPCookie.Clone rather than coll's own wrappers. On a read-only
			// list the first Add throws before anything is added.
			foreach (HTTPCookie value in coll) {
				Add((HTTPCookie)value.Clone());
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

    public HTTPCookie this[int index] {
      get {
        return (HTTPCookie)WrapHelper(m_List[index]);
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
			// Fills a new Asn1Codec.ObjectList with unwrapped clones of each element and keeps
			// readOnly, so an empty read-only list clones to an empty read-only list.
			IList list = new Asn1Codec.ObjectList();
			for (int i=0; i<this.Count; i++) {
				list.Add(UnwrapHelper(((ICloneable)this[i]).Clone()));
			}
			return new HTTPCookieList(list, this.readOnly);
		}
	}

  public class HTTPCookieEnumerator : IEnumerator<HTTPCookie> {
    IEnumerator m_Enumerator = null;
    Asn1Codec.WrapFunction Wrap;

    /// <summary>
    /// MoveNext and Reset go straight to the inner enumerator, and Wrap runs only when Current is
    /// read. For a stored Asn1Codec.Cookie, reading Current twice builds two wrappers around one
    /// cookie.
    /// </summary>
    internal HTTPCookieEnumerator(IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }

		protected object WrapHelper(object o) {
			return (o == null) ? null : Wrap(o);
		}

    public HTTPCookie Current {
      get {
        return (HTTPCookie)WrapHelper(m_Enumerator.Current);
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
      // After this, any MoveNext, Reset or Current throws NullReferenceException.
      m_Enumerator = null;
    }
  }


}
