/*
 * Read-only event data holding just a direction code, which stays 0 until set internally.
 */
using System;

namespace nsoftware.CloudMail {
	public class OauthEndTransferEventArgs : System.EventArgs {
		public int Direction {
			get {
				return _Direction;
			}
		}
		internal String Charset = null;
		internal int _Direction = 0;

		public OauthEndTransferEventArgs() {}
	}
}
