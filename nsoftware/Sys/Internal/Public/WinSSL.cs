using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Entry points of the Windows crypto and SSPI libraries as the rest of the code calls them. Functions that live
	/// in a different library depending on the platform (advapi32.dll or coredll.dll on Windows CE; security.dll,
	/// secur32.dll or schannel.dll for SSPI) are delegates bound once to the right declaration of
	/// <see cref="NativeMethods"/>; the crypt32 functions are wrappers that take and return handles as IntPtr.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class WinSSL
	{
		/// <summary>
		/// PFN_CERT_ENUM_SYSTEM_STORE: called by CertEnumSystemStore for each system store.
		/// </summary>
		internal delegate bool StoreEnumCallbackDelegate(IntPtr pvSystemStore, uint dwFlags, IntPtr pStoreInfo, IntPtr pvReserved, IntPtr pvArg);

		internal delegate bool CryptAcquireContextFunc(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
		internal delegate bool CryptReleaseContextFunc(IntPtr hProv, uint dwFlags);
		internal delegate bool CryptGenKeyFunc(IntPtr hProv, int Algid, uint dwFlags, ref IntPtr hKey);
		internal delegate bool CryptDestroyKeyFunc(IntPtr hKey);
		internal delegate bool CryptGetUserKeyFunc(IntPtr hProv, int dwKeySpec, ref IntPtr phUserKey);
		internal delegate bool CryptExportKeyFunc(IntPtr hKey, IntPtr hExpKey, int dwBlobType, int dwFlags, byte[] pbData, ref int pdwDataLen);
		internal delegate bool CryptImportKeyFunc(IntPtr hProv, byte[] pbData, int dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr hKey);
		internal delegate uint NCryptSetPropertyFunc(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, uint dwFlags);
		internal delegate uint NCryptExportKeyFunc(IntPtr hKey, IntPtr hExportKey, string pszBlobType, IntPtr pParameterList, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);
		internal delegate int DeleteSecurityContextFunc(SecHandle phContext);
		internal unsafe delegate int EncryptMessageFunc(SecHandle phContext, uint fQOP, void* pMessage, uint MessageSeqNo);
		internal unsafe delegate int DecryptMessageFunc(SecHandle phContext, void* pMessage, uint MessageSeqNo, int* pfQOP);
		internal delegate int ApplyControlTokenFunc(SecHandle phContext, ref SecBufferDesc pInput);

		private static readonly bool IsWinCE = Environment.OSVersion.Platform == PlatformID.WinCE;

		internal static readonly CryptAcquireContextFunc CryptAcquireContext = IsWinCE
			? new CryptAcquireContextFunc(NativeMethods.CryptAcquireContextCoredll)
			: new CryptAcquireContextFunc(NativeMethods.CryptAcquireContext);
		internal static readonly CryptReleaseContextFunc CryptReleaseContext = IsWinCE
			? new CryptReleaseContextFunc(NativeMethods.CryptReleaseContextCoredll)
			: new CryptReleaseContextFunc(NativeMethods.CryptReleaseContext);
		internal static readonly CryptGenKeyFunc CryptGenKey = IsWinCE
			? new CryptGenKeyFunc(NativeMethods.CryptGenKeyCoredll)
			: new CryptGenKeyFunc(NativeMethods.CryptGenKey);
		internal static readonly CryptDestroyKeyFunc CryptDestroyKey = IsWinCE
			? new CryptDestroyKeyFunc(NativeMethods.CryptDestroyKeyCoredll)
			: new CryptDestroyKeyFunc(NativeMethods.CryptDestroyKey);
		internal static readonly CryptGetUserKeyFunc CryptGetUserKey = IsWinCE
			? new CryptGetUserKeyFunc(NativeMethods.CryptGetUserKeyCoredll)
			: new CryptGetUserKeyFunc(NativeMethods.CryptGetUserKey);
		internal static readonly CryptExportKeyFunc CryptExportKey = IsWinCE
			? new CryptExportKeyFunc(NativeMethods.CryptExportKeyCoredll)
			: new CryptExportKeyFunc(NativeMethods.CryptExportKey);
		internal static readonly CryptImportKeyFunc CryptImportKey = IsWinCE
			? new CryptImportKeyFunc(NativeMethods.CryptImportKeyCoredll)
			: new CryptImportKeyFunc(NativeMethods.CryptImportKey);
		internal static readonly NCryptSetPropertyFunc NCryptSetProperty = new NCryptSetPropertyFunc(NativeMethods.NCryptSetProperty);
		internal static readonly NCryptExportKeyFunc NCryptExportKey = new NCryptExportKeyFunc(NativeMethods.NCryptExportKey);

		// SSPI: security.dll on Windows NT, schannel.dll on Windows 9x, secur32.dll on Windows CE.
		internal static readonly DeleteSecurityContextFunc DeleteSecurityContext = ForPlatform<DeleteSecurityContextFunc>(
			NativeMethods.DeleteSecurityContext, NativeMethods.DeleteSecurityContextSchannel, NativeMethods.DeleteSecurityContextSecur32);
		internal static readonly unsafe EncryptMessageFunc EncryptMessage = ForPlatform<EncryptMessageFunc>(
			NativeMethods.EncryptMessage, NativeMethods.SealMessageSchannel, NativeMethods.SealMessageSecur32);
		internal static readonly unsafe DecryptMessageFunc DecryptMessage = ForPlatform<DecryptMessageFunc>(
			NativeMethods.DecryptMessage, NativeMethods.UnsealMessageSchannel, NativeMethods.UnsealMessageSecur32);
		internal static readonly ApplyControlTokenFunc ApplyControlToken = ForPlatform<ApplyControlTokenFunc>(
			NativeMethods.ApplyControlToken, NativeMethods.ApplyControlTokenSchannel, NativeMethods.ApplyControlTokenSecur32);

		/// <summary>
		/// The declaration for this platform: Windows NT, Windows 9x or Windows CE.
		/// </summary>
		private static T ForPlatform<T>(T windowsNT, T windows9x, T windowsCE)
		{
			switch (Environment.OSVersion.Platform)
			{
			case PlatformID.Win32Windows:
				return windows9x;
			case PlatformID.WinCE:
				return windowsCE;
			default:
				return windowsNT;
			}
		}

		internal static IntPtr CertCreateCertificateContext(int dwCertEncodingType, byte[] pbCertEncoded, int cbCertEncoded)
		{
			return NativeMethods.CertCreateCertificateContext(dwCertEncodingType, pbCertEncoded, cbCertEncoded);
		}

		internal static unsafe IntPtr CertDuplicateCertificateContext(IntPtr pCertContext)
		{
			return (IntPtr)NativeMethods.CertDuplicateCertificateContext((CERT_CONTEXT*)pCertContext);
		}

		internal static unsafe bool CertFreeCertificateContext(IntPtr pCertContext)
		{
			return NativeMethods.CertFreeCertificateContext((CERT_CONTEXT*)pCertContext) != 0;
		}

		internal static void CertFreeCertificateChain(IntPtr pChainContext)
		{
			NativeMethods.CertFreeCertificateChain(pChainContext);
		}

		internal static IntPtr CertOpenStore(int lpszStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, string pvPara)
		{
			return NativeMethods.CertOpenStore(lpszStoreProvider, dwMsgAndCertEncodingType, hCryptProv, dwFlags, pvPara);
		}

		internal static bool CertCloseStore(IntPtr hCertStore, int dwFlags)
		{
			return NativeMethods.CertCloseStore(hCertStore, dwFlags);
		}

		internal static bool CertEnumSystemStore(uint dwFlags, IntPtr pvSystemStoreLocationPara, IntPtr pvArg, StoreEnumCallbackDelegate pfnEnum)
		{
			return NativeMethods.CertEnumSystemStore((int)dwFlags, pvSystemStoreLocationPara, pvArg, pfnEnum);
		}

		internal static unsafe IntPtr CertFindCertificateInStore(IntPtr hCertStore, int dwCertEncodingType, int dwFindFlags, int dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext)
		{
			return (IntPtr)NativeMethods.CertFindCertificateInStore(hCertStore, dwCertEncodingType, dwFindFlags, dwFindType, pvFindPara, (CERT_CONTEXT*)pPrevCertContext);
		}

		internal static unsafe bool CertAddCertificateContextToStore(IntPtr hCertStore, IntPtr pCertContext, int dwAddDisposition)
		{
			return NativeMethods.CertAddCertificateContextToStore(hCertStore, (CERT_CONTEXT*)pCertContext, dwAddDisposition, null);
		}

		internal static bool CertDeleteCertificateFromStore(IntPtr pCertContext)
		{
			return NativeMethods.CertDeleteCertificateFromStore(pCertContext);
		}

		internal static unsafe bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData)
		{
			return NativeMethods.CertGetCertificateContextProperty((CERT_CONTEXT*)pCertContext, dwPropId, pvData, ref pcbData);
		}

		internal static unsafe bool CryptAcquireCertificatePrivateKey(IntPtr pCertContext, int dwFlags, ref IntPtr hCryptProvOrNCryptKey, ref int dwKeySpec, ref bool pfCallerFreeProvOrNCryptKey)
		{
			return NativeMethods.CryptAcquireCertificatePrivateKey((CERT_CONTEXT*)pCertContext, dwFlags, null, ref hCryptProvOrNCryptKey, ref dwKeySpec, ref pfCallerFreeProvOrNCryptKey);
		}

		internal static bool CryptDecodeObject(int dwCertEncodingType, int lpszStructType, byte[] pbEncoded, int cbEncoded, int dwFlags, byte[] pvStructInfo, ref int pcbStructInfo)
		{
			return NativeMethods.CryptDecodeObject(dwCertEncodingType, lpszStructType, pbEncoded, cbEncoded, dwFlags, pvStructInfo, ref pcbStructInfo);
		}

		/// <summary>
		/// Exports a store as a PFX (PKCS#12) blob protected by the password; null when the export fails.
		/// </summary>
		internal static unsafe byte[] PFXExportCertStore(IntPtr hStore, string szPassword, uint dwFlags)
		{
			CRYPT_BLOB blob = new CRYPT_BLOB();
			if (!NativeMethods.PFXExportCertStoreEx(hStore, &blob, szPassword, null, dwFlags))
			{
				return null;
			}
			byte[] pfx = new byte[blob.cbData];
			fixed (byte* data = pfx)
			{
				blob.pbData = (IntPtr)data;
				if (!NativeMethods.PFXExportCertStoreEx(hStore, &blob, szPassword, null, dwFlags))
				{
					return null;
				}
			}
			if (blob.cbData < pfx.Length)
			{
				Array.Resize(ref pfx, blob.cbData);
			}
			return pfx;
		}
	}
}
