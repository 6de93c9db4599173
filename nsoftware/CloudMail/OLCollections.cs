/*
 * Typed list views over untyped stores of internal records, for mail attachments, categories and
 * folders, together with the category and folder wrapper types and one enumerator per list. Each
 * list holds a caller-supplied IList of raw records (Asn1Codec.AttachmentData, FieldBag or
 * ItemInfo). It converts at the boundary in both directions. Writes unwrap a public object to its
 * record before storing it. Reads wrap a stored record in a new public object. The wrapper types
 * expose the record's values through getters that turn Asn1Codec.ErrorCodeException into
 * CloudMailException. Every mutating list member checks a read-only flag that is fixed at
 * construction before it touches the store.
 */
namespace nsoftware.CloudMail {
/// <summary>
/// Exposes one IList of AttachmentData records as both IList&lt;OLAttachment&gt; and the
/// non-generic IList, so either API reads and writes the same underlying storage.
/// </summary>
public sealed class OLAttachmentList : System.ICloneable, System.Collections.Generic.IList<OLAttachment>, System.Collections.Generic.ICollection<OLAttachment>, System.Collections.Generic.IEnumerable<OLAttachment>, System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable  {
        /// <summary>
        /// The store is the IList passed to the constructor, held by reference, so changes made
        /// through this list and changes made by the code that supplied the store are visible to
        /// each other.
        /// </summary>
        private System.Collections.IList m_List = null;
        /// <summary>
        /// Enforced only by this wrapper. IsFixedSize and the store's own read-only state are not
        /// consulted when deciding whether a change is allowed.
        /// </summary>
        private bool readOnly = false;
        internal OLAttachmentList(System.Collections.IList list, bool readOnly) 
        {
            m_List = list;
            this.readOnly = readOnly;
        }
        
        public void Add(OLAttachment value) 
        {        	
        	// The flag is checked before UnwrapHelper runs, so a rejected Add neither converts the
        	// value nor touches m_List.
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.Add(UnwrapHelper(value));
        }
        
        public bool Contains(OLAttachment value) 
        {
            // Unwrapping returns the record a wrapper was built around, so an item read from this
            // list is found again even though every read creates a fresh OLAttachment; a null
            // value is passed through as null.
            return m_List.Contains(UnwrapHelper(value));
        }
        
        public int IndexOf(OLAttachment value) 
        {
            return m_List.IndexOf(UnwrapHelper(value));
        }
        
        public void Insert(int index, OLAttachment value) 
        {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.Insert(index, UnwrapHelper(value));
        }
        
        public bool Remove(OLAttachment value) 
        {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            // m_List.Remove returns void, so presence is tested first to produce the
            // ICollection<T> result, which is true only when the value was present before removal.
            bool result = m_List.Contains(UnwrapHelper(value));
            m_List.Remove(UnwrapHelper(value));
            return result;
        }
        
