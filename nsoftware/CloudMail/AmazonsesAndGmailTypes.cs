/*
 * Handles licensing for the Amazonses component, supplies an editor for its About property, and
 * defines the event-argument classes for the Gmail component. At runtime the license provider
 * looks for a key saved in the license context, passes it to the Amazonses instance and returns it
 * in a LicenseBlob. When no saved key is found, it asks LicenseHelper for one, saves it into the
 * context and returns an empty blob. Each event-argument class exposes read-only properties over
 * internal fields that code inside the assembly sets. Two of them decode byte-array fields with
 * their Charset.
 */
using Asn1Codec;
using System;
using System.ComponentModel;
using System.Text;
namespace nsoftware.CloudMail {
	internal sealed class AmazonsesExtraValues: LicenseProvider {
		/// <summary>
		/// Returns null when context is null. Otherwise it returns a blob of the saved key when one
		/// exists at runtime, or a LicenseBlob built from null.
		/// </summary>
		public override License GetLicense(LicenseContext context, Type type, Object instance, Boolean allowExceptions) {
			LicenseBlob lcns = null;
			if (null != context) {
				if (context.UsageMode == LicenseUsageMode.Runtime) {
					/* At runtime, a license key may have been saved in the license context.
					 * Check for it here and explicitly set it. */
					String lic = null;
					// A SecurityException here is swallowed, so lic stays null and control falls
					// through to the key-creation branch.
					try { lic = context.GetSavedLicenseKey(type, null); }
					catch (System.Security.SecurityException) { }
					if (null != lic) {
						// A "\0" terminator is appended before the key is encoded with the system
						// default encoding, so a three-character ASCII key yields four bytes.
						lcns = new LicenseBlob(Encoding.Default.GetBytes(lic + "\0"));
						// Requires instance to be a non-null Amazonses whenever a saved key
						// exists.
						Amazonses obj = (Amazonses)instance;
						obj.RuntimeLicense = lic;
					}
					if (null != lcns) return lcns;
				}

				// lcns is null on every path that reaches this test, because a non-null blob has
				// already been returned above.
				if (null == lcns) {
					/* No saved key was found, (possibly) create one */
					String key = null;
					int state = 0;
					// Any exception leaves key null, so nothing is saved and the empty blob is
					// still returned. The state value set by reference is not read afterwards.
					try { key = LicenseHelper.s(0x10, type, ref state); }
					catch (Exception) { }
					if (null != key) context.SetSavedLicenseKey(type, key);
				}
				return new LicenseBlob(null);
			}
			return null;
		}
	}
}
namespace nsoftware.CloudMail {
	/// <summary>
	/// TypeEditor for the About property.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class AboutAmazonsesTypeEditor: TypeEditorBase {
		/// <summary>
		/// Passes all three arguments and the constant 0x10 to the inherited s and returns its
		/// result unchanged.
		/// </summary>
		public override Object EditValue(ITypeDescriptorContext context, IServiceProvider provider, Object value){
			return s(0x10, context, provider, value);
		}
	}
}
namespace nsoftware.CloudMail{
	public class GmailErrorEventArgs : EventArgs{
		/// <summary>
		/// Every event-args class carries this Charset. It is read only where a byte-array field is
		/// decoded into a string.
		/// </summary>
		internal string Charset = null;

		public Int32 ErrorCode { get { return _ErrorCode; } }
		internal Int32 _ErrorCode = 0;

		public String Description { get { return _Description; } }
		internal String _Description = null;
	}
}
namespace nsoftware.CloudMail{
	public class GmailLogEventArgs : EventArgs{
		internal string Charset = null;

		public Int32 LogLevel { get { return _LogLevel; } }
		internal Int32 _LogLevel = 0;

		public String Message { get { return _Message; } }
		internal String _Message = null;

		public String LogType { get { return _LogType; } }
		internal String _LogType = null;
	}
}
namespace nsoftware.CloudMail{
	public class GmailMessageHeaderEventArgs : EventArgs{
		internal string Charset = null;

