/*
 * Presents an Asn1Codec.ContactDetails record as one part of a message by forwarding each property
 * getter to the record and rethrowing Asn1Codec.ErrorCodeException as CloudMailException. Only
 * Size has a setter; AttachmentId, ContentType, Data, Filename and Id are read-only strings.
 */
using System;
using System.ComponentModel;
using nsoftware.CloudMail;

namespace nsoftware.CloudMail {

	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class GLMessagePart : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps
	{
		/// <summary>
		/// Shared by reference through the internal constructor and Unwrap; Dispose sets it to
		/// null.
		/// </summary>
		private Asn1Codec.ContactDetails obj = null;

		public GLMessagePart()
		{
			obj = new Asn1Codec.ContactDetails();
		}

		internal GLMessagePart(Asn1Codec.ContactDetails obj) 
		{
			this.obj = obj;
		}

		internal Asn1Codec.ContactDetails Unwrap() 
		{
			return obj;
		}

		/// <summary>
		/// AttachmentId reads the record's Email value.
		/// </summary>
		[DefaultValue("")]
		public string AttachmentId
		{
			get {
				try {
					return obj.GetEmail();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// ContentType reads the record's Address value.
		/// </summary>
		[DefaultValue("")]
		public string ContentType
		{
			get {
				try {
					return obj.GetAddress();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Data reads the record's Notes value and returns it as a string.
		/// </summary>
		[DefaultValue("")]
		public string Data
		{
			get {
				try {
					return obj.GetNotes();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Filename reads the record's Phone value.
		/// </summary>
		[DefaultValue("")]
		public string Filename
		{
			get {
				try {
					return obj.GetPhone();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Id reads the record's Name value.
		/// </summary>
		[DefaultValue("")]
		public string Id
		{
			get {
				try {
					return obj.GetName();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Size maps to the record's integer Rating value and is the one property that can be
		/// written.
		/// </summary>
		[DefaultValue(0)]
		public int Size
		{
			get {
				try {
					return obj.GetRating();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetRating(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}

		public void Dispose() 
		{
			// Disposes the record only if it implements IDisposable, then clears the reference
			// either way.
			if (!(obj == null || !(obj is IDisposable)))
			{
				((IDisposable)obj).Dispose();
			}
			obj = null;
		}
		
		public object Clone() 
		{
			// Wraps the record's Clone result, so the copy does not hold the same record object.
			GLMessagePart clone = new GLMessagePart((Asn1Codec.ContactDetails)obj.Clone());
			return clone; 
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() 
		{
			// An empty array stands in when the record lacks IDescriptiveProps.
			if (obj is Asn1Codec.IDescriptiveProps)
				return ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps();
			else
				return new string[]{};
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() 
		{
			// False is returned under the same condition.
			if (obj is Asn1Codec.IDescriptiveProps)
				return ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize();
			else
				return false;
		}
	}
}
