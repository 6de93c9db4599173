/*
 * Read-only event data for one header, giving its field name and value as set internally.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthHeaderEventArgs : System.EventArgs {
		public String Field {
			get {
				return _Field;
			}
		}
		public String Value {
			get {
				return _Value;
			}
		}
		internal String Charset = null;
		internal String _Field = null;
		internal String _Value = null;

		public OauthHeaderEventArgs() {}
	}
}
