/*
 * Read-only event data holding a numeric error code and a description, both set internally.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthErrorEventArgs : System.EventArgs {
		public int ErrorCode {
			get {
				return _ErrorCode;
			}
		}
		public String Description {
			get {
				return _Description;
			}
		}
		internal String Charset = null;
		internal int _ErrorCode = 0;
		internal String _Description = null;

		public OauthErrorEventArgs() {}
	}
}
