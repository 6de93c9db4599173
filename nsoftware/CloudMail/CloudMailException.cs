using System;
using System.Runtime.Serialization;
using Asn1Codec;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The exception the public CloudMail classes throw. It carries the error code of the failure in Code
	/// and its description in Message.
	/// </summary>
	[Serializable()]
	public class CloudMailException : Exception
	{
		private int code;

		public CloudMailException()
		{
		}

		public CloudMailException(string message) : base(message)
		{
		}

		public CloudMailException(string message, Exception inner) : base(message, inner)
		{
		}

		protected CloudMailException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			code = info.GetInt32("Code");
		}

		internal CloudMailException(ErrorCodeException e) : base(e.Message)
		{
			code = e.GetErrorCode();
		}

		/// <summary> The error code of the failure. </summary>
		public int Code
		{
			get
			{
				return code;
			}
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Code", code);
		}
	}
}
