/*
 * Read-only event data pairing a connection event name with a status code and a description; the
 * backing fields can be set only from inside the assembly.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthConnectionStatusEventArgs : System.EventArgs {
		public String ConnectionEvent {
			get {
				return _ConnectionEvent;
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
		internal String _ConnectionEvent = null;
		internal int _StatusCode = 0;
		internal String _Description = null;

		public OauthConnectionStatusEventArgs() {}
	}
}
