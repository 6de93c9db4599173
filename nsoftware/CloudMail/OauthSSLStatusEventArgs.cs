using System;
using Asn1Codec;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Read-only event data holding a single status message string.
	/// </summary>
	public class OauthSSLStatusEventArgs : System.EventArgs {
		internal static char[] Delimiters;
		public String Message {
			get {
				return _Message;
			}
		}
		internal String Charset = null;
		internal String _Message = null;

		public OauthSSLStatusEventArgs() {}
	}
}
