/*
 * Read-only event data holding a status code and a description, which are set only from inside the
 * assembly.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthConnectedEventArgs : System.EventArgs {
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
		internal int _StatusCode = 0;
		internal String _Description = null;

		public OauthConnectedEventArgs() {}
	}
}
