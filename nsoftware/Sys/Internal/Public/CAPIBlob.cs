using System.ComponentModel;

using NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// An X.500 name encoded for CryptoAPI (CERT_NAME_BLOB): the text form is encoded by the existing
	/// <see cref="CertificateSubjectBlob"/>, whose buffer this object keeps alive while the blob is in use.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed class CAPIBlob
	{
		private readonly CertificateSubjectBlob subject = new CertificateSubjectBlob();

		/// <summary>
		/// Encodes a distinguished name given as text ("CN=..., O=..."); throws NSSystemException when it is not valid.
		/// </summary>
		internal void EncodeName(string name)
		{
			subject.EncodeSubject(name);
		}

		internal CRYPT_BLOB GetBlob()
		{
			return subject.GetBlob();
		}
	}
}
