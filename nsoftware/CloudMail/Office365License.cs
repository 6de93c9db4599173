/*
 * Adapts license lookup to the .NET LicenseProvider model and wraps internal data objects as
 * public, designer-friendly classes. GetLicense returns a blob built from a saved runtime key, or
 * else tries a design-time key, stores it in the context and returns an empty blob.
 * FileAttachment, Firewall and AmazonSESIdentity each hold one data object, forward property reads
 * and writes to it, and rethrow ErrorCodeException as CloudMailException. Each list class keeps
 * the unwrapped data objects in an underlying IList, unwrapping values on the way in and wrapping
 * them in new wrapper objects on the way out. Each enumerator wraps every element it yields in the
 * same way.
 */
using System;

namespace nsoftware.CloudMail {
using System.ComponentModel;
using System.Runtime;
using Asn1Codec;

    /// <summary>
    /// License provider that looks for a saved runtime key first and falls back to a design-time
    /// key; it reads no file or registry itself and relies on the LicenseContext and LicenseHelper.
    /// </summary>
    internal sealed class Office365ExtraValues : LicenseProvider {

        /// <summary>
        /// A null context yields null. Otherwise a license object is always returned: a key-backed
        /// blob when a runtime key is saved, else an empty LicenseBlob. allowExceptions is not
        /// consulted on any path.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            // Stays null unless a saved runtime key is found, which is what decides whether the
            // design-time branch runs.
            LicenseBlob ltemp = null;

