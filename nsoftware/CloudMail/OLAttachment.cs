/*
 * Represents one mail attachment as a thin wrapper over an Asn1Codec.AttachmentData object holding
 * its name, file path, content metadata, inline flag, size and data. Each property calls the
 * matching accessor on that object and rethrows Asn1Codec.ErrorCodeException as
 * CloudMailException. Data can be supplied as a file path, a stream, a byte array or a string. A
 * string is converted with the encoding the inner object reports.
 */
namespace nsoftware.CloudMail {
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Text;
	using System.ComponentModel.Design;
	using System.Windows.Forms;
	using System.Drawing;
	using nsoftware.async;
	using nsoftware;

	/// <summary>
	/// ExpandableObjectConverter and the DefaultValue attributes let a property grid expand the
	/// attachment and tell default values from set ones.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))] public class OLAttachment : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps {
		private Asn1Codec.AttachmentData obj = null;

		public OLAttachment() {
			obj = new Asn1Codec.AttachmentData();
	 	}

		public OLAttachment(string file) {
			obj = new Asn1Codec.AttachmentData(file);
	 	}

		public OLAttachment(string name, string file) {
			obj = new Asn1Codec.AttachmentData(name, file);
	 	}

		public OLAttachment(string name, Stream inputStream) {
			// The Stream is cast to Asn1Codec.ByteStream before it is passed on, as the
			// InputStream setter also does.
			obj = new Asn1Codec.AttachmentData(name, (Asn1Codec.ByteStream)inputStream);
	 	}

		/// <summary>
		/// Wraps the given data object by reference, without copying it.
		/// </summary>
		internal OLAttachment(Asn1Codec.AttachmentData obj) {
			this.obj = obj;
	 	}

		internal Asn1Codec.AttachmentData Unwrap() {
			return obj;
		}

		[DefaultValue("")]
		public string AttachmentType {
			get {
				try {
					// AttachmentType, ContentLocation, ContentType and Id have getters only here;
					// Name, File, ContentId and the data members can be set.
					return obj.GetAttachmentType();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string ContentId {
			get {
				try {
					return obj.GetContentId();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetContentId( value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string ContentLocation {
			get {
				try {
					return obj.GetContentLocation();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string ContentType {
			get {
				try {
					return obj.GetContentType();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		public byte[] DataB {
			get {
				try {
					return obj.GetData();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					// Passes a copy of the array, so later changes to the caller's array do not
					// reach the attachment; null stays null.
					obj.SetData( value != null ? (byte[])value.Clone() : null );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		public string Data {
			get {
				try {
					// Decodes with the encoding from obj.GetEncoding(), and the setter encodes
					// with the same one, so Data and DataB are two views of the same bytes.
					return Asn1Codec.EncodingConverter.GetString(obj.GetData(), obj.GetEncoding());
				} catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetData(Asn1Codec.EncodingConverter.GetBytes(value, obj.GetEncoding()));
				} catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		public void SetData(byte[] data, int offset, int length) {
			try {
				// Unlike the DataB setter, passes the caller's array to the inner object without
				// copying it first, together with offset and length.
				obj.SetData( data, offset, length );
			}
			catch (Asn1Codec.ErrorCodeException ex) {
				throw new CloudMailException(ex);
			}
		}

		[DefaultValue("")]
		public string File {
			get {
				try {
					return obj.GetFile();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetFile( value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Id {
			get {
				try {
					return obj.GetId();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		/// <summary>
		/// Hidden from the property grid and from designer serialization; the getter casts the
		/// inner stream back to Stream.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Stream InputStream {
			get {
				try {
					return (Stream)obj.GetInputStream();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetInputStream( (Asn1Codec.ByteStream)value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue(false)]
		public bool IsInline {
			get {
				try {
					return obj.IsInline();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetInline( value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string LastModifiedDate {
			get {
				try {
					return obj.GetLastModifiedDate();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					obj.SetLastModifiedDate( value );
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

		[DefaultValue(0)]
		public int Size {
			get {
				try {
					return obj.GetSize();
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
			set {
				try {
					// Size is set on its own; nothing in this class ties it to the length of the
					// data.
					obj.SetSize( value );
				}
				catch (Asn1Codec.ErrorCodeException ex) {
					throw new CloudMailException(ex);
				}
			}
		}



		public void Dispose() {
			// Disposes the inner object only if it implements IDisposable, then clears it, so
			// properties and Clone used afterwards throw NullReferenceException.
			if ((obj != null) && (obj is IDisposable)) ((IDisposable)obj).Dispose();
			obj = null;
		}

		public object Clone() {
			// Wraps the inner object's own Clone result rather than sharing it.
			return new OLAttachment((Asn1Codec.AttachmentData)obj.Clone());
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			return obj is Asn1Codec.IDescriptiveProps ? ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps() : new string[0];
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			// Returns false when the inner object does not implement Asn1Codec.IDescriptiveProps.
			return obj is Asn1Codec.IDescriptiveProps ? ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize() : false;
		}
	}
}
