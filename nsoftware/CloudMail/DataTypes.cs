/*
 * Defines the public data objects for images embedded in HTML messages, message recipients, proxy
 * settings and Amazon SES quota figures, plus typed list and enumerator wrappers for the first
 * three. Each data class holds one native Asn1Codec object and forwards every property get and set
 * to it, rethrowing any Asn1Codec.ErrorCodeException as a CloudMailException. The lists store the
 * native objects themselves, unwrapping on the way in and building a fresh wrapper on each read.
 * Because a wrapper and its list slot point at the same native object, edits made through a
 * wrapper read from a list reach that list entry.
 */
namespace nsoftware.CloudMail {
	/// <summary>
	///   The HTMLImage object is used to provide information about an image embedded in an HTML message.
	/// </summary>
	/// <remarks>
	///   Images are specified by file name or by the DataB/Data properties, and each image has a content id (Id).
	/// </remarks>
	[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class HTMLImage : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps {
		
		/// <summary>
		/// The native object that holds all of this image's state. It is null only after Dispose,
		/// and from then on every property, SetData and Clone call would dereference null.
		/// </summary>
		private Asn1Codec.NativeImage obj = null;
		
		/// <summary>
		/// Starts with an empty native image, whose defaults are whatever the native type supplies.
		/// </summary>
		public HTMLImage() {
			obj = new Asn1Codec.NativeImage();
		}
		
		/// <summary>
		/// Builds the native image from a path or URL, the same value that File later returns.
		/// </summary>
		public HTMLImage(string file) {
			obj = new Asn1Codec.NativeImage(file);
		}
		
		/// <summary>
		/// Wraps an existing native image without copying it, so the list wrapper and this object
		/// share one state; a change through either is seen by both.
		/// </summary>
		internal HTMLImage(Asn1Codec.NativeImage obj) {
			this.obj = obj;
		}
		
		/// <summary>
		/// Hands out the native object itself rather than a copy, which lets HTMLImageList store it
		/// directly and compare entries by their native objects.
		/// </summary>
		internal Asn1Codec.NativeImage Unwrap() {
			return obj;
		}
		
		/// <summary>
		///   Retrieves the file contents of the HTML image.
		/// </summary>
		public byte[] DataB {
			// Returns whatever the native GetData gives back; no copy is made here.
			get {
				try {
					return obj.GetData();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					// The native object gets a clone of the caller's array, so editing that array
					// after the assignment leaves the array handed over unchanged; a null value is
					// passed on as null.
					obj.SetData(value != null ? (byte[])value.Clone() : null);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Retrieves the file contents of the HTML image.
		/// </summary>
		public string Data {
			get {
				try {
					// Decodes the stored bytes with the native object's own encoding; the setter
					// below encodes with that same encoding, so a string set and then read goes
					// through GetBytes and GetString under one encoding.
					return Asn1Codec.EncodingConverter.GetString(obj.GetData(), obj.GetEncoding());
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetData(Asn1Codec.EncodingConverter.GetBytes(value, obj.GetEncoding()));
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Sets the HTMLImage's file contents with the given data.
		/// </summary>
		/// <param name="data"> The bytes containing the file contents. </param>
		/// <param name="offset"> An offset into the data at which to begin copying. </param>
		/// <param name="length"> The number of bytes to copy. </param>
		public void SetData(byte[] data, int offset, int length) {
			// Unlike the DataB setter, this passes the caller's array with no clone, and any
			// checking of offset and length against the array size is left to the native SetData.
			// For example, data of 10 bytes with offset 2 and length 5 asks for bytes 2 through 6.
			try {
				obj.SetData(data, offset, length);
			}
			catch(Asn1Codec.ErrorCodeException ex) {
				throw new CloudMailException(ex);
			}
		}

		/// <summary>
		///   Path or URL to the file containing the image for embedding.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string File {
			get {
				try {
					return obj.GetFile();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					// Passes the value straight on; whether File and the Data bytes affect each
					// other is decided inside the native object.
					obj.SetFile(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   ID of the content (file) of the image.
		/// </summary>
		/// <remarks>
		///   When embedding an HTML file with images, the HTML content contains references to the images, in the form of &lt;img 
		///   src="cid:(content id)"/&gt;.
		/// </remarks>
		[System.ComponentModel.DefaultValue("")]
		public string Id {
			get {
				try {
					// This is the content id that an img tag in the HTML body refers to through
					// its cid: reference.
					return obj.GetId();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetId(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   MIME type of the image.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string ImageType {
			get {
				try {
					// Passes the MIME type through unchanged, with no check of its form here.
					return obj.GetImageType();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetImageType(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		
		/// <summary>
		/// Disposes the native object only when it implements IDisposable, then drops the reference
		/// either way; calling Dispose twice is harmless because the second call finds obj null.
		/// </summary>
		public void Dispose() {
			if (!(obj == null) && obj is System.IDisposable) {
				((System.IDisposable)((object)obj)).Dispose();
			}
			obj = null;
		}

		/// <summary>
		/// Deep copy: the native object is cloned and wrapped anew, so the copy and the original
		/// change independently.
		/// </summary>
		public object Clone() {
			return new HTMLImage((Asn1Codec.NativeImage)obj.Clone());
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			// Returns an empty array when the native object does not implement IDescriptiveProps.
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetDescriptiveProps();
			}
			else return new string[0]{};
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			// Reports false when the native object does not implement IDescriptiveProps.
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetShouldSerialize();
			}
			else return false;
		}
	}

	/// <summary>
	/// Typed view over a list of native images. Writes unwrap HTMLImage values to their native
	/// objects, reads wrap native objects back into HTMLImage, and every mutating member throws
	/// NotSupportedException when the view was built read-only.
	/// </summary>
	public sealed class HTMLImageList : System.ICloneable, System.Collections.Generic.IList<HTMLImage>, System.Collections.Generic.ICollection<HTMLImage>, System.Collections.Generic.IEnumerable<HTMLImage>, System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable {
		/// <summary>
		/// Holds native objects, not HTMLImage wrappers; it is shared with whoever built this view
		/// and is not copied.
		/// </summary>
		private System.Collections.IList m_List = null;
		/// <summary>
		/// Fixed at construction; it is checked by this class alone, apart from whatever m_List
		/// itself allows.
		/// </summary>
		private bool readOnly = false;
		
		/// <summary>
		/// Uses the caller's list as the backing store, so changes made here appear in that list
		/// and the reverse.
		/// </summary>
		internal HTMLImageList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		
		/// <summary>
		/// Stores the native object inside value, so a later change through value also changes the
		/// stored entry. A null value is stored as null.
		/// </summary>
		public void Add(HTMLImage value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}
		
		/// <summary>
		/// Matching is done on native objects, so two different wrappers around the same native
		/// image both count as contained.
		/// </summary>
		public bool Contains(HTMLImage value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		
		public int IndexOf(HTMLImage value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		
		public void Insert(int index, HTMLImage value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		
		/// <summary>
		/// Contains is checked before removing so the return value says whether a matching entry
		/// was present, as ICollection requires; the non-generic IList.Remove gives no such result.
		/// </summary>
		public bool Remove(HTMLImage value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			bool contains = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return contains;
		}
		
		/// <summary>
		/// Stops quietly when the array is full rather than throwing. With four items, an array of
		/// length 3 and index 1, items 0 and 1 land in slots 1 and 2 and the rest are skipped. The
		/// enumerator already yields wrappers, and WrapHelper returns those unchanged.
		/// </summary>
		public void CopyTo(HTMLImage[] array, int index) {
			System.Collections.IEnumerator e = GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}
		
		public System.Collections.Generic.IEnumerator<HTMLImage> GetEnumerator() {
			// The enumerator gets the static Wrap as its converter, so each Current read turns the
			// native entry into a new HTMLImage.
			return new HTMLImageEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		
		/// <summary>
		/// Non-generic add for IList callers; it accepts a native image or an HTMLImage, since
		/// Unwrap takes either, and returns the index m_List reports.
		/// </summary>
		public int Add(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			return m_List.Add(UnwrapHelper(value));
		}
		
		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		
		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		
		public void Insert(int index, object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		
		/// <summary>
		/// Explicit IList indexer, so non-generic callers also receive wrappers and may store
		/// either wrappers or native objects.
		/// </summary>
		object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
		public void Remove(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}
		
		/// <summary>
		/// Reads m_List directly and wraps each entry, with the same stop-when-full rule as the
		/// typed CopyTo.
		/// </summary>
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}
		
		/// <summary>
		/// Returns an HTMLImage unchanged so that wrapping twice is harmless; anything else is cast
		/// to the native type, and an object of any other type makes that cast throw
		/// InvalidCastException.
		/// </summary>
		private static object Wrap(object o) {
			if (o is HTMLImage) return o;
			else return new HTMLImage((Asn1Codec.NativeImage)o);
		}
		
		/// <summary>
		/// The reverse of Wrap: a native image passes through, and anything that is not an
		/// HTMLImage fails the cast.
		/// </summary>
		private static object Unwrap(object o) {
			if (o is Asn1Codec.NativeImage) return o;
			else return ((HTMLImage)o).Unwrap();
		}
		
		/// <summary>
		/// Keeps null entries null instead of letting Wrap build a wrapper around nothing.
		/// </summary>
		private object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		
		/// <summary>
		/// Lets null reach m_List as null, so Add(null) stores a null entry rather than throwing
		/// here.
		/// </summary>
		private object UnwrapHelper(object o) {
			return o == null ? null : Unwrap(o);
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
		
		/// <summary>
		/// Each incoming image is cloned before it is added, so this list and coll end up with
		/// separate native objects. Add is used, so a read-only target throws on the first item.
		/// </summary>
		public void AddRange(HTMLImageList coll) {
			foreach (HTMLImage value in coll) {
				Add((HTMLImage)value.Clone());
			}
		}
		
		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}
		
		public bool IsFixedSize {
			get {
				return m_List.IsFixedSize;
			}
		}
		
		/// <summary>
		/// Reports the flag set at construction, not m_List's own IsReadOnly.
		/// </summary>
		public bool IsReadOnly {
			get {
				return readOnly;
			}
		}
		
		public void RemoveAt(int index) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}
		
		/// <summary>
		/// Every get builds a new wrapper, so two reads of the same index are different objects
		/// that share one native image; changes through either one reach the list entry.
		/// </summary>
		public HTMLImage this[int index] {
			get {
				return (HTMLImage)WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
		/// <summary>
		/// Non-generic enumeration uses the codec's TransformingEnumerator with the same Wrap,
		/// giving the same wrappers as the typed enumerator.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		
		/// <summary>
		/// Deep copy into a new ObjectList: each entry is read as a wrapper and cloned, and the
		/// read-only flag carries over. A null entry would make this[idx].Clone() throw.
		/// </summary>
		public object Clone() {
			System.Collections.IList newList = new Asn1Codec.ObjectList();
			for (int idx = 0; idx < Count; idx++) {
				newList.Add(this[idx].Clone());
			}
			return new HTMLImageList(newList, readOnly);
		}
	}
	
	/// <summary>
	/// Adapts a non-generic enumerator over native images into a typed one, converting each element
	/// with the supplied wrap function at the moment it is read.
	/// </summary>
	public class HTMLImageEnumerator: System.Collections.Generic.IEnumerator<HTMLImage> {				
		private System.Collections.IEnumerator m_Enumerator = null;
		private Asn1Codec.WrapFunction Wrap;
		
		internal HTMLImageEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
			m_Enumerator = enumerator;
			this.Wrap = wrap;
		}
		
		/// <summary>
		/// Null elements stay null, and all other elements go through the wrap delegate given at
		/// construction.
		/// </summary>
		protected object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		
		public HTMLImage Current {
			get {
				return (HTMLImage)WrapHelper(m_Enumerator.Current);
			}
		}
		
		object System.Collections.IEnumerator.Current {
			get {
				return WrapHelper(m_Enumerator.Current);
			}
		}
		
		/// <summary>
		/// Movement and position belong entirely to the inner enumerator, so changing the list
		/// while enumerating behaves as that enumerator does.
		/// </summary>
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}
		
		public void Reset() {
			m_Enumerator.Reset();
		}
		
		/// <summary>
		/// Only drops the inner enumerator without disposing it; any later MoveNext, Reset or
		/// Current call dereferences null.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}

	/// <summary>
	///   The MessageRecipient object is used to store information about a recipient of a message.
	/// </summary>
	[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class MessageRecipient : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps {
		
		/// <summary>
		/// The native address object behind this recipient; it is shared with a list when the
		/// recipient was read from one, and null after Dispose.
		/// </summary>
		private Asn1Codec.MailboxAddress obj = null;
		
		public MessageRecipient() {
			obj = new Asn1Codec.MailboxAddress();
		}
		
		public MessageRecipient(string address) {
			obj = new Asn1Codec.MailboxAddress(address);
		}
		
		/// <summary>
		/// recipientType is the integer form of EmailRecipientTypes, the same value that
		/// RecipientType later returns through the native rank.
		/// </summary>
		public MessageRecipient(string address, int recipientType) {
			obj = new Asn1Codec.MailboxAddress(address, recipientType);
		}
		
		/// <summary>
		/// Wraps an existing native address without copying, so this recipient and its list entry
		/// share state.
		/// </summary>
		internal MessageRecipient(Asn1Codec.MailboxAddress obj) {
			this.obj = obj;
		}
		
		internal Asn1Codec.MailboxAddress Unwrap() {
			return obj;
		}
		
		/// <summary>
		///   The email address of the recipient.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string Address {
			get {
				try {
					return obj.GetAddress();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetAddress(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Name of the recipient.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string Name {
			get {
				try {
					// Name is kept as the native display name, so it maps onto GetDisplayName and
					// SetDisplayName.
					return obj.GetDisplayName();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetDisplayName(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Holds the options that were supplied for this item.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string Options {
			get {
				try {
					// Options is kept in the native comment field.
					return obj.GetComment();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetComment(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   The recipient type of the MessageRecipient.
		/// </summary>
		[System.ComponentModel.DefaultValue(EmailRecipientTypes.rtTo)]
		public EmailRecipientTypes RecipientType {
			get {
				try {
					// RecipientType is the native rank cast to the enum. A C# enum cast does no
					// range check, so a rank with no named member still comes back as that number.
					return (EmailRecipientTypes)obj.GetRank();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetRank((int)value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		
		/// <summary>
		/// Disposes the native address only if it is IDisposable, then clears the reference; a
		/// second call does nothing.
		/// </summary>
		public void Dispose() {
			if (!(obj == null) && obj is System.IDisposable) {
				((System.IDisposable)((object)obj)).Dispose();
			}
			obj = null;
		}

		/// <summary>
		/// Clones the native address, so the new recipient shares no state with this one.
		/// </summary>
		public object Clone() {
			return new MessageRecipient((Asn1Codec.MailboxAddress)obj.Clone());
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetDescriptiveProps();
			}
			else return new string[0]{};
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetShouldSerialize();
			}
			else return false;
		}
	}

	/// <summary>
	/// Typed view over a list of native addresses, working like HTMLImageList: values are unwrapped
	/// on write and wrapped anew on each read, and a read-only view rejects every change with
	/// NotSupportedException.
	/// </summary>
	public sealed class MessageRecipientList : System.ICloneable, System.Collections.Generic.IList<MessageRecipient>, System.Collections.Generic.ICollection<MessageRecipient>, System.Collections.Generic.IEnumerable<MessageRecipient>, System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable {
		private System.Collections.IList m_List = null;
		private bool readOnly = false;
		
		/// <summary>
		/// The given list becomes the backing store by reference; it is not copied.
		/// </summary>
		internal MessageRecipientList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		
		public void Add(MessageRecipient value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}
		
		public bool Contains(MessageRecipient value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		
		public int IndexOf(MessageRecipient value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		
		public void Insert(int index, MessageRecipient value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		
		/// <summary>
		/// Checks membership first so it can report whether anything matched, then lets m_List
		/// remove the native entry.
		/// </summary>
		public bool Remove(MessageRecipient value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			bool contains = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return contains;
		}
		
		/// <summary>
		/// Copies until the list or the array runs out, with no exception when the array is too
		/// short. With three recipients, an array of length 2 and index 0, only the first two are
		/// copied.
		/// </summary>
		public void CopyTo(MessageRecipient[] array, int index) {
			System.Collections.IEnumerator e = GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}
		
		public System.Collections.Generic.IEnumerator<MessageRecipient> GetEnumerator() {
			return new MessageRecipientEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		
		public int Add(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			return m_List.Add(UnwrapHelper(value));
		}
		
		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		
		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		
		public void Insert(int index, object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		
		object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
		public void Remove(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}
		
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}
		
		/// <summary>
		/// Leaves a MessageRecipient as it is so that double wrapping is a no-op; any other object
		/// must be a native address or the cast throws.
		/// </summary>
		private static object Wrap(object o) {
			if (o is MessageRecipient) return o;
			else return new MessageRecipient((Asn1Codec.MailboxAddress)o);
		}
		
		/// <summary>
		/// Accepts either form, which lets the IList overloads take native addresses or wrappers
		/// alike.
		/// </summary>
		private static object Unwrap(object o) {
			if (o is Asn1Codec.MailboxAddress) return o;
			else return ((MessageRecipient)o).Unwrap();
		}
		
		private object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		
		private object UnwrapHelper(object o) {
			return o == null ? null : Unwrap(o);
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
		
		/// <summary>
		/// Adds clones rather than the originals, so the two lists never share native addresses.
		/// </summary>
		public void AddRange(MessageRecipientList coll) {
			foreach (MessageRecipient value in coll) {
				Add((MessageRecipient)value.Clone());
			}
		}
		
		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}
		
		/// <summary>
		/// Each get returns a new wrapper over the stored native address, so edits through it
		/// change the list entry.
		/// </summary>
		public MessageRecipient this[int index] {
			get {
				return (MessageRecipient)WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		
		/// <summary>
		/// Deep copy that keeps the read-only flag; each native address is cloned through its
		/// wrapper.
		/// </summary>
		public object Clone() {
			System.Collections.IList newList = new Asn1Codec.ObjectList();
			for (int idx = 0; idx < Count; idx++) {
				newList.Add(this[idx].Clone());
			}
			return new MessageRecipientList(newList, readOnly);
		}
	}
	
	/// <summary>
	/// Typed enumerator over native addresses, wrapping each element when Current is read, so every
	/// read of Current gives a new wrapper.
	/// </summary>
	public class MessageRecipientEnumerator: System.Collections.Generic.IEnumerator<MessageRecipient> {				
		private System.Collections.IEnumerator m_Enumerator = null;
		private Asn1Codec.WrapFunction Wrap;
		
		internal MessageRecipientEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
			m_Enumerator = enumerator;
			this.Wrap = wrap;
		}
		
		protected object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		
		public MessageRecipient Current {
			get {
				return (MessageRecipient)WrapHelper(m_Enumerator.Current);
			}
		}
		
		object System.Collections.IEnumerator.Current {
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
		
		/// <summary>
		/// Releases only this object's reference to the inner enumerator without disposing it.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}

	/// <summary>
	///   The Proxy object is used to store information about the proxy settings for a component.
	/// </summary>
	[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class Proxy : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps {
		
		/// <summary>
		/// The native proxy settings object behind all of the properties below; it is shared with a
		/// ProxyList entry when read from one, and null after Dispose.
		/// </summary>
		private Asn1Codec.ProxyAuthentication obj = null;
		
		public Proxy() {
			obj = new Asn1Codec.ProxyAuthentication();
		}
		
		/// <summary>
		/// Sets only the server and port; the authentication fields keep the native defaults.
		/// </summary>
		public Proxy(string server, int port) {
			obj = new Asn1Codec.ProxyAuthentication(server, port);
		}
		
		/// <summary>
		/// Also sets the credentials that the AuthScheme value is used with.
		/// </summary>
		public Proxy(string server, int port, string user, string password) {
			obj = new Asn1Codec.ProxyAuthentication(server, port, user, password);
		}
		
		internal Proxy(Asn1Codec.ProxyAuthentication obj) {
			this.obj = obj;
		}
		
		internal Asn1Codec.ProxyAuthentication Unwrap() {
			return obj;
		}
		
		/// <summary>
		///   The authorization scheme used when connecting to the server.
		/// </summary>
		/// <remarks>
		///   Defines the authorization scheme to use to authenticate. By default, this property is 
		///   set to authBasic.
		/// </remarks>
		[System.ComponentModel.DefaultValue(ProxyAuthSchemes.authBasic)]
		public ProxyAuthSchemes AuthScheme {
			get {
				try {
					// AuthScheme is the native scheme number cast to ProxyAuthSchemes, with no
					// check that the number names a member.
					return (ProxyAuthSchemes)obj.GetScheme();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetScheme((int)value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Indicates whether to use the local system proxy settings.
		/// </summary>
		[System.ComponentModel.DefaultValue(false)]
		public bool AutoDetect {
			get {
				try {
					// AutoDetect is kept in the native persistent flag, so it maps onto
					// IsPersistent and SetPersistent.
					return obj.IsPersistent();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetPersistent(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   A password if authentication is being used.
		/// </summary>
		/// <remarks>
		///   This is the password to be used if authentication is being used. AuthScheme 
		///   determines the type of authentication to use.
		/// </remarks>
		[System.ComponentModel.DefaultValue("")]
		public string Password {
			get {
				try {
					return obj.GetPassword();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetPassword(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   The TCP port for the Server.
		/// </summary>
		/// <remarks>
		///   This property specifies the TCP port for the Server.
		/// </remarks>
		[System.ComponentModel.DefaultValue(80)]
		public int Port {
			get {
				try {
					// Passes the value through with no range check here; any port validation
					// happens in the native SetPort.
					return obj.GetPort();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetPort(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Name or IP address of a Proxy to be used.
		/// </summary>
		/// <remarks>
		///   Set this property to the host name or IP address of a proxy if you wish to use one.
		/// </remarks>
		[System.ComponentModel.DefaultValue("")]
		public string Server {
			get {
				try {
					// Server is kept as the native host value.
					return obj.GetHost();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetHost(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   When to initiate an implicit SSL connection over the proxy.
		/// </summary>
		[System.ComponentModel.DefaultValue(ProxySSLTypes.psAutomatic)]
		public ProxySSLTypes SSL {
			get {
				try {
					// The SSL mode is stored as the native flags integer and cast back to
					// ProxySSLTypes on read.
					return (ProxySSLTypes)obj.GetFlags();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetFlags((int)value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   A user name if authentication is being used.
		/// </summary>
		/// <remarks>
		///   This is the user name to be used if authentication is being used. AuthScheme determines 
		///   the type of authentication to use.
		/// </remarks>
		[System.ComponentModel.DefaultValue("")]
		public string User {
			get {
				try {
					// User is kept as the native user name.
					return obj.GetUserName();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetUserName(value);
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		
		/// <summary>
		/// Disposes the native settings only if they are IDisposable, then drops the reference.
		/// </summary>
		public void Dispose() {
			if (!(obj == null) && obj is System.IDisposable) {
				((System.IDisposable)((object)obj)).Dispose();
			}
			obj = null;
		}

		/// <summary>
		/// The clone gets its own copy of the native settings, credentials included.
		/// </summary>
		public object Clone() {
			return new Proxy((Asn1Codec.ProxyAuthentication)obj.Clone());
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetDescriptiveProps();
			}
			else return new string[0]{};
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetShouldSerialize();
			}
			else return false;
		}
	}

	/// <summary>
	/// Typed view over native proxy settings, with the same unwrap-on-write, wrap-on-read and
	/// read-only rules as the other list classes here.
	/// </summary>
	public sealed class ProxyList : System.ICloneable, System.Collections.Generic.IList<Proxy>, System.Collections.Generic.ICollection<Proxy>, System.Collections.Generic.IEnumerable<Proxy>, System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable {
		private System.Collections.IList m_List = null;
		private bool readOnly = false;
		
		internal ProxyList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		
		public void Add(Proxy value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}
		
		public bool Contains(Proxy value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		
		public int IndexOf(Proxy value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		
		public void Insert(int index, Proxy value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		
		/// <summary>
		/// The returned flag comes from Contains, checked before the removal.
		/// </summary>
		public bool Remove(Proxy value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			bool contains = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return contains;
		}
		
		/// <summary>
		/// Truncates silently when the array is too short, as the other typed CopyTo methods here
		/// do.
		/// </summary>
		public void CopyTo(Proxy[] array, int index) {
			System.Collections.IEnumerator e = GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}
		
		public System.Collections.Generic.IEnumerator<Proxy> GetEnumerator() {
			return new ProxyEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		
		public int Add(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			return m_List.Add(UnwrapHelper(value));
		}
		
		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		
		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		
		public void Insert(int index, object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		
		object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
		public void Remove(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}
		
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator e = m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length) array.SetValue(WrapHelper(e.Current), index++);
		}
		
		/// <summary>
		/// Leaves an existing Proxy alone; anything else must be a native proxy settings object or
		/// the cast throws.
		/// </summary>
		private static object Wrap(object o) {
			if (o is Proxy) return o;
			else return new Proxy((Asn1Codec.ProxyAuthentication)o);
		}
		
		private static object Unwrap(object o) {
			if (o is Asn1Codec.ProxyAuthentication) return o;
			else return ((Proxy)o).Unwrap();
		}
		
		private object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		
		private object UnwrapHelper(object o) {
			return o == null ? null : Unwrap(o);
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
		
		/// <summary>
		/// Clones each proxy from coll before adding, so this list does not share settings with
		/// coll.
		/// </summary>
		public void AddRange(ProxyList coll) {
			foreach (Proxy value in coll) {
				Add((Proxy)value.Clone());
			}
		}
		
		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}
		
		/// <summary>
		/// Each read builds a new Proxy over the stored native object, so edits through it change
		/// the stored settings.
		/// </summary>
		public Proxy this[int index] {
			get {
				return (Proxy)WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		
		/// <summary>
		/// Deep copy into a new ObjectList that keeps the read-only flag.
		/// </summary>
		public object Clone() {
			System.Collections.IList newList = new Asn1Codec.ObjectList();
			for (int idx = 0; idx < Count; idx++) {
				newList.Add(this[idx].Clone());
			}
			return new ProxyList(newList, readOnly);
		}
	}
	
	/// <summary>
	/// Typed enumerator that wraps native proxy settings as each element is read.
	/// </summary>
	public class ProxyEnumerator: System.Collections.Generic.IEnumerator<Proxy> {				
		private System.Collections.IEnumerator m_Enumerator = null;
		private Asn1Codec.WrapFunction Wrap;
		
		internal ProxyEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
			m_Enumerator = enumerator;
			this.Wrap = wrap;
		}
		
		protected object WrapHelper(object o) {
			return o == null ? null : Wrap(o);
		}
		
		public Proxy Current {
			get {
				return (Proxy)WrapHelper(m_Enumerator.Current);
			}
		}
		
		object System.Collections.IEnumerator.Current {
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
		
		/// <summary>
		/// Drops the inner enumerator without disposing it, so the object cannot be used after
		/// this.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}

	/// <summary>
	///   The AmazonSESQuotaInfo object holds information about Amazon SES sending quota restrictions.
	/// </summary>
	[System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
	public class AmazonSESQuotaInfo : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps {
		
		/// <summary>
		/// The native quota object behind the three read-only properties below.
		/// </summary>
		private Asn1Codec.NativeQuotaInfo obj = null;
		
		public AmazonSESQuotaInfo() {
			obj = new Asn1Codec.NativeQuotaInfo();
		}
		
		/// <summary>
		/// The only public way to supply quota values; all three are strings and are passed through
		/// without parsing.
		/// </summary>
		public AmazonSESQuotaInfo(string maxPerSecond, string maxPer24Hours, string sentLast24Hours) {
			obj = new Asn1Codec.NativeQuotaInfo(maxPerSecond, maxPer24Hours, sentLast24Hours);
		}
		
		/// <summary>
		/// Wraps an existing native quota object without copying it.
		/// </summary>
		internal AmazonSESQuotaInfo(Asn1Codec.NativeQuotaInfo obj) {
			this.obj = obj;
		}
		
		internal Asn1Codec.NativeQuotaInfo Unwrap() {
			return obj;
		}
		
		/// <summary>
		///   Maximum number of emails that can be sent per 24 hour period as defined by Amazon SES.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string MaxPer24Hours {
			// Read-only: the value comes from the native object and is never parsed into a number
			// here.
			get {
				try {
					return obj.GetMaxPer24Hours();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Maximum number of emails that can be sent per second as defined by Amazon SES.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string MaxPerSecond {
			get {
				try {
					return obj.GetMaxPerSecond();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		///   Number of emails sent in the last 24 hour period.
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string SentLast24Hours {
			get {
				try {
					return obj.GetSentLast24Hours();
				}
				catch(Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		
		/// <summary>
		/// Disposes the native quota object only if it is IDisposable, then clears the reference.
		/// </summary>
		public void Dispose() {
			if (!(obj == null) && obj is System.IDisposable) {
				((System.IDisposable)((object)obj)).Dispose();
			}
			obj = null;
		}

		/// <summary>
		/// Clones the native quota object, so the copy holds its own values.
		/// </summary>
		public object Clone() {
			return new AmazonSESQuotaInfo((Asn1Codec.NativeQuotaInfo)obj.Clone());
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetDescriptiveProps();
			}
			else return new string[0]{};
		}
		
		/// <summary>
		///   This method exists only to please Visual Studio designers.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)((object)obj)).GetShouldSerialize();
			}
			else return false;
		}
	}

}
