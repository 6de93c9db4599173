using System;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Read-only event data holding just a direction code, which stays 0 until set internally.
	/// </summary>
	public class OauthStartTransferEventArgs : System.EventArgs {
		public int Direction {
			get {
				return _Direction;
			}
		}
		internal String Charset = null;
		internal int _Direction = 0;

		public OauthStartTransferEventArgs() {}
	}
}