		public String Field { get { return _Field; } }
		internal String _Field = null;

		public String Value { get { return _Value; } }
		internal String _Value = null;
	}
}
namespace nsoftware.CloudMail{
	public class GmailMessageInfoEventArgs : EventArgs{
		internal string Charset = null;

		public String Id { get { return _Id; } }
		internal String _Id = null;

		public String ThreadId { get { return _ThreadId; } }
		internal String _ThreadId = null;

		public String HistoryId { get { return _HistoryId; } }
		internal String _HistoryId = null;

		public String InternalDate { get { return _InternalDate; } }
		internal String _InternalDate = null;

		public String Subject { get { return _Subject; } }
		internal String _Subject = null;

		public String Labels { get { return _Labels; } }
		internal String _Labels = null;

		public String From { get { return _From; } }
		internal String _From = null;

		public String SentTo { get { return _SentTo; } }
		internal String _SentTo = null;

		public String Cc { get { return _Cc; } }
		internal String _Cc = null;

		public String Bcc { get { return _Bcc; } }
		internal String _Bcc = null;

		public String Snippet { get { return _Snippet; } }
		internal String _Snippet = null;

		public Int32 Size { get { return _Size; } }
		internal Int32 _Size = 0;
	}
}
namespace nsoftware.CloudMail{
	public class GmailMessagePartEventArgs : EventArgs{
		internal string Charset = null;

		public String Id { get { return _Id; } }
		internal String _Id = null;

		public String AttachmentId { get { return _AttachmentId; } }
		internal String _AttachmentId = null;

		public String Filename { get { return _Filename; } }
		internal String _Filename = null;

		public String ContentType { get { return _ContentType; } }
		internal String _ContentType = null;

		public Int32 Size { get { return _Size; } }
		internal Int32 _Size = 0;

		public String Data { get { return _Data; } }
		internal String _Data = null;
	}
}
namespace nsoftware.CloudMail{
	public class GmailSSLServerAuthenticationEventArgs : EventArgs{
		internal string Charset = null;

		public Byte[] CertEncodedB { get { return _CertEncodedB; } }
		/// <summary>
		/// Decodes the certificate bytes with Charset on every read rather than caching the string.
		/// </summary>
		public String CertEncoded { get{ return EncodingConverter.GetString(CertEncodedB, Charset) ; } }
		internal Byte[] _CertEncodedB = null;

		public String CertSubject { get { return _CertSubject; } }
		internal String _CertSubject = null;

		public String CertIssuer { get { return _CertIssuer; } }
		internal String _CertIssuer = null;

		public String Status { get { return _Status; } }
		internal String _Status = null;

		/// <summary>
		/// Accept is the only property a handler can set. It starts false, so the certificate stays
		/// unaccepted unless the handler changes it.
		/// </summary>
		public Boolean Accept { get { return _Accept; } set { _Accept = value; } }
		internal Boolean _Accept = false;
	}
}
namespace nsoftware.CloudMail{
	public class GmailSSLStatusEventArgs : EventArgs{
		internal string Charset = null;

		public String Message { get { return _Message; } }
		internal String _Message = null;
	}
}
namespace nsoftware.CloudMail{
	public class GmailTransferEventArgs : EventArgs{
		internal string Charset = null;

		public Int32 Direction { get { return _Direction; } }
		internal Int32 _Direction = 0;

		/// <summary>
		/// Declared as long, so byte counts above Int32.MaxValue still fit.
		/// </summary>
		public long BytesTransferred { get { return _BytesTransferred; } }
		internal long _BytesTransferred = 0;

		public Int32 PercentDone { get { return _PercentDone; } }
		internal Int32 _PercentDone = 0;

		public Byte[] TextB { get { return _TextB; } }
		/// <summary>
		/// Like CertEncoded, Text decodes TextB with Charset on each access.
		/// </summary>
		public String Text { get{ return EncodingConverter.GetString(TextB, Charset) ; } }
		internal Byte[] _TextB = null;
	}
}
