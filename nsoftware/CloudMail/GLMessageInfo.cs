/*
 * Exposes an Asn1Codec.ItemDetails record as message information by mapping each public property
 * onto one accessor pair of the record and rethrowing each Asn1Codec.ErrorCodeException as a
 * CloudMailException. From, HistoryId, Id and InternalDate have getters only, and the other eight
 * properties can also be set. Size is an int and all the others are strings. The record is shared
 * with the list class through Unwrap and the internal constructor rather than copied.
 */
using System;
using System.ComponentModel;
using nsoftware.CloudMail;

namespace nsoftware.CloudMail {

	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class GLMessageInfo : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps
	{
		/// <summary>
		/// Every property, Clone and Unwrap read this reference; Dispose clears it.
		/// </summary>
		private Asn1Codec.ItemDetails obj = null;

		public GLMessageInfo()
		{
			obj = new Asn1Codec.ItemDetails();
		}

		/// <summary>
		/// Stores the given record itself, so changes through this object reach the caller's
		/// record.
		/// </summary>
		internal GLMessageInfo(Asn1Codec.ItemDetails obj) 
		{
			this.obj = obj;
		}

		internal Asn1Codec.ItemDetails Unwrap() 
		{
			return obj;
		}

		/// <summary>
		/// Bcc is kept in the record's Version value.
		/// </summary>
		[DefaultValue("")]
		public string Bcc
		{
			get {
				try {
					return obj.GetVersion();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetVersion(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Cc is kept in the record's Format value.
		/// </summary>
		[DefaultValue("")]
		public string Cc
		{
			get {
				try {
					return obj.GetFormat();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetFormat(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// From comes from the record's Scope value and cannot be set here.
		/// </summary>
		[DefaultValue("")]
		public string From
		{
			get {
				try {
					return obj.GetScope();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// HistoryId reads the record's Source value.
		/// </summary>
		[DefaultValue("")]
		public string HistoryId
		{
			get {
				try {
					return obj.GetSource();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Id reads the record's Identifier value.
		/// </summary>
		[DefaultValue("")]
		public string Id
		{
			get {
				try {
					return obj.GetIdentifier();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// InternalDate reads the record's Target value and stays a string, with no date parsing.
		/// </summary>
		[DefaultValue("")]
		public string InternalDate
		{
			get {
				try {
					return obj.GetTarget();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Labels maps to the record's Region value as a single string.
		/// </summary>
		[DefaultValue("")]
		public string Labels
		{
			get {
				try {
					return obj.GetRegion();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetRegion(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Size maps to the record's integer Limit value.
		/// </summary>
		[DefaultValue(0)]
		public int Size
		{
			get {
				try {
					return obj.GetLimit();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetLimit(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Snippet maps to the record's Mode value.
		/// </summary>
		[DefaultValue("")]
		public string Snippet
		{
			get {
				try {
					return obj.GetMode();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetMode(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Subject maps to the record's Prefix value.
		/// </summary>
		[DefaultValue("")]
		public string Subject
		{
			get {
				try {
					return obj.GetPrefix();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetPrefix(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// ThreadId maps to the record's Category value.
		/// </summary>
		[DefaultValue("")]
		public string ThreadId
		{
			get {
				try {
					return obj.GetCategory();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetCategory(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// To maps to the record's Suffix value.
		/// </summary>
		[DefaultValue("")]
		public string To
		{
			get {
				try {
					return obj.GetSuffix();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetSuffix(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}

		public void Dispose() 
		{
			// The record is disposed only if it implements IDisposable, but the reference is
			// cleared in every case.
			if (!(obj == null || !(obj is IDisposable)))
			{
				((IDisposable)obj).Dispose();
			}
			obj = null;
		}
		
		public object Clone() 
		{
			// The copy wraps the record's own Clone result, not the shared record.
			GLMessageInfo clone = new GLMessageInfo((Asn1Codec.ItemDetails)obj.Clone());
			return clone; 
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() 
		{
			// Returns an empty array when the record does not implement IDescriptiveProps.
			if (obj is Asn1Codec.IDescriptiveProps)
				return ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps();
			else
				return new string[]{};
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() 
		{
			// Returns false when the record lacks IDescriptiveProps.
			if (obj is Asn1Codec.IDescriptiveProps)
				return ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize();
			else
				return false;
		}
	}
}
