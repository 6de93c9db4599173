using System;
using Asn1Codec;

namespace nsoftware.CloudMail {
	/// <summary>
	/// Event data describing a server certificate through its raw bytes, subject, issuer and status
	/// text, together with an Accept flag that a handler may set.
	/// </summary>
	public class OauthSSLServerAuthenticationEventArgs : System.EventArgs {
		public byte[] CertEncodedB {
			get {
				return _CertEncodedB;
			}
		}
		/// <summary>
		/// Decoded again on each read, from the raw bytes through EncodingConverter with the
		/// Charset stored in this instance.
		/// </summary>
		public String CertEncoded {
			get {
				return EncodingConverter.GetString(CertEncodedB, Charset);
			}
		}
		public String CertSubject {
			get {
				return _CertSubject;
			}
		}
		public String CertIssuer {
			get {
				return _CertIssuer;
			}
		}
		public String Status {
			get {
				return _Status;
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
		internal byte[] _CertEncodedB = null;
		internal String _CertSubject = null;
		internal String _CertIssuer = null;
		internal String _Status = null;
		/// <summary>
		/// Accept starts false, so it is true only when something sets it.
		/// </summary>
		internal bool _Accept = false;

		public OauthSSLServerAuthenticationEventArgs() {}
	}
}
