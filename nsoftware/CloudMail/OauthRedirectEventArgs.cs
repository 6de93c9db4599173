/*
 * Event data giving a redirect Location, which handlers can only read, and an Accept flag, which
 * handlers may set and which starts false.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthRedirectEventArgs : System.EventArgs {
		public String Location {
			get {
				return _Location;
			}
		}
		public bool Accept {
			get {
				return _Accept;
			}
			set {
				_Accept = value;
			}
			}
		internal String Charset = null;
		internal String _Location = null;
		internal bool _Accept = false;

		public OauthRedirectEventArgs() {}
	}
}
