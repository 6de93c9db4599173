using System;
using Asn1Codec;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Read-only event data for transfer progress: a direction, a byte count, a percentage and the
	/// chunk's raw bytes.
	/// </summary>
	public class OauthTransferEventArgs : System.EventArgs {
		public int Direction {
			get {
				return _Direction;
			}
		}
		/// <summary>
		/// Held as a long, so counts larger than an int's range are not cut off.
		/// </summary>
		public long BytesTransferred {
			get {
				return _BytesTransferred;
			}
		}
		public int PercentDone {
			get {
				return _PercentDone;
			}
		}
		public byte[] TextB {
			get {
				return _TextB;
			}
		}
		public String Text {
			get {
				// The text is decoded from TextB with Charset on each read; nothing caches it.
				return EncodingConverter.GetString(TextB, Charset);
			}
		}
		internal String Charset = null;
		internal int _Direction = 0;
		internal long _BytesTransferred = 0;
		internal int _PercentDone = 0;
		internal byte[] _TextB = null;
		public OauthTransferEventArgs() {}
	}
}
