using System;
using Asn1Codec;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Read-only event data for a status line: the HTTP version string, a numeric status code and a
	/// description.
	/// </summary>
	public class OauthStatusEventArgs : System.EventArgs {
		public String HTTPVersion {
			get {
				return _HTTPVersion;
			}
		}
		public int StatusCode {
			get {
				return _StatusCode;
			}
		}
		public String Description {
			get {
				return _Description;
			}
		}
		internal String Charset = null;
		internal String _HTTPVersion = null;
		internal int _StatusCode = 0;
		internal String _Description = null;

		public OauthStatusEventArgs() {}
	}
}