        /// <summary>
        /// Copies at most array.Length - index items and then stops without raising an error, so
        /// any elements beyond the end of the array are simply not copied.
        /// </summary>
        public void CopyTo(OLAttachment[] array, int index) 
        {
            System.Collections.IEnumerator enumerator = GetEnumerator();
            // Items from the typed enumerator are already OLAttachment objects, and Wrap returns
            // such objects unchanged, so WrapHelper here does not add a second wrapper.
            while(enumerator.MoveNext() && index < array.Length)
                array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        
        public System.Collections.Generic.IEnumerator<OLAttachment> GetEnumerator() 
        {
            return new OLAttachmentEnumerator(m_List.GetEnumerator(),
		            new Asn1Codec.WrapFunction(Wrap));
        }
        
		/// <summary>
		/// The non-generic overload accepts either an OLAttachment or a raw AttachmentData, because
		/// Unwrap passes records through; any other type fails the cast in Unwrap with
		/// InvalidCastException. It returns the index reported by m_List.Add.
		/// </summary>
		public int Add(object value) 
		{
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		/// <summary>
		/// The explicit IList indexer gives the same wrapping on get and the same read-only check
		/// on set as the typed indexer, but it is typed as object.
		/// </summary>
		object System.Collections.IList.this[int index] 
		{
		 	get 
		 	{
		 		return WrapHelper(m_List[index]);
		 	} 
		 	set 
		 	{
		 		if(readOnly)
		 			throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
        public void Remove(object value) 
        {
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        	m_List.Remove(UnwrapHelper(value));
        }
		
		/// <summary>
		/// Unlike the typed overload, this reads raw records straight from m_List and wraps each
		/// one. For example, with 3 stored items, a 4-element array and index 2, only the first two
		/// items are written, to slots 2 and 3.
		/// </summary>
		public void CopyTo(System.Array array, int index) 
		{
			System.Collections.IEnumerator enumerator = m_List.GetEnumerator();	
			while(enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}
		
		/// <summary>
		/// Converts a stored value to its public form. An existing OLAttachment is returned as is;
		/// anything else is cast to AttachmentData and given a new wrapper that shares that record.
		/// </summary>
		private static object Wrap(object o) 
		{
		    if (o is OLAttachment) return o;
		    return new OLAttachment((Asn1Codec.AttachmentData)o);
		}
		
		/// <summary>
		/// The inverse of Wrap: a raw record is returned as is, and an OLAttachment yields the
		/// record it wraps, so the store keeps holding records rather than wrappers.
		/// </summary>
		private static object Unwrap(object o) 
		{
		    if (o is Asn1Codec.AttachmentData) return o;
		    return ((OLAttachment) o).Unwrap();
		}

		/// <summary>
		/// Null stays null in both helpers, so null entries can be stored and read back without
		/// Wrap or Unwrap ever seeing them.
		/// </summary>
		private object WrapHelper(object o) 
		{
		    return o == null ? null : Wrap(o);
		}
		
		private object UnwrapHelper(object o) 
		{
		    return o == null ? null : Unwrap(o);
		}

		public int Count 
		{
		    get 
		    { 
		        return m_List.Count;
		    }
		}
		
		public bool IsSynchronized 
		{
		    get 
		    { 
		        return m_List.IsSynchronized;
		    }
		}
		
		public object SyncRoot 
		{
		    get 
		    { 
		        return m_List.SyncRoot;
		    }
		}
		
		/// <summary>
		/// Each incoming item is cloned before it is added, so the two lists never share a record.
		/// Because the read-only check is inside Add, a read-only target throws on the first item,
		/// while an empty source is accepted without any check.
		/// </summary>
		public void AddRange(OLAttachmentList coll) 
		{
		    foreach (OLAttachment item in coll) 
		    {
		        this.Add((OLAttachment) item.Clone());
		    }
		}
		
		public void Clear() 
		{
		    if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
		    m_List.Clear();
		}
		
        public bool IsFixedSize 
		{
		    get 
		    { 
		        return m_List.IsFixedSize;
		    }
		}

		/// <summary>
		/// Reports this wrapper's own flag, not the store's IsReadOnly.
		/// </summary>
		public bool IsReadOnly 
		{
		    get 
		    { 
		        return readOnly;
		    }
		}
		
        public void RemoveAt(int index) 
        {
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.RemoveAt(index);
        }
        
		/// <summary>
		/// Each get builds a new OLAttachment around the stored record, so two reads of list[0]
		/// give different objects that share one record; a set stores the unwrapped record in place
		/// of the old one.
		/// </summary>
		public OLAttachment this[int index]
		{
		    get 
		    { 
		        return (OLAttachment) WrapHelper(m_List[index]);
		    }
		    set
		    { 
		    	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
		    	m_List[index] = UnwrapHelper(value);
		    }
		}

		/// <summary>
		/// The non-generic enumeration uses Asn1Codec.TransformingEnumerator with the same Wrap
		/// function, so foreach over the IList view also yields OLAttachment objects.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() 
		{
		    return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(),
		            new Asn1Codec.WrapFunction(Wrap));
		}

		/// <summary>
		/// Produces a deep copy: each element is cloned through its own Clone and unwrapped into a
		/// fresh Asn1Codec.ObjectList. The copy has the same read-only flag, so a clone of a
		/// read-only list is also read-only, and its store is an ObjectList whatever the original
		/// store's type was.
		/// </summary>
		public object Clone() 
		{
		    Asn1Codec.ObjectList newList = new Asn1Codec.ObjectList();
		    for(int i = 0; i < Count; i++) {
		        newList.Add(UnwrapHelper(this[i].Clone()));
		    }
		    return new OLAttachmentList(newList, readOnly);
		}
  }
/// <summary>
/// Adapts a raw enumerator over stored records to IEnumerator&lt;OLAttachment&gt;, converting each
/// element only when Current is read.
/// </summary>
public class OLAttachmentEnumerator : System.Collections.Generic.IEnumerator<OLAttachment>, System.IDisposable, System.Collections.IEnumerator 
{
   /// <summary>
   /// Supplied by the list that creates the enumerator, so records are converted exactly as that
   /// list's indexer converts them.
   /// </summary>
   private Asn1Codec.WrapFunction Wrap;
   private System.Collections.IEnumerator m_Enumerator = null;

   internal OLAttachmentEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) 
   {
      m_Enumerator = enumerator;
      Wrap = wrap;
   }

   protected object WrapHelper(object o) 
   {
       return o == null ? null : Wrap(o);
   }

   /// <summary>
   /// Wrapping happens on every read, so reading Current twice at the same position gives two
   /// distinct objects that share one record.
   /// </summary>
   public OLAttachment Current 
   {
      get 
      {
         return (OLAttachment) WrapHelper(m_Enumerator.Current);
      }
   }

   object System.Collections.IEnumerator.Current 
   {
      get 
      {
         return WrapHelper(m_Enumerator.Current);
      }
   }

   /// <summary>
   /// Position is kept entirely by the inner enumerator; this type adds no state, so MoveNext and
   /// Reset behave exactly as the store's enumerator does.
   /// </summary>
   public bool MoveNext() 
   {
      return m_Enumerator.MoveNext();
   }

   public void Reset() 
   {
      m_Enumerator.Reset();
   }
   
   /// <summary>
   /// Only drops the reference to the inner enumerator; the inner enumerator itself is not
   /// disposed.
   /// </summary>
   public void Dispose()
   {
      m_Enumerator = null;
   }
}

  /// <summary>
  /// Public view of one category, backed by an Asn1Codec.FieldBag. ExpandableObjectConverter lets
  /// property grids expand it, and the DefaultValue attributes give designers an empty default for
  /// each property.
  /// </summary>
  [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
  public class OLCategory : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps
  {
    internal static int[] CachedIndexes;
    /// <summary>
    /// The single source of every property value. Dispose sets it to null, after which no property
    /// can be read.
    /// </summary>
    private Asn1Codec.FieldBag obj = null;
    /// <summary>
    /// A category created directly starts with an empty FieldBag, so it has no link to any list's
    /// record until it is added to one.
    /// </summary>
    public OLCategory() {
      obj = new Asn1Codec.FieldBag();
    }

    /// <summary>
    /// Wraps an existing record without copying it, so the list and this object see the same data.
    /// </summary>
    internal OLCategory(Asn1Codec.FieldBag obj) 
    {
      this.obj = obj;
    }

    /// <summary>
    /// Hands out the live record, not a copy; OLCategoryList stores and compares this exact object.
    /// </summary>
    internal Asn1Codec.FieldBag Unwrap() 
    {
      return obj;
    }

    /// <summary>
    /// Color is read from the record's primary field. An Asn1Codec.ErrorCodeException raised while
    /// reading is rethrown as CloudMailException, so callers see only the library's own exception
    /// type; DisplayName and Id below follow the same pattern with the secondary and tertiary
    /// fields.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute("")]     
    public string Color { 
      get {
        try {
          return obj.GetPrimary();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string DisplayName { 
      get {
        try {
          return obj.GetSecondary();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string Id { 
      get {
        try {
          return obj.GetTertiary();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }
    
    /// <summary>
    /// The record is disposed only if it implements IDisposable. The null check makes a second
    /// Dispose call harmless.
    /// </summary>
    public void Dispose() 
    {
      if (!(obj == null) && (object) obj is System.IDisposable) {
        ((System.IDisposable) (object) obj).Dispose();
      }
      obj = null;
    }

    /// <summary>
    /// The copy wraps obj.Clone(), so changes to the clone's record do not reach the original's
    /// record.
    /// </summary>
    public object Clone() 
    {
      return new OLCategory((Asn1Codec.FieldBag) obj.Clone());
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() 
    {
      if ((object) obj is Asn1Codec.IDescriptiveProps) {
        return ((Asn1Codec.IDescriptiveProps) (object) obj).GetDescriptiveProps();
      }
      return new string[] {};
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool GetShouldSerialize() 
    {
      if ((object) obj is Asn1Codec.IDescriptiveProps) {
        return ((Asn1Codec.IDescriptiveProps) (object) obj).GetShouldSerialize();
      }
      return false;
    }

  }

/// <summary>
/// Same design as OLAttachmentList, but over FieldBag records and OLCategory wrappers, so the same
/// sharing, null-passing and read-only rules apply.
/// </summary>
public sealed class OLCategoryList : System.ICloneable, System.Collections.Generic.IList<OLCategory>, System.Collections.Generic.ICollection<OLCategory>, System.Collections.Generic.IEnumerable<OLCategory>, System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable  {
        private System.Collections.IList m_List = null;
        private bool readOnly = false;
        internal OLCategoryList(System.Collections.IList list, bool readOnly) 
        {
            m_List = list;
            this.readOnly = readOnly;
        }
        
        public void Add(OLCategory value) 
        {        	
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.Add(UnwrapHelper(value));
        }
        
        public bool Contains(OLCategory value) 
        {
            return m_List.Contains(UnwrapHelper(value));
        }
        
        public int IndexOf(OLCategory value) 
        {
            return m_List.IndexOf(UnwrapHelper(value));
        }
        
        public void Insert(int index, OLCategory value) 
        {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.Insert(index, UnwrapHelper(value));
        }
        
        public bool Remove(OLCategory value) 
        {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            // The Contains call is needed for the bool result, because m_List.Remove reports
            // nothing.
            bool result = m_List.Contains(UnwrapHelper(value));
            m_List.Remove(UnwrapHelper(value));
            return result;
        }
        
        /// <summary>
        /// Stops silently at the end of the array; no error is raised when there are more items
        /// than free slots.
        /// </summary>
        public void CopyTo(OLCategory[] array, int index) 
        {
            System.Collections.IEnumerator enumerator = GetEnumerator();
            while(enumerator.MoveNext() && index < array.Length)
                array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        
        public System.Collections.Generic.IEnumerator<OLCategory> GetEnumerator() 
        {
            return new OLCategoryEnumerator(m_List.GetEnumerator(),
		            new Asn1Codec.WrapFunction(Wrap));
        }
        
		public int Add(object value) 
		{
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		object System.Collections.IList.this[int index] 
		{
		 	get 
		 	{
		 		return WrapHelper(m_List[index]);
		 	} 
		 	set 
		 	{
		 		if(readOnly)
		 			throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
        public void Remove(object value) 
        {
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        	m_List.Remove(UnwrapHelper(value));
        }
		
		public void CopyTo(System.Array array, int index) 
		{
			System.Collections.IEnumerator enumerator = m_List.GetEnumerator();	
			while(enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}
		
		/// <summary>
		/// A stored value that is already an OLCategory is returned unchanged; otherwise it must be
		/// a FieldBag, or the cast throws InvalidCastException.
		/// </summary>
		private static object Wrap(object o) 
		{
		    if (o is OLCategory) return o;
		    return new OLCategory((Asn1Codec.FieldBag)o);
		}
		
		/// <summary>
		/// Accepts either a FieldBag, which is returned as is, or an OLCategory, whose backing
		/// record is returned.
		/// </summary>
		private static object Unwrap(object o) 
		{
		    if (o is Asn1Codec.FieldBag) return o;
		    return ((OLCategory) o).Unwrap();
		}

		private object WrapHelper(object o) 
		{
		    return o == null ? null : Wrap(o);
		}
		
		private object UnwrapHelper(object o) 
		{
		    return o == null ? null : Unwrap(o);
		}

		public int Count 
		{
		    get 
		    { 
		        return m_List.Count;
		    }
		}
		
		public bool IsSynchronized 
		{
		    get 
		    { 
		        return m_List.IsSynchronized;
		    }
		}
		
		public object SyncRoot 
		{
		    get 
		    { 
		        return m_List.SyncRoot;
		    }
		}
		
		/// <summary>
		/// The items are added as clones, so later changes to either list's categories do not
		/// affect the other list.
		/// </summary>
		public void AddRange(OLCategoryList coll) 
		{
		    foreach (OLCategory item in coll) 
		    {
		        this.Add((OLCategory) item.Clone());
		    }
		}
		
		public void Clear() 
		{
		    if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
		    m_List.Clear();
		}
		
        public bool IsFixedSize 
		{
		    get 
		    { 
		        return m_List.IsFixedSize;
		    }
		}

		public bool IsReadOnly 
		{
		    get 
		    { 
		        return readOnly;
		    }
		}
		
        public void RemoveAt(int index) 
        {
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.RemoveAt(index);
        }
        
		/// <summary>
		/// A set on a read-only list throws before the stored record is replaced.
		/// </summary>
		public OLCategory this[int index]
		{
		    get 
		    { 
		        return (OLCategory) WrapHelper(m_List[index]);
		    }
		    set
		    { 
		    	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
		    	m_List[index] = UnwrapHelper(value);
		    }
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() 
		{
		    return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(),
		            new Asn1Codec.WrapFunction(Wrap));
		}

		/// <summary>
		/// Each category is cloned before it is unwrapped, so the new list owns independent
		/// FieldBag records and keeps this list's read-only flag.
		/// </summary>
		public object Clone() 
		{
		    Asn1Codec.ObjectList newList = new Asn1Codec.ObjectList();
		    for(int i = 0; i < Count; i++) {
		        newList.Add(UnwrapHelper(this[i].Clone()));
		    }
		    return new OLCategoryList(newList, readOnly);
		}
  }
/// <summary>
/// Same lazy wrapping as OLAttachmentEnumerator, but typed for categories.
/// </summary>
public class OLCategoryEnumerator : System.Collections.Generic.IEnumerator<OLCategory>, System.IDisposable, System.Collections.IEnumerator 
{
   private Asn1Codec.WrapFunction Wrap;
   private System.Collections.IEnumerator m_Enumerator = null;

   internal OLCategoryEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) 
   {
      m_Enumerator = enumerator;
      Wrap = wrap;
   }

   protected object WrapHelper(object o) 
   {
       return o == null ? null : Wrap(o);
   }

   public OLCategory Current 
   {
      get 
      {
         return (OLCategory) WrapHelper(m_Enumerator.Current);
      }
   }

   object System.Collections.IEnumerator.Current 
   {
      get 
      {
         return WrapHelper(m_Enumerator.Current);
      }
   }

   public bool MoveNext() 
   {
      return m_Enumerator.MoveNext();
   }

   public void Reset() 
   {
      m_Enumerator.Reset();
   }
   
   /// <summary>
   /// Leaves the inner enumerator undisposed and only releases the reference to it.
   /// </summary>
   public void Dispose()
   {
      m_Enumerator = null;
   }
}

  /// <summary>
  /// Public view of one mail folder, backed by an Asn1Codec.ItemInfo record. Each property maps to
  /// one ItemInfo getter, and each getter turns ErrorCodeException into CloudMailException.
  /// </summary>
  [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
  public class OLFolder : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps
  {
    /// <summary>
    /// Shared with whichever list or caller built this wrapper; Unwrap returns this same instance.
    /// </summary>
    private Asn1Codec.ItemInfo obj = null;
    /// <summary>
    /// Starts from an empty ItemInfo, so every property reports whatever an empty record holds.
    /// </summary>
    public OLFolder() {
      obj = new Asn1Codec.ItemInfo();
    }

    internal OLFolder(Asn1Codec.ItemInfo obj) 
    {
      this.obj = obj;
    }

    internal Asn1Codec.ItemInfo Unwrap() 
    {
      return obj;
    }

    /// <summary>
    /// The three int properties, ChildFolderCount, TotalItemCount and UnreadItemCount, come from
    /// GetSequence, GetRevision and GetPriority, and designers show 0 as their default.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute(0)]     
    public int ChildFolderCount { 
      get {
        try {
          return obj.GetSequence();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    /// <summary>
    /// Returned as one string from the record's GetTitle, not as a collection.
    /// </summary>
    [System.ComponentModel.DefaultValueAttribute("")]     
    public string ChildFolders { 
      get {
        try {
          return obj.GetTitle();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string DisplayName { 
      get {
        try {
          return obj.GetLocation();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string Id { 
      get {
        try {
          return obj.GetDescription();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string MessageRules { 
      get {
        try {
          return obj.GetTag();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string Messages { 
      get {
        try {
          return obj.GetLabel();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string MultiValueExtendedProperties { 
      get {
        try {
          return obj.GetCode();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string ParentFolderId { 
      get {
        try {
          return obj.GetSummary();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute("")]     
    public string SingleValueExtendedProperties { 
      get {
        try {
          return obj.GetOrigin();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute(0)]     
    public int TotalItemCount { 
      get {
        try {
          return obj.GetRevision();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    [System.ComponentModel.DefaultValueAttribute(0)]     
    public int UnreadItemCount { 
      get {
        try {
          return obj.GetPriority();
        } catch (Asn1Codec.ErrorCodeException ex) {			
        throw new CloudMailException(ex);
        }
      }
    }

    /// <summary>
    /// After disposal obj is null, so later property reads or Clone calls cannot reach a record.
    /// </summary>
    public void Dispose() 
    {
      if (!(obj == null) && (object) obj is System.IDisposable) {
        ((System.IDisposable) (object) obj).Dispose();
      }
      obj = null;
    }

    /// <summary>
    /// Clones the ItemInfo record so the copy can be changed or disposed on its own.
    /// </summary>
    public object Clone() 
    {
      return new OLFolder((Asn1Codec.ItemInfo) obj.Clone());
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() 
    {
      if ((object) obj is Asn1Codec.IDescriptiveProps) {
        return ((Asn1Codec.IDescriptiveProps) (object) obj).GetDescriptiveProps();
      }
      return new string[] {};
    }

    /// <summary>
    /// Returns false unless the record implements IDescriptiveProps.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool GetShouldSerialize() 
    {
      if ((object) obj is Asn1Codec.IDescriptiveProps) {
        return ((Asn1Codec.IDescriptiveProps) (object) obj).GetShouldSerialize();
      }
      return false;
    }

  }

/// <summary>
/// Same wrapper pattern over ItemInfo records, exposing them as OLFolder objects through both list
/// interfaces.
/// </summary>
public sealed class OLFolderList : System.ICloneable, System.Collections.Generic.IList<OLFolder>, System.Collections.Generic.ICollection<OLFolder>, System.Collections.Generic.IEnumerable<OLFolder>, System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable  {
        private System.Collections.IList m_List = null;
        private bool readOnly = false;
        internal OLFolderList(System.Collections.IList list, bool readOnly) 
        {
            m_List = list;
            this.readOnly = readOnly;
        }
        
        public void Add(OLFolder value) 
        {        	
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.Add(UnwrapHelper(value));
        }
        
        public bool Contains(OLFolder value) 
        {
            return m_List.Contains(UnwrapHelper(value));
        }
        
        public int IndexOf(OLFolder value) 
        {
            return m_List.IndexOf(UnwrapHelper(value));
        }
        
        public void Insert(int index, OLFolder value) 
        {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.Insert(index, UnwrapHelper(value));
        }
        
        /// <summary>
        /// Returns false for a folder that is not stored, but the read-only check still runs first,
        /// so a read-only list throws even then.
        /// </summary>
        public bool Remove(OLFolder value) 
        {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            bool result = m_List.Contains(UnwrapHelper(value));
            m_List.Remove(UnwrapHelper(value));
            return result;
        }
        
        public void CopyTo(OLFolder[] array, int index) 
        {
            System.Collections.IEnumerator enumerator = GetEnumerator();
            while(enumerator.MoveNext() && index < array.Length)
                array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        
        /// <summary>
        /// The enumerator converts records lazily, so building it costs nothing per item until
        /// MoveNext and Current are used.
        /// </summary>
        public System.Collections.Generic.IEnumerator<OLFolder> GetEnumerator() 
        {
            return new OLFolderEnumerator(m_List.GetEnumerator(),
		            new Asn1Codec.WrapFunction(Wrap));
        }
        
		public int Add(object value) 
		{
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
			if(readOnly)
				throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		object System.Collections.IList.this[int index] 
		{
		 	get 
		 	{
		 		return WrapHelper(m_List[index]);
		 	} 
		 	set 
		 	{
		 		if(readOnly)
		 			throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
        public void Remove(object value) 
        {
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        	m_List.Remove(UnwrapHelper(value));
        }
		
		public void CopyTo(System.Array array, int index) 
		{
			System.Collections.IEnumerator enumerator = m_List.GetEnumerator();	
			while(enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}
		
		/// <summary>
		/// Existing OLFolder objects pass through unchanged, which lets a store that already holds
		/// wrappers be enumerated without wrapping twice.
		/// </summary>
		private static object Wrap(object o) 
		{
		    if (o is OLFolder) return o;
		    return new OLFolder((Asn1Codec.ItemInfo)o);
		}
		
		/// <summary>
		/// Returns the wrapped ItemInfo so the store keeps holding records.
		/// </summary>
		private static object Unwrap(object o) 
		{
		    if (o is Asn1Codec.ItemInfo) return o;
		    return ((OLFolder) o).Unwrap();
		}

		private object WrapHelper(object o) 
		{
		    return o == null ? null : Wrap(o);
		}
		
		private object UnwrapHelper(object o) 
		{
		    return o == null ? null : Unwrap(o);
		}

		public int Count 
		{
		    get 
		    { 
		        return m_List.Count;
		    }
		}
		
		public bool IsSynchronized 
		{
		    get 
		    { 
		        return m_List.IsSynchronized;
		    }
		}
		
		public object SyncRoot 
		{
		    get 
		    { 
		        return m_List.SyncRoot;
		    }
		}
		
		/// <summary>
		/// Copies each folder record through Clone before adding, so the two lists do not share any
		/// folder record.
		/// </summary>
		public void AddRange(OLFolderList coll) 
		{
		    foreach (OLFolder item in coll) 
		    {
		        this.Add((OLFolder) item.Clone());
		    }
		}
		
		public void Clear() 
		{
		    if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
		    m_List.Clear();
		}
		
        public bool IsFixedSize 
		{
		    get 
		    { 
		        return m_List.IsFixedSize;
		    }
		}

		public bool IsReadOnly 
		{
		    get 
		    { 
		        return readOnly;
		    }
		}
		
        public void RemoveAt(int index) 
        {
        	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List.RemoveAt(index);
        }
        
		/// <summary>
		/// Every get creates a new OLFolder around the stored ItemInfo, so reference comparisons
		/// between two reads fail while IndexOf and Contains still match through the shared record.
		/// </summary>
		public OLFolder this[int index]
		{
		    get 
		    { 
		        return (OLFolder) WrapHelper(m_List[index]);
		    }
		    set
		    { 
		    	if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
		    	m_List[index] = UnwrapHelper(value);
		    }
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() 
		{
		    return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(),
		            new Asn1Codec.WrapFunction(Wrap));
		}

		/// <summary>
		/// Builds an ObjectList of cloned ItemInfo records; the clone has the same count, order and
		/// read-only flag as the original.
		/// </summary>
		public object Clone() 
		{
		    Asn1Codec.ObjectList newList = new Asn1Codec.ObjectList();
		    for(int i = 0; i < Count; i++) {
		        newList.Add(UnwrapHelper(this[i].Clone()));
		    }
		    return new OLFolderList(newList, readOnly);
		}
  }
/// <summary>
/// Typed folder enumerator; Current wraps the inner enumerator's current record on each access.
/// </summary>
public class OLFolderEnumerator : System.Collections.Generic.IEnumerator<OLFolder>, System.IDisposable, System.Collections.IEnumerator 
{
   private Asn1Codec.WrapFunction Wrap;
   private System.Collections.IEnumerator m_Enumerator = null;

   internal OLFolderEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) 
   {
      m_Enumerator = enumerator;
      Wrap = wrap;
   }

   protected object WrapHelper(object o) 
   {
       return o == null ? null : Wrap(o);
   }

   public OLFolder Current 
   {
      get 
      {
         return (OLFolder) WrapHelper(m_Enumerator.Current);
      }
   }

   object System.Collections.IEnumerator.Current 
   {
      get 
      {
         return WrapHelper(m_Enumerator.Current);
      }
   }

   public bool MoveNext() 
   {
      return m_Enumerator.MoveNext();
   }

   public void Reset() 
   {
      m_Enumerator.Reset();
   }
   
   /// <summary>
   /// Only the reference is cleared; the inner enumerator is not disposed.
   /// </summary>
   public void Dispose()
   {
      m_Enumerator = null;
   }
}

}
