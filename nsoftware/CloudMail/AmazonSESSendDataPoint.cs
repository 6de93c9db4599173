/*
 * Wraps a native send data point record and exposes its counters and timestamp as read-only
 * properties. The public constructors build a new native record, while the internal one adopts an
 * existing record. Unwrap hands that record back, which is how AmazonSESSendDataPointList moves
 * items into and out of its native store.
 */
namespace nsoftware.CloudMail {
	using System;
	using System.ComponentModel;
	
	[TypeConverterAttribute(typeof(ExpandableObjectConverter))]
	public class AmazonSESSendDataPoint : ICloneable, IDisposable, Asn1Codec.IDescriptiveProps {
		private Asn1Codec.NativeSendDataPoint obj = null;
		public AmazonSESSendDataPoint() {
			obj = new Asn1Codec.NativeSendDataPoint();
		}
		public AmazonSESSendDataPoint(long bounces, long complaints, long deliveryAttempts, long rejects, String timestamp) {
			obj = new Asn1Codec.NativeSendDataPoint(bounces, complaints, deliveryAttempts, rejects, timestamp);
		}
		internal AmazonSESSendDataPoint(Asn1Codec.NativeSendDataPoint obj) {
			this.obj = obj;
		}
		internal Asn1Codec.NativeSendDataPoint Unwrap() {
			return obj;
		}
		/// <summary>
		/// Every getter here has the same shape: it makes one call on the record and rethrows the
		/// codec's ErrorCodeException as CloudMailException, while other exception types pass
		/// through unchanged.
		/// </summary>
		[DefaultValue(0)]
		public long Bounces {
			get {
				try {
					return obj.F();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue(0)]
		public long Complaints {
			get {
				try {
					return obj.s();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue(0)]
		public long DeliveryAttempts {
			get {
				try {
					return obj.U();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue(0)]
		public long Rejects {
			get {
				try {
					return obj.h();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		[DefaultValue("")]
		public String Timestamp {
			get {
				try {
					return obj.t();
				}
				catch(Asn1Codec.ErrorCodeException e) {
					throw new CloudMailException(e);
				}
			}
		}
		/// <summary>
		/// Disposes the native record only when it implements IDisposable, then drops it. After
		/// this, every getter and Clone throws NullReferenceException, which the catch blocks do
		/// not convert. A second call is harmless.
		/// </summary>
		public void Dispose() {
			if (!(obj == null || !(obj is System.IDisposable)  )) {
				((System.IDisposable)obj).Dispose();
			}
			obj = null;
		}
		public object Clone() {
			return new AmazonSESSendDataPoint((Asn1Codec.NativeSendDataPoint)obj.Clone());
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public String[] GetDescriptiveProps() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)obj).GetDescriptiveProps();
			}
			return new String[]{};
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is Asn1Codec.IDescriptiveProps) {
				return ((Asn1Codec.IDescriptiveProps)obj).GetShouldSerialize();
			}
			return false;
		}
	}
}
