/*
 * Wraps a CryptoAPI provider context and one key handle. AcquireContextWithFlags releases any held
 * handles and opens a provider; GenerateKeyWithFlags or ImportKey then fill the key handle using
 * that context. ReleaseHandles, which the finalizer also runs, frees both handles and zeroes both
 * fields, so calling it again is harmless.
 */
using System;

using nsoftware.Sys.Internal.Public;

namespace Asn1Codec {
internal sealed class KeyContainer
{
	// Members
	private IntPtr hProv;
	private IntPtr hKey;

	// Methods
	internal KeyContainer()
	{
		hProv = IntPtr.Zero;
		hKey = IntPtr.Zero;
	}

	~KeyContainer() { ReleaseHandles(); }

	internal IntPtr GetProviderHandle() {
		return hProv;
	}
	
	internal void ReleaseHandles()
	{
		ReleaseContext();
		DestroyKey();
	}

	private void ReleaseContext() {

		if (hProv != IntPtr.Zero) {
			WinSSL.CryptReleaseContext.Invoke(hProv, 0);
			hProv = IntPtr.Zero;
		}
	}

	private void DestroyKey() {

		if (hKey != IntPtr.Zero) {
			WinSSL.CryptDestroyKey.Invoke(hKey);
			hKey = IntPtr.Zero;
		}
	}

	/// <summary>
	/// If a colon appears past the first character, the text after it is parsed as the type and
	/// stripped from provName. Otherwise a case-insensitive match against known names picks the
	/// type, and null, empty or unknown names give 1. For example, "MyCSP:24" sets provName to
	/// "MyCSP" and returns 24. "MyCSP:abc" fails to parse, matches no name, stays unchanged and
	/// returns 1.
	/// </summary>
	public static uint ParseProviderType(ref String provName) {

		int index;
		uint type;

		if (TextUtil.IsNullOrEmpty(provName)) {
			return 1;
		}

		index = provName.IndexOf(':');

		if (index > 0) {
			try {
				uint provType = UInt32.Parse(provName.Substring(index + 1));
				provName = provName.Substring(0, index);
				return provType;				
			}
			catch (Exception) {
			}
		}

		if (String.Compare(provName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true) == 0) {
			type = 13;
		}
		else if (String.Compare(provName, "Microsoft Base DSS Cryptographic Provider", true) == 0) {
			type = 3;
		}
		else if (String.Compare(provName, "Microsoft DH SChannel Cryptographic Provider", true) == 0) {
			type = 18;
		}
		else if (String.Compare(provName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true) == 0) {
			type = 13;
		}
		else if (String.Compare(provName, "Microsoft Enhanced RSA and AES Cryptographic Provider", true) == 0) {
			type = 24;
		}
		else if (String.Compare(provName, "Microsoft RSA SChannel Cryptographic Provider", true) == 0) {
			type = 12;
		}
		else {
			type = 1;
		}

		return type;
	}

	internal void AcquireContext(String csp, String container) {
		AcquireContextWithFlags(csp, container, 0);
	}

	internal void AcquireContextWithFlags(String provName, String containerName, uint flags) {
		bool success;
		String errMessage;

		ReleaseHandles();

		if (provName != null && provName.Length == 0) {
			provName = null;
		}

        uint type = ParseProviderType(ref provName);
		
		success = WinSSL.CryptAcquireContext.Invoke(ref hProv, containerName, provName, type, flags);

		if (!success) {
			// Without the silent flag, one specific failure code triggers a retry with the
			// create-new-container flag added, and any other failure throws. With the silent flag
			// set, a failure returns without throwing.
			if ((flags & 0x00000010) != 0x00000010) { // Did not specify silent mode. Try to create a new container.
				if (unchecked((int)0x80090016) == NSSystem.GetLastError()) {
					success = WinSSL.CryptAcquireContext.Invoke(ref hProv, containerName, provName, type, 0x00000008 | flags);
					if (!success) {
						errMessage = String.Format("Could not create new keyset: {0}", NSSystem.FormatLastError());
						throw new ErrorCodeException(221, errMessage);
					}
				}
				else {
					errMessage = String.Format("Could not acquire CSP: {0}", NSSystem.FormatLastError());
					throw new ErrorCodeException(221, errMessage);
				}
			}
		}
	}

	internal void GenerateKey(int uiType, uint dwBits) {
		GenerateKeyWithFlags(uiType, dwBits, 1);
	}

	internal void GenerateKeyWithFlags(int uiType, uint dwBits, int exportable) {
		// Key size goes in the upper 16 bits of the flags and exportable in the low bits. For
		// example, 2048 bits with exportable 1 gives 0x08000001.
		bool success = WinSSL.CryptGenKey.Invoke(hProv, uiType, (dwBits << 16) | (uint)exportable, ref hKey);
		if (!success) {
			throw new ErrorCodeException(222, "Could not generate key.");
		}
	}

	internal void ImportKey(byte[] data, uint dwKeyType) {
		bool success = WinSSL.CryptImportKey.Invoke(hProv, data, data.Length, IntPtr.Zero, dwKeyType, ref hKey);
		if (!success) {
			throw new IdentifiedItem(NSSystem.GetLastError(),"Could not import key.");
		}
	}
}
}
