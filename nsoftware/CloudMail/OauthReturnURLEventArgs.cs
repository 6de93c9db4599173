using System;
using Asn1Codec;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Event data in which URLPath and QueryString can only be read by handlers, while
	/// ResponseHeaders and ResponseBody have public setters so a handler can fill them in.
	/// </summary>
	public class OauthReturnURLEventArgs : System.EventArgs {
		public String URLPath {
			get {
				return _URLPath;
			}
		}
		public String QueryString {
			get {
				return _QueryString;
			}
		}
		public String ResponseHeaders {
			get {
				return _ResponseHeaders;
			}
			set {
				_ResponseHeaders = value;
			}
		}
		public String ResponseBody {
			get {
				return _ResponseBody;
			}
			set {
				_ResponseBody = value;
			}
		}
		internal String Charset = null;
		internal String _URLPath = null;
		internal String _QueryString = null;
		/// <summary>
		/// Both response fields start as null and stay null unless a handler assigns them.
		/// </summary>
		internal String _ResponseHeaders = null;
		internal String _ResponseBody = null;

		public OauthReturnURLEventArgs() {}
	}
}
