using System;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Read-only event data for one cookie: its name, value, expiry, domain, path and a secure
	/// flag.
	/// </summary>
	public class OauthSetCookieEventArgs : System.EventArgs {
		public String Name {
			get {
				return _Name;
			}
		}
		public String Value {
			get {
				return _Value;
			}
		}
		public String Expires {
			get {
				return _Expires;
			}
		}
		public String Domain {
			get {
				return _Domain;
			}
		}
		public String Path {
			get {
				return _Path;
			}
		}
		public bool Secure {
			get {
				return _Secure;
			}
		}
		internal String Charset = null;
		internal String _Name = null;
		internal String _Value = null;
		/// <summary>
		/// The expiry stays as the raw string and is not parsed into a date.
		/// </summary>
		internal String _Expires = null;
		internal String _Domain = null;
		internal String _Path = null;
		/// <summary>
		/// The secure flag starts false and each string field starts null until set internally.
		/// </summary>
		internal bool _Secure = false;

		public OauthSetCookieEventArgs() {}
	}
}