            if (context != null) {

                if (context.UsageMode == LicenseUsageMode.Runtime) {
                    string key = null;
                    // A SecurityException from the context is swallowed and leaves key null, so a
                    // restricted caller takes the design-time path instead of failing.
                    try {
                        key = context.GetSavedLicenseKey(type, null);
                    } catch (System.Security.SecurityException) {
                    }

                    if (key != null) {
                        // The key gets a trailing NUL before encoding. Encoding.Default is the
                        // machine's default code page, so on .NET Framework non-ASCII characters
                        // can encode differently on different machines.
                        ltemp = new LicenseBlob(System.Text.Encoding.Default.GetBytes(key + "\0"));
                        // instance must be an Office365 component, or the cast throws. The raw key
                        // string is also pushed onto the component, so it carries its runtime
                        // license after creation.
                        Office365 c = (Office365)instance;
                        c.RuntimeLicense = key;
                    }

                    if (ltemp != null) return ltemp;
                }

                // Runs in design mode, and at runtime only when no saved key was found, because a
                // found key has already returned above.
                if (ltemp == null) { 
                    string key = null;
                    int state = 0;
                    try {
                        // The constant passed here is the same one the about-box editor below
                        // passes to ShowAboutBox. state is passed by reference, and its value
                        // after the call is not read here.
                        key = LicenseHelper.GetDesignTimeLicenseKey(
71, type, ref state);
                    } catch (Exception) {
                    }

                    if (key != null) {
                        // Saving the key into the context is how the standard LicenseContext
                        // carries a design-time key into a compiled application, where the runtime
                        // branch above later reads it back.
                        context.SetSavedLicenseKey(type, key);
                    }
                }

                // Returned whether or not a design-time key was found. The null payload tells this
                // result apart from the key-backed blob above.
                return new LicenseBlob(null);
            }    
            return null;
        }

    }

    
    /// <summary>
    /// ExpandableObjectConverter lets property grids show the attachment's File, InputStream and
    /// Name as child rows. Every member reads or writes the single wrapped data object.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class FileAttachment : ICloneable, IDisposable, IDescriptiveProps {
    /// <summary>
    /// Holds the attachment's state. Dispose sets it to null, and after that every property, Clone
    /// and Dispose-safe member except Dispose itself fails with a NullReferenceException rather
    /// than a CloudMailException.
    /// </summary>
    private FileAttachmentData obj = null;

    public FileAttachment() : base() {
        this.obj = new FileAttachmentData();
    }

    public FileAttachment(string file) : base() {
        this.obj = new FileAttachmentData(file);
    }

    public FileAttachment(string name, string file) : base() {
        this.obj = new FileAttachmentData(name, file);
    }

    public FileAttachment(string name, System.IO.Stream inputStream) : base() {
        // The public Stream is passed through a ByteStream cast, so only streams that conversion
        // accepts can be used. Otherwise the cast throws before the data object is built.
        this.obj = new FileAttachmentData(name, (ByteStream)inputStream);
    }

    public FileAttachment(string name, System.IO.Stream inputStream, string encoding) : base() {
        // Same as the two-argument stream constructor, but the encoding string is also handed to
        // the data object.
        this.obj = new FileAttachmentData(name, (ByteStream)inputStream, encoding);
    }

    /// <summary>
    /// Used by the list classes' Wrap. The data object is shared, not copied, so setting a property
    /// on a wrapper taken from a list changes the element stored in that list.
    /// </summary>
    internal FileAttachment(FileAttachmentData obj) {
        this.obj = obj;
    }

    /// <summary>
    /// Gives the list classes the shared data object to store. Callers outside this namespace
    /// cannot reach it.
    /// </summary>
    internal FileAttachmentData Unwrap() {
        return this.obj;
    }

    [DefaultValue("")]
    public string File {
        get {
            // Every property here follows this shape: forward to the data object and convert its
            // ErrorCodeException into the public CloudMailException, which keeps the inner error
            // code.
            try {
                return obj.GetFile();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetFile(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [BrowsableAttribute(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public System.IO.Stream InputStream {
        get {
            try {
                // The stored ByteStream is returned through a cast to Stream, so callers receive
                // the same stream object that was set, not a copy.
                return (System.IO.Stream) obj.GetInputStream();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetInputStream((ByteStream) value);
            }
            catch (ErrorCodeException ex) {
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
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetName(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }


    /// <summary>
    /// Disposes the data object only if it implements IDisposable, then drops the reference in
    /// every case. A second call does nothing, because obj is already null.
    /// </summary>
    public void Dispose() {
        if (obj != null && obj is IDisposable)
        {
            ((IDisposable)obj).Dispose();
        }
        obj = null;
    }

    /// <summary>
    /// The new wrapper holds whatever the data object's Clone returns, so it does not alias this
    /// wrapper's obj.
    /// </summary>
    public object Clone() {
        return new FileAttachment((FileAttachmentData)this.obj.Clone());
    }

    /// <summary>
    /// Forwards to the data object when it supports descriptive properties; otherwise returns an
    /// empty array rather than null, so callers can enumerate the result safely.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
        if (this.obj is IDescriptiveProps) {
            return ((IDescriptiveProps)this.obj).GetDescriptiveProps();
        }
        return new string[] {};
    }

    /// <summary>
    /// Falls back to false, so a data object without descriptive properties is never written out by
    /// the designer.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
        if (this.obj is IDescriptiveProps) {
            return ((IDescriptiveProps)this.obj).GetShouldSerialize();
        }
        return false;
    }
}


    /// <summary>
    /// Typed list view over an internal IList of FileAttachmentData. Values are unwrapped when
    /// stored and wrapped when read, and both the generic and the non-generic IList surfaces share
    /// the same readOnly guard.
    /// </summary>
    public sealed class FileAttachmentList : ICloneable, System.Collections.Generic.IList<FileAttachment>, System.Collections.IList {
        /// <summary>
        /// Holds FileAttachmentData objects or nulls, never wrappers, because every write goes
        /// through UnwrapHelper.
        /// </summary>
        System.Collections.IList m_List = null;
        /// <summary>
        /// Enforced only by this wrapper. Whoever created the underlying list can still change it
        /// directly.
        /// </summary>
        bool readOnly = false;
        internal FileAttachmentList(System.Collections.IList list, bool readOnly) {
          m_List = list;
          this.readOnly = readOnly;
        }
        public void Add(FileAttachment value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          // Stores the wrapper's data object, so later changes through the caller's wrapper are
          // visible in the list.
          m_List.Add(UnwrapHelper(value));
        }
        public bool Contains(FileAttachment value) {
          // Compares unwrapped data objects. A wrapper returned earlier by the indexer is found
          // even though it is a different wrapper instance from any created later.
          return m_List.Contains(UnwrapHelper(value));
        }
        public int IndexOf(FileAttachment value) {
          return m_List.IndexOf(UnwrapHelper(value));
        }
        public void Insert(int index, FileAttachment value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          m_List.Insert(index, UnwrapHelper(value));
        }
        public bool Remove(FileAttachment value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          // Membership is tested first because IList.Remove returns nothing. Both UnwrapHelper
          // calls yield the same data object, so the returned flag matches what was removed.
          bool contains = m_List.Contains(UnwrapHelper(value));
          m_List.Remove(UnwrapHelper(value));
          return contains;
        }
        /// <summary>
        /// Stops silently at the array's end instead of throwing. For example, 3 items copied into
        /// a 4-slot array at index 2 fill slots 2 and 3, and the third item is dropped. Items are
        /// already wrappers here, so WrapHelper returns them unchanged.
        /// </summary>
        public void CopyTo(FileAttachment[] array, int index) {
          System.Collections.IEnumerator enumerator = GetEnumerator();
          while (enumerator.MoveNext() && index < array.Length)
            array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        public System.Collections.Generic.IEnumerator<FileAttachment> GetEnumerator() {
            return new FileAttachmentEnumerator(m_List.GetEnumerator(), new WrapFunction(Wrap));
        }
        /// <summary>
        /// Returns the position the underlying IList reports for the new item.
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
        /// The non-generic indexer follows the same wrap and unwrap rules and the same read-only
        /// check as the typed indexer below.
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
        /// Enumerates the raw list directly and wraps each element, with the same silent truncation
        /// at the array end as the typed overload.
        /// </summary>
        public void CopyTo(System.Array array, int index) {
          System.Collections.IEnumerator enumerator = m_List.GetEnumerator();
          while (enumerator.MoveNext() && index < array.Length)
            array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        /// <summary>
        /// Already-wrapped values pass through. Anything that is neither a FileAttachment nor a
        /// FileAttachmentData makes the cast throw InvalidCastException.
        /// </summary>
        static object Wrap(object o) {
          if (o is FileAttachment) return o;
          return new FileAttachment ((FileAttachmentData)o);
        }
        /// <summary>
        /// Inverse of Wrap. It accepts either form, so the non-generic Add and Insert also take raw
        /// data objects, and other types fail the cast.
        /// </summary>
        static object Unwrap(object o) {
          if (o is FileAttachmentData) return o;
          return ((FileAttachment)o).Unwrap();
        }
        /// <summary>
        /// Nulls pass through both helpers, so a list can hold null entries without tripping the
        /// casts.
        /// </summary>
        object WrapHelper(object o) {
          return o == null ? null : Wrap(o);
        }
        object UnwrapHelper(object o) {
          return (o == null ? null : Unwrap (o));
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
        /// Adds clones, so this list never shares data objects with coll. On a read-only list the
        /// first Add throws after nothing has been added.
        /// </summary>
        public void AddRange(FileAttachmentList coll) {
          foreach(FileAttachment item in coll) {
            this.Add ((FileAttachment)item.Clone());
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
        /// Reports this wrapper's flag, not the underlying list's IsReadOnly.
        /// </summary>
        public bool IsReadOnly {
          get {
            return readOnly;
          }
        }
        public void RemoveAt(int index) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          // Unlike Remove, this does not wrap or unwrap anything and passes the index straight to
          // the underlying list.
          m_List.RemoveAt(index);
        }
        public FileAttachment this[int index] {
          get {
            // A new wrapper is created on each read, so list[0] and list[0] are different objects
            // that share one data object. Use Contains or IndexOf, not reference equality, to
            // compare them.
            return (FileAttachment)WrapHelper(m_List[index]);
          }
          set {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List[index] = UnwrapHelper(value);
          }
        }
        /// <summary>
        /// The non-generic enumerator uses TransformingEnumerator with the same Wrap function, so
        /// foreach over the non-generic interface also yields FileAttachment objects.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
          return new TransformingEnumerator(m_List.GetEnumerator(), new WrapFunction(Wrap));
        }
        /// <summary>
        /// Deep copy: each element is cloned through its wrapper, unwrapped and stored in a new
        /// ObjectList, and the read-only flag is kept. A null element makes this[i].Clone() throw.
        /// </summary>
        public object Clone() {
        ObjectList clone = new ObjectList();
          for (int i = 0; i < this.Count; i++) {
            clone.Add(UnwrapHelper(this[i].Clone()));
          }
          return new FileAttachmentList(clone, this.readOnly);
        }
    }

    /// <summary>
    /// Yields a fresh wrapper from the supplied WrapFunction on each read of Current. Stepping and
    /// Reset go straight to the inner enumerator.
    /// </summary>
    public class FileAttachmentEnumerator : System.Collections.Generic.IEnumerator<FileAttachment> {
        System.Collections.IEnumerator m_Enumerator = null;
        WrapFunction Wrap;
        internal FileAttachmentEnumerator(System.Collections.IEnumerator enumerator, WrapFunction wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }
        protected object WrapHelper(object o) {
          return o == null ? null : Wrap(o);
        }
        public FileAttachment Current {
          get {
            return (FileAttachment)WrapHelper(m_Enumerator.Current);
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
        /// Only drops the inner enumerator. Any later MoveNext, Reset or Current throws
        /// NullReferenceException.
        /// </summary>
        public void Dispose() {
            m_Enumerator = null;
        }
    }
    
    /// <summary>
    /// Proxy or firewall settings in the same wrapper shape as FileAttachment. Each property reads
    /// or writes the FirewallSettings object, and errors surface as CloudMailException.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Firewall : ICloneable, IDisposable, IDescriptiveProps {
    private FirewallSettings obj = null;

    public Firewall() : base() {
        this.obj = new FirewallSettings();
    }

    internal Firewall(FirewallSettings obj) {
        this.obj = obj;
    }

    internal FirewallSettings Unwrap() {
        return this.obj;
    }

    [DefaultValue(false)]
    public bool AutoDetect {
        get {
            try {
                return obj.GetAutoDetect();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetAutoDetect(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue(FirewallTypes.fwNone)]
    public FirewallTypes FirewallType {
        get {
            try {
                // GetType here is the settings object's own accessor for a numeric type code,
                // since System.Type could not be cast to an enum. The value is cast to
                // FirewallTypes without range checking.
                return (FirewallTypes) obj.GetType();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                // The enum is stored as its integer value, so the setter does not check that the
                // value is a defined FirewallTypes member.
                obj.SetType((int) value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string Host {
        get {
            try {
                return obj.GetHost();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetHost(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string Password {
        get {
            try {
                // Returns the stored password as plain text; the getter does no masking.
                return obj.GetPassword();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetPassword(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue(0)]
    public int Port {
        get {
            try {
                return obj.GetPort();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetPort(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string User {
        get {
            try {
                return obj.GetUser();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
        set {
            try {
                obj.SetUser(value);
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }


    /// <summary>
    /// Same disposal rule as FileAttachment: dispose only if the data object is IDisposable, then
    /// always clear the reference.
    /// </summary>
    public void Dispose() {
        if (obj != null && obj is IDisposable)
        {
            ((IDisposable)obj).Dispose();
        }
        obj = null;
    }

    /// <summary>
    /// Wraps the settings object's clone, so the copy's properties change independently of this
    /// instance.
    /// </summary>
    public object Clone() {
        return new Firewall((FirewallSettings)this.obj.Clone());
    }

    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
        if (this.obj is IDescriptiveProps) {
            return ((IDescriptiveProps)this.obj).GetDescriptiveProps();
        }
        return new string[] {};
    }

    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
        if (this.obj is IDescriptiveProps) {
            return ((IDescriptiveProps)this.obj).GetShouldSerialize();
        }
        return false;
    }
}


    /// <summary>
    /// Firewall counterpart of FileAttachmentList. It stores FirewallSettings objects, wraps on
    /// read, unwraps on write and applies the same readOnly guard.
    /// </summary>
    public sealed class FirewallList : ICloneable, System.Collections.Generic.IList<Firewall>, System.Collections.IList {
        System.Collections.IList m_List = null;
        bool readOnly = false;
        internal FirewallList(System.Collections.IList list, bool readOnly) {
          m_List = list;
          this.readOnly = readOnly;
        }
        public void Add(Firewall value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          m_List.Add(UnwrapHelper(value));
        }
        public bool Contains(Firewall value) {
          return m_List.Contains(UnwrapHelper(value));
        }
        public int IndexOf(Firewall value) {
          return m_List.IndexOf(UnwrapHelper(value));
        }
        public void Insert(int index, Firewall value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          m_List.Insert(index, UnwrapHelper(value));
        }
        public bool Remove(Firewall value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          // Checks membership before removing, so the result reports whether the settings object
          // was present.
          bool contains = m_List.Contains(UnwrapHelper(value));
          m_List.Remove(UnwrapHelper(value));
          return contains;
        }
        /// <summary>
        /// As with the other list types, copying stops at the array end without an error, and items
        /// past the capacity are skipped.
        /// </summary>
        public void CopyTo(Firewall[] array, int index) {
          System.Collections.IEnumerator enumerator = GetEnumerator();
          while (enumerator.MoveNext() && index < array.Length)
            array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        public System.Collections.Generic.IEnumerator<Firewall> GetEnumerator() {
            return new FirewallEnumerator(m_List.GetEnumerator(), new WrapFunction(Wrap));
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
          System.Collections.IEnumerator enumerator = m_List.GetEnumerator();
          while (enumerator.MoveNext() && index < array.Length)
            array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        /// <summary>
        /// Passes existing Firewall wrappers through and wraps FirewallSettings. Any other element
        /// type throws on the cast.
        /// </summary>
        static object Wrap(object o) {
          if (o is Firewall) return o;
          return new Firewall ((FirewallSettings)o);
        }
        static object Unwrap(object o) {
          if (o is FirewallSettings) return o;
          return ((Firewall)o).Unwrap();
        }
        object WrapHelper(object o) {
          return o == null ? null : Wrap(o);
        }
        object UnwrapHelper(object o) {
          return (o == null ? null : Unwrap (o));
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
        /// Clones each item before adding, so the two lists stay independent. Enumerating coll
        /// yields wrappers, whose clones are then unwrapped by Add.
        /// </summary>
        public void AddRange(FirewallList coll) {
          foreach(Firewall item in coll) {
            this.Add ((Firewall)item.Clone());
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
        public Firewall this[int index] {
          get {
            // Each read creates a new Firewall around the stored settings object, so setting
            // properties on it updates the list element.
            return (Firewall)WrapHelper(m_List[index]);
          }
          set {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List[index] = UnwrapHelper(value);
          }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
          return new TransformingEnumerator(m_List.GetEnumerator(), new WrapFunction(Wrap));
        }
        /// <summary>
        /// Copies element by element into a new ObjectList with the same read-only flag. Later
        /// edits to either list's elements do not affect the other.
        /// </summary>
        public object Clone() {
        ObjectList clone = new ObjectList();
          for (int i = 0; i < this.Count; i++) {
            clone.Add(UnwrapHelper(this[i].Clone()));
          }
          return new FirewallList(clone, this.readOnly);
        }
    }

    /// <summary>
    /// Wraps each FirewallSettings as it is read; position handling belongs to the inner
    /// enumerator.
    /// </summary>
    public class FirewallEnumerator : System.Collections.Generic.IEnumerator<Firewall> {
        System.Collections.IEnumerator m_Enumerator = null;
        WrapFunction Wrap;
        internal FirewallEnumerator(System.Collections.IEnumerator enumerator, WrapFunction wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }
        protected object WrapHelper(object o) {
          return o == null ? null : Wrap(o);
        }
        public Firewall Current {
          get {
            return (Firewall)WrapHelper(m_Enumerator.Current);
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
        /// After Dispose the enumerator cannot be reused, because its inner reference is gone.
        /// </summary>
        public void Dispose() {
            m_Enumerator = null;
        }
    }
    
    /// <summary>
    /// Hidden from COM. Editing the property shows an about box instead of changing the value.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public class AboutOffice365TypeEditor : TypeEditorBase {
    public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, System.IServiceProvider provider, object value) {
        // Returns whatever ShowAboutBox returns for the given value and context.
        return ShowAboutBox(71, context, provider, value);
    }

}

    
    
    /// <summary>
    /// Describes one identity's settings. Unlike the other wrappers, every property is get-only, so
    /// values can be set only through the seven-argument constructor or by the data layer.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class AmazonSESIdentity : ICloneable, IDisposable, IDescriptiveProps {
    private SESIdentityData obj = null;

    public AmazonSESIdentity() : base() {
        this.obj = new SESIdentityData();
    }

    /// <summary>
    /// Arguments go to the data object in declaration order. Since no setters exist, this
    /// constructor is the only public way to give the properties non-default values.
    /// </summary>
    public AmazonSESIdentity(string name, int attributesType, string notificationBounceTopic, string notificationComplaintTopic, bool notificationForwardingEnabled, string verificationStatus, string verificationToken) : base() {
        this.obj = new SESIdentityData(name, attributesType, notificationBounceTopic, notificationComplaintTopic, notificationForwardingEnabled, verificationStatus, verificationToken);
    }

    internal AmazonSESIdentity(SESIdentityData obj) {
        this.obj = obj;
    }

    internal SESIdentityData Unwrap() {
        return this.obj;
    }

    [DefaultValue(0)]
    public int AttributesType {
        get {
            try {
                // Read-only accessors keep the same error conversion as the read/write wrappers
                // above.
                return obj.GetAttributesType();
            }
            catch (ErrorCodeException ex) {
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
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string NotificationBounceTopic {
        get {
            try {
                return obj.GetNotificationBounceTopic();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string NotificationComplaintTopic {
        get {
            try {
                return obj.GetNotificationComplaintTopic();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue(false)]
    public bool NotificationForwardingEnabled {
        get {
            try {
                return obj.GetNotificationForwardingEnabled();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string VerificationStatus {
        get {
            try {
                return obj.GetVerificationStatus();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }

    [DefaultValue("")]
    public string VerificationToken {
        get {
            try {
                return obj.GetVerificationToken();
            }
            catch (ErrorCodeException ex) {
                throw new CloudMailException(ex);
            }
        }
    }


    /// <summary>
    /// Same disposal rule as the other wrappers. Later property reads throw NullReferenceException.
    /// </summary>
    public void Dispose() {
        if (obj != null && obj is IDisposable)
        {
            ((IDisposable)obj).Dispose();
        }
        obj = null;
    }

    /// <summary>
    /// Returns an independent identity built from the data object's clone.
    /// </summary>
    public object Clone() {
        return new AmazonSESIdentity((SESIdentityData)this.obj.Clone());
    }

    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
        if (this.obj is IDescriptiveProps) {
            return ((IDescriptiveProps)this.obj).GetDescriptiveProps();
        }
        return new string[] {};
    }

    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
        if (this.obj is IDescriptiveProps) {
            return ((IDescriptiveProps)this.obj).GetShouldSerialize();
        }
        return false;
    }
}


    /// <summary>
    /// List view over SESIdentityData objects, with the same wrap and unwrap rules and the same
    /// read-only guard as the other list classes.
    /// </summary>
    public sealed class AmazonSESIdentityList : ICloneable, System.Collections.Generic.IList<AmazonSESIdentity>, System.Collections.IList {
        System.Collections.IList m_List = null;
        bool readOnly = false;
        internal static char[] SeparatorChars;

        internal AmazonSESIdentityList(System.Collections.IList list, bool readOnly) {
          m_List = list;
          this.readOnly = readOnly;
        }
        public void Add(AmazonSESIdentity value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          m_List.Add(UnwrapHelper(value));
        }
        public bool Contains(AmazonSESIdentity value) {
          return m_List.Contains(UnwrapHelper(value));
        }
        public int IndexOf(AmazonSESIdentity value) {
          return m_List.IndexOf(UnwrapHelper(value));
        }
        public void Insert(int index, AmazonSESIdentity value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          m_List.Insert(index, UnwrapHelper(value));
        }
        public bool Remove(AmazonSESIdentity value) {
          if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
          // Remove reports membership from a Contains check made before the underlying removal.
          bool contains = m_List.Contains(UnwrapHelper(value));
          m_List.Remove(UnwrapHelper(value));
          return contains;
        }
        /// <summary>
        /// Copies until either the list or the array runs out; no exception signals a short copy.
        /// </summary>
        public void CopyTo(AmazonSESIdentity[] array, int index) {
          System.Collections.IEnumerator enumerator = GetEnumerator();
          while (enumerator.MoveNext() && index < array.Length)
            array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        public System.Collections.Generic.IEnumerator<AmazonSESIdentity> GetEnumerator() {
            return new AmazonSESIdentityEnumerator(m_List.GetEnumerator(), new WrapFunction(Wrap));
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
          System.Collections.IEnumerator enumerator = m_List.GetEnumerator();
          while (enumerator.MoveNext() && index < array.Length)
            array.SetValue(WrapHelper(enumerator.Current), index++);
        }
        /// <summary>
        /// Existing wrappers pass through and SESIdentityData is wrapped. Other element types fail
        /// the cast with InvalidCastException.
        /// </summary>
        static object Wrap(object o) {
          if (o is AmazonSESIdentity) return o;
          return new AmazonSESIdentity ((SESIdentityData)o);
        }
        static object Unwrap(object o) {
          if (o is SESIdentityData) return o;
          return ((AmazonSESIdentity)o).Unwrap();
        }
        object WrapHelper(object o) {
          return o == null ? null : Wrap(o);
        }
        object UnwrapHelper(object o) {
          return (o == null ? null : Unwrap (o));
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
        /// Appends clones of coll's items, so the identities are not shared between the lists. A
        /// read-only target throws on the first Add.
        /// </summary>
        public void AddRange(AmazonSESIdentityList coll) {
          foreach(AmazonSESIdentity item in coll) {
            this.Add ((AmazonSESIdentity)item.Clone());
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
        public AmazonSESIdentity this[int index] {
          get {
            // Creates a new AmazonSESIdentity on every read; equality checks should go through
            // Contains or IndexOf.
            return (AmazonSESIdentity)WrapHelper(m_List[index]);
          }
          set {
            if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            m_List[index] = UnwrapHelper(value);
          }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
          return new TransformingEnumerator(m_List.GetEnumerator(), new WrapFunction(Wrap));
        }
        /// <summary>
        /// Makes an independent copy through each element's Clone, keeps the read-only flag, and
        /// throws on a null element.
        /// </summary>
        public object Clone() {
        ObjectList clone = new ObjectList();
          for (int i = 0; i < this.Count; i++) {
            clone.Add(UnwrapHelper(this[i].Clone()));
          }
          return new AmazonSESIdentityList(clone, this.readOnly);
        }
    }

    /// <summary>
    /// Yields wrapped identities one at a time; Reset and MoveNext depend entirely on the inner
    /// enumerator.
    /// </summary>
    public class AmazonSESIdentityEnumerator : System.Collections.Generic.IEnumerator<AmazonSESIdentity> {
        System.Collections.IEnumerator m_Enumerator = null;
        WrapFunction Wrap;
        internal AmazonSESIdentityEnumerator(System.Collections.IEnumerator enumerator, WrapFunction wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }
        protected object WrapHelper(object o) {
          return o == null ? null : Wrap(o);
        }
        public AmazonSESIdentity Current {
          get {
            return (AmazonSESIdentity)WrapHelper(m_Enumerator.Current);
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
        /// Clears the inner enumerator, so any later use throws NullReferenceException.
        /// </summary>
        public void Dispose() {
            m_Enumerator = null;
        }
    }
}
