/*
 * Exposes an Asn1Codec.Annotation as a header with Field and Value properties that read and write
 * straight through to the stored object. Each Asn1Codec.ErrorCodeException from the annotation is
 * rethrown as a CloudMailException. The annotation is held by reference, so the list class can
 * wrap and unwrap it without copying.
 */
using System;
using System.ComponentModel;
using nsoftware.CloudMail;

namespace nsoftware.CloudMail {

	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class GLMessageHeader : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps
	{
		/// <summary>
		/// Every property, Clone and Unwrap go through this reference; Dispose sets it to null.
		/// </summary>
		private Asn1Codec.Annotation obj = null;

		public GLMessageHeader()
		{
			obj = new Asn1Codec.Annotation();
		}

		internal GLMessageHeader(Asn1Codec.Annotation obj) 
		{
			// Keeps the given annotation itself, so edits through this header change that same
			// object.
			this.obj = obj;
		}

		internal Asn1Codec.Annotation Unwrap() 
		{
			return obj;
		}

		/// <summary>
		/// Field reads and writes the annotation's key through GetKey and SetKey.
		/// </summary>
		[DefaultValue("")]
		public string Field
		{
			get {
				try {
					return obj.GetKey();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetKey(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public string Value
		{
			get {
				try {
					return obj.GetValue();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
			set {
				try {
					obj.SetValue(value);
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new nsoftware.CloudMail.CloudMailException(e);
				}
			}
		}

		public void Dispose() 
		{
			// Disposes the annotation only when it implements IDisposable, and clears the
			// reference either way.
			if (!(obj == null || !(obj is IDisposable)))
			{
				((IDisposable)obj).Dispose();
			}
			obj = null;
		}
		
		public object Clone() 
		{
			// The copy wraps the annotation's own Clone result, not the same object.
			GLMessageHeader clone = new GLMessageHeader((Asn1Codec.Annotation)obj.Clone());
			return clone; 
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() 
		{
			// Falls back to an empty array when the annotation does not implement
			// IDescriptiveProps.
			if (obj is Asn1Codec.IDescriptiveProps)
				return ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps();
			else
				return new string[]{};
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() 
		{
			// Falls back to false under the same condition.
			if (obj is Asn1Codec.IDescriptiveProps)
				return ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize();
			else
				return false;
		}
	}
}
