/*
 * An exception type derived from CloudMailException that adds no state of its own; every
 * constructor with arguments, including the serialization constructor and the internal one that
 * wraps an ErrorCodeException, passes them straight to the base.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Serialization;
using Asn1Codec;

namespace nsoftware.CloudMail {
	[Serializable()]
	public class CloudMailOauthException : CloudMailException {
		public CloudMailOauthException() { }
		public CloudMailOauthException(string msg) : base(msg) { }
		public CloudMailOauthException(string msg, System.Exception e) : base(msg, e) { }
		protected CloudMailOauthException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
		/// <summary>
		/// Callers must hold serialization-formatter permission; with no added fields, only the
		/// base class data gets written.
		/// </summary>
		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
			base.GetObjectData(info, context);
		}
		internal CloudMailOauthException(ErrorCodeException e) : base(e) {}
	}
}
