/*
 * Event data whose URL and Command have public setters, so a handler can replace either value;
 * both start as null.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthLaunchBrowserEventArgs : System.EventArgs {
		public String URL {
			get {
				return _URL;
			}
			set {
				_URL = value;
			}
		}
		public String Command {
			get {
				return _Command;
			}
			set {
				_Command = value;
			}
		}
		internal String Charset = null;
		internal String _URL = null;
		internal String _Command = null;
		public OauthLaunchBrowserEventArgs() {}
	}
}
