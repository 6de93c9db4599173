/*
 * Presents a mail message record to public callers as OLMessageInfo, and a collection of records
 * as OLMessageInfoList, both built on Asn1Codec.Message. Each OLMessageInfo property forwards to
 * one getter or setter on the wrapped Message and rethrows ErrorCodeException as
 * CloudMailException, so callers see only the public exception type. The list keeps its items in
 * an untyped IList. Writes unwrap an OLMessageInfo to its Message; reads and enumeration pass each
 * stored item through the static Wrap function, which builds a fresh OLMessageInfo around a
 * Message. A read-only flag fixed at construction makes every mutating list member throw
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Asn1Codec;
namespace nsoftware.CloudMail
{
	/// <summary>
	/// ExpandableObjectConverter lets a property grid expand an instance into its individual
	/// properties instead of showing a single text value.
	/// </summary>
	[TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]public class OLMessageInfo : System.ICloneable, System.IDisposable, Asn1Codec.IDescriptiveProps {
		/// <summary>
		/// Wrappers created by OLMessageInfoList receive the list's own stored Message here, so
		/// setting a property on an item read from the list changes the stored record itself.
		/// </summary>
		Asn1Codec.Message obj = null;
		/// <summary>
		/// Starts with a Message of its own, which no list holds. Adding this wrapper to a list
		/// stores that same Message, and from then on the two share it.
		/// </summary>
		public OLMessageInfo() {
			obj = new Asn1Codec.Message();
		}
		/// <summary>
		/// Keeps the given reference without copying it. The list's WrapHelper never passes null
		/// here, so wrappers built by the list always have a Message.
		/// </summary>
		internal OLMessageInfo(Asn1Codec.Message obj) {
			this.obj = obj;
		}
		/// <summary>
		/// Returns the live Message rather than a copy. The list stores exactly this object when a
		/// wrapper is added or assigned.
		/// </summary>
		internal Asn1Codec.Message Unwrap() {
			return obj;
		}
		#region Properties
		/// <summary>
		/// DefaultValue only tells designers and serializers which value counts as unchanged. It
		/// does not initialize Bcc, whose real value always comes from the Message.
		/// </summary>
		[DefaultValue("")]public string Bcc {
			get {
				try {
					return obj.GetBccRecipients();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetBccRecipients(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string BodyContent {
			get {
				try {
					return obj.GetContent();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetContent(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string BodyContentType {
			get {
				try {
					return obj.GetContentType();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetContentType(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		/// <summary>
		/// BodyPreview has no setter, and neither do ConversationId, ConversationIndex,
		/// CreatedDate, From, HasAttachments, Id, InferenceClassification, IsDraft,
		/// LastModifiedDate, MessageHeaders, MessageId, ParentFolderId, ReceivedDate, Sender,
		/// SentDate and WebLink. Assigning to any of them does not compile.
		/// </summary>
		[DefaultValue("")]public string BodyPreview {
			get {
				try {
					return obj.GetBodyPreview();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string Categories {
			get {
				try {
					return obj.GetCategories();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetCategories(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string Cc {
			get {
				try {
					return obj.GetCcRecipients();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetCcRecipients(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string ConversationId {
			get {
				try {
					return obj.GetConversationId();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string ConversationIndex {
			get {
				try {
					return obj.GetConversationIndex();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		/// <summary>
		/// Dates are handed through as strings exactly as the Message returns them. Nothing here
		/// parses them or converts time zones.
		/// </summary>
		[DefaultValue("")]public string CreatedDate {
			get {
				try {
					return obj.GetCreatedDateTime();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		/// <summary>
		/// The boolean properties declare DefaultValue(false), so a designer treats true as a
		/// changed value worth serializing.
		/// </summary>
		[DefaultValue(false)]public bool DeliveryReceiptRequested {
			get {
				try {
					return obj.GetIsDeliveryReceiptRequested();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetIsDeliveryReceiptRequested(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string FlagStatus {
			get {
				try {
					return obj.GetFlagStatus();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetFlagStatus(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string From {
			get {
				try {
					return obj.GetFrom();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue(false)]public bool HasAttachments {
			get {
				try {
					return obj.GetHasAttachments();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string Id {
			get {
				try {
					return obj.GetId();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string Importance {
			get {
				try {
					return obj.GetImportance();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetImportance(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string InferenceClassification {
			get {
				try {
					return obj.GetInferenceClassification();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue(false)]public bool IsDraft {
			get {
				try {
					return obj.GetIsDraft();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue(false)]public bool IsRead {
			get {
				try {
					return obj.GetIsRead();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetIsRead(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		/// <summary>
		/// Both directions go straight to the Message. This wrapper does no parsing or validation
		/// of its own, so any rejection of the text arrives only as a CloudMailException converted
		/// from the Message's ErrorCodeException.
		/// </summary>
		[DefaultValue("")]public string JSON {
			get {
				try {
					return obj.GetJson();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetJson(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string LastModifiedDate {
			get {
				try {
					return obj.GetLastModifiedDateTime();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string MessageHeaders {
			get {
				try {
					return obj.GetInternetMessageHeaders();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string MessageId {
			get {
				try {
					return obj.GetInternetMessageId();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string ParentFolderId {
			get {
				try {
					return obj.GetParentFolderId();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue(false)]public bool ReadReceiptRequested {
			get {
				try {
					return obj.GetIsReadReceiptRequested();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetIsReadReceiptRequested(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string ReceivedDate {
			get {
				try {
					return obj.GetReceivedDateTime();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string ReplyTo {
			get {
				try {
					return obj.GetReplyTo();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetReplyTo(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string Sender {
			get {
				try {
					return obj.GetSender();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string SentDate {
			get {
				try {
					return obj.GetSentDateTime();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string Subject {
			get {
				try {
					return obj.GetSubject();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetSubject(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string To {
			get {
				try {
					return obj.GetToRecipients();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetToRecipients(value);
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		[DefaultValue("")]public string WebLink {
			get {
				try {
					return obj.GetWebLink();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Disposes the Message when it implements IDisposable. A list or another wrapper holding
		/// that same Message is affected too. Once obj is null, every property and Clone
		/// dereferences null, so the wrapper must not be used after this call.
		/// </summary>
		public void Dispose() {
			if (obj != null && obj is IDisposable) {
				((IDisposable)obj).Dispose();
			}
			obj = null;
		}
		#endregion
		#region ICloneable Members
		/// <summary>
		/// Copies through Message.Clone, so how deep the copy goes is decided there. The new
		/// wrapper comes from the internal constructor, and calling this after Dispose throws
		/// NullReferenceException.
		/// </summary>
		public object Clone() {
			Asn1Codec.Message connObj = (Asn1Codec.Message)((Asn1Codec.Message)obj.Clone());
			return new OLMessageInfo(connObj);
		}
		#endregion
		#region Implementation of descriptive properties in .NET configuration at design time
		/// <summary>
		/// Forwards only when the Message implements IDescriptiveProps. Otherwise it returns an
		/// empty array, so a designer enumerating the result never receives null from this
		/// fallback.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]public string[] GetDescriptiveProps() {
			if (obj is IDescriptiveProps) {
				return ((IDescriptiveProps)obj).GetDescriptiveProps();
			} else {
				return new string[0];
			}
		}
		/// <summary>
		/// Falls back to false, so a Message without IDescriptiveProps is never reported as worth
		/// serializing.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]public bool GetShouldSerialize() {
			if (obj is IDescriptiveProps) {
				return ((IDescriptiveProps)obj).GetShouldSerialize();
			} else {
				return false;
			}
		}
		#endregion
	}
	/// <summary>
	/// Exposes one backing IList through both the generic and the non-generic list interfaces.
	/// Every member converts values at the boundary with WrapHelper and UnwrapHelper.
	/// </summary>
	public sealed class OLMessageInfoList : System.ICloneable, System.Collections.Generic.IList<OLMessageInfo>,
ICollection<OLMessageInfo>, System.Collections.Generic.IEnumerable<OLMessageInfo>, IList, ICollection, System.Collections.IEnumerable
	{
		/// <summary>
		/// Holds the reference given at construction without a copy. Whoever created the list can
		/// still change it, and those changes show through here even when readOnly is true.
		/// </summary>
		private IList m_List = null;
		bool readOnly = false;

		#region Constructors
		internal OLMessageInfoList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		#endregion

		#region IList<OLMessageInfo> Implementation
		public void Add(OLMessageInfo value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}
		/// <summary>
		/// Unwrapping means the comparison runs between stored objects by m_List's own equality.
		/// Two different OLMessageInfo wrappers around the same Message therefore both report true.
		/// </summary>
		public bool Contains(OLMessageInfo value) {
			return m_List.Contains(UnwrapHelper(value));
		}
		public int IndexOf(OLMessageInfo value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}
		public void Insert(int index, OLMessageInfo value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}
		/// <summary>
		/// Checks presence before removing so it can return whether the item was there.
		/// IList.Remove deletes only the first match, so a Message stored twice leaves one copy
		/// behind and still returns true.
		/// </summary>
		public bool Remove(OLMessageInfo value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			bool contained = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return contained;
		}
		/// <summary>
		/// Copies silently only as far as the array has room, instead of throwing. With 5 items, an
		/// array of length 3 and index 1, item 0 goes to slot 1, item 1 to slot 2, and copying
		/// stops. The enumerator already wraps each item, and Wrap returns an OLMessageInfo
		/// unchanged, so nothing is wrapped twice.
		/// </summary>
		public void CopyTo(OLMessageInfo[] array, int index) {
			System.Collections.IEnumerator enumerator = GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}
		/// <summary>
		/// The enumerator wraps lazily, so a fresh OLMessageInfo is built only when Current is
		/// read.
		/// </summary>
		public System.Collections.Generic.IEnumerator<OLMessageInfo> GetEnumerator() {
			return new OLMessageInfoEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		#endregion

		#region IList Implementation
		/// <summary>
		/// Returns the position that m_List.Add reports. The value may be a Message or an
		/// OLMessageInfo; any other type throws InvalidCastException inside Unwrap.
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
		/// Applies the same wrap, unwrap and read-only rules as the typed indexer, but the getter
		/// returns object.
		/// </summary>
		object System.Collections.IList.this[int index] {
			get { return WrapHelper(m_List[index]); }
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
		/// Enumerates the backing list directly, so each item is wrapped exactly once. Like the
		/// typed overload, it stops at the end of the array instead of throwing.
		/// </summary>
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator enumerator = m_List.GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++);
		}
		#endregion

		#region Wrap/Unwrap methods
		/// <summary>
		/// Passes an existing OLMessageInfo through unchanged; anything else must be a Message or
		/// the cast throws InvalidCastException. The list and both enumerators share this static
		/// function.
		/// </summary>
		private static object Wrap(object o) {
			if (o is OLMessageInfo) return o;
			else return new OLMessageInfo((Asn1Codec.Message)o);
		}
		/// <summary>
		/// The inverse of Wrap. A Message passes through, an OLMessageInfo yields its inner
		/// Message, and any other type throws InvalidCastException.
		/// </summary>
		private static object Unwrap(object o) {
			if (o is Asn1Codec.Message) return o;
			else return ((OLMessageInfo)o).Unwrap();
		}
		/// <summary>
		/// Keeps null as null, so an empty slot reads back as null rather than as a wrapper around
		/// nothing.
		/// </summary>
		private object WrapHelper(object o) {
			return (o == null) ? null : Wrap(o);
		}
		private object UnwrapHelper(object o) {
			return (o == null) ? null : Unwrap(o);
		}
		#endregion

		#region ICollection Implementation
		public int Count {
			get { return m_List.Count; }
		}
		public bool IsSynchronized {
			get { return m_List.IsSynchronized; }
		}
		public object SyncRoot {
			get { return m_List.SyncRoot; }
		}
		#endregion

		#region IEnumerable Implementation
		/// <summary>
		/// Adds a clone of each element through Add, not the elements themselves. On a read-only
		/// list it throws at the first element of a non-empty coll, and does nothing when coll is
		/// empty.
		/// </summary>
		public void AddRange(OLMessageInfoList coll) {
			foreach (OLMessageInfo each in coll) {
				Add((OLMessageInfo)each.Clone());
			}
		}
		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}
		public bool IsFixedSize {
			get { return m_List.IsFixedSize; }
		}
		public bool IsReadOnly {
			get { return readOnly; }
		}
		public void RemoveAt(int index) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}
		/// <summary>
		/// Each get builds a new wrapper, and OLMessageInfo does not override Equals, so list[0] ==
		/// list[0] is false even though both wrap the same Message.
		/// </summary>
		public OLMessageInfo this[int index] {
			get { return (OLMessageInfo)WrapHelper(m_List[index]); }
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}
		/// <summary>
		/// The non-generic path wraps with the same static Wrap, but through TransformingEnumerator
		/// instead of OLMessageInfoEnumerator.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new Asn1Codec.TransformingEnumerator(m_List.GetEnumerator(), new Asn1Codec.WrapFunction(Wrap));
		}
		#endregion

		#region ICloneable Members
		/// <summary>
		/// Reads each item through the typed indexer and clones it, so the new list shares no
		/// wrapper with this one. The read-only flag carries over to the copy.
		/// </summary>
		public object Clone() {
			Asn1Codec.ObjectList clonedObjects = new Asn1Codec.ObjectList();
			for (int i = 0; i < Count; i++) {
				clonedObjects.Add(((OLMessageInfo)((OLMessageInfo)this[i])).Clone());
			}
			return new OLMessageInfoList(clonedObjects, readOnly);
		}
		#endregion

	}
	/// <summary>
	/// Adapts an untyped enumerator to OLMessageInfo by passing each Current through the supplied
	/// wrap function.
	/// </summary>
	public class OLMessageInfoEnumerator : System.Collections.Generic.IEnumerator<OLMessageInfo>, System.IDisposable, System.Collections.IEnumerator
	{
		/// <summary>
		/// Supplied by the list as its static Wrap. Every Current read goes through it, so each
		/// read builds a new wrapper around a Message.
		/// </summary>
		private Asn1Codec.WrapFunction Wrap;
		private System.Collections.IEnumerator m_Enumerator = null;
		internal OLMessageInfoEnumerator(System.Collections.IEnumerator enumerator, Asn1Codec.WrapFunction wrap) {
			this.m_Enumerator = enumerator;
			this.Wrap = wrap;
		}
		/// <summary>
		/// Returns null for null items, so Wrap is never asked to cast null.
		/// </summary>
		protected object WrapHelper(object o) {
			return (o == null) ? null : Wrap(o);
		}
		public OLMessageInfo Current {
			get { return (OLMessageInfo)WrapHelper(m_Enumerator.Current); }
		}
		object System.Collections.IEnumerator.Current {
			get { return WrapHelper(m_Enumerator.Current); }
		}
		/// <summary>
		/// Only advances the underlying enumerator. Wrapping is deferred until Current is read.
		/// </summary>
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}
		public void Reset() {
			m_Enumerator.Reset();
		}
		/// <summary>
		/// Only drops the reference to the underlying enumerator. Any later MoveNext, Current or
		/// Reset dereferences null, so the enumerator cannot be used after Dispose.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}
}
