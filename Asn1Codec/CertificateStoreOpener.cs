/*
 * Opens a named certificate store through CertOpenStore's system-store provider, passing the
 * caller's flags through. A zero handle becomes an ErrorCodeException carrying the formatted last
 * OS error.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Asn1Codec {
internal sealed class CertificateStoreOpener
{
    internal static IntPtr OpenCertStore(int recipient, String storeName)
	{
		IntPtr storeHandle = WinSSL.CertOpenStore(
			10,         // using the system store
			0,                      // encoding
			IntPtr.Zero,            // cryptographic service provider
			recipient,            // dwFlags
			storeName                // store name
			);

		if (storeHandle == IntPtr.Zero)
		{
			String message = "Cannot open certificate store: " + NSSystem.FormatLastError();
			ErrorCodeException fe = new ErrorCodeException(271, message);
			throw fe;
		}

		return storeHandle;
	}

}
}
