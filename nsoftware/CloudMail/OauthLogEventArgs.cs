/*
 * Read-only event data for one log entry: a numeric level, the message text, and a log type
 * string.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthLogEventArgs : System.EventArgs {
		public int LogLevel {
			get {
				return _LogLevel;
			}
		}
		public String Message {
			get {
				return _Message;
			}
		}
		public String LogType {
			get {
				return _LogType;
			}
		}
		internal String Charset = null;
		internal int _LogLevel = 0;
		internal String _Message = null;
		internal String _LogType = null;

		public OauthLogEventArgs() {}
	}
}
