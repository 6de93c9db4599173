/*
 * Declares Windows native bindings for SSPI message protection, CryptoAPI and CNG key handling,
 * certificate stores and chains, and Winsock service lookup, along with small managed helpers
 * around them. NativeMethods is a flat set of P/Invoke entry points. Several functions are bound
 * two or three times from different libraries, so a caller can pick whichever library exists.
 * CertificateSubjectBlob encodes a subject string into a pinned buffer and keeps it pinned, so its
 * CRYPT_BLOB pointer stays usable by later native calls. ServiceLookup wraps each getservbyname or
 * getservbyport query in WSAStartup and WSACleanup and copies the result out before cleanup;
 * WsaDataLayout only supplies the size of the buffer WSAStartup writes into.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32;
using System.Text;

using nsoftware.Sys.Internal.Public;

namespace NativeInterop {
/// <summary>
/// P/Invoke resolves each library and export lazily, on the first call of that binding. A missing
/// library such as coredll.dll or schannel.dll therefore raises DllNotFoundException only when that
/// particular variant is invoked, not when the class loads.
/// </summary>
internal sealed class NativeMethods : SecurityBase 
{
  internal static byte[] sharedBuffer;

  /// <summary>
  /// The security.dll, secur32.dll and schannel.dll bindings come in triples, where EntryPoint maps
  /// each suffixed C# name to the same export. The exception is the secur32 and schannel variants
  /// of DecryptMessage and EncryptMessage, which bind the exports UnsealMessage and SealMessage.
  /// </summary>
  [DllImport("security.dll")]
  internal static extern int DeleteSecurityContext(SecHandle phContext);
  [DllImport("secur32.dll", EntryPoint = "DeleteSecurityContext")]
  internal static extern int DeleteSecurityContextSecur32(SecHandle phContext);
  [DllImport("schannel.dll", EntryPoint = "DeleteSecurityContext")]
  internal static extern int DeleteSecurityContextSchannel(SecHandle phContext);
  /// <summary>
  /// pMessage points to a SecBufferDesc that the caller must keep fixed for the whole call. On
  /// success the buffers it describes are rewritten in place, and pfQOP receives the protection
  /// flags.
  /// </summary>
  [DllImport("security.dll")]
  internal static extern unsafe int DecryptMessage(SecHandle phContext,
          void* pMessage, uint MessageSeqNo, int* pfQOP);
  [DllImport("secur32.dll", EntryPoint = "UnsealMessage")]
  internal static extern unsafe int UnsealMessageSecur32(SecHandle phContext,
          void* pMessage, uint MessageSeqNo, int* pfQOP);
  [DllImport("schannel.dll", EntryPoint = "UnsealMessage")]
  internal static extern unsafe int UnsealMessageSchannel(SecHandle phContext,
          void* pMessage, uint MessageSeqNo, int* pfQOP);
  [DllImport("security.dll")]
  internal static extern unsafe int EncryptMessage (SecHandle phContext, uint fQOP,
          void* pMessage, uint MessageSeqNo);
  [DllImport("secur32.dll", EntryPoint = "SealMessage")]
  internal static extern unsafe int SealMessageSecur32 (SecHandle phContext, uint fQOP,
          void* pMessage, uint MessageSeqNo);
  [DllImport("schannel.dll", EntryPoint = "SealMessage")]
  internal static extern unsafe int SealMessageSchannel (SecHandle phContext, uint fQOP,
          void* pMessage, uint MessageSeqNo);
  [DllImport("security.dll")]
  internal static extern int ApplyControlToken(SecHandle phContext, ref SecBufferDesc pInput);
  [DllImport("secur32.dll", EntryPoint = "ApplyControlToken")]
  internal static extern int ApplyControlTokenSecur32(SecHandle phContext, ref SecBufferDesc pInput);
  [DllImport("schannel.dll", EntryPoint = "ApplyControlToken")]
  internal static extern int ApplyControlTokenSchannel(SecHandle phContext, ref SecBufferDesc pInput);

  /// <summary>
  /// CharSet.Auto marshals strings as Unicode on current Windows and lets the runtime find the
  /// W-suffixed export. From here on, each advapi32.dll binding is paired with a coredll.dll twin
  /// that uses the same export name.
  /// </summary>
  [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
  internal static extern bool CryptAcquireContext(ref IntPtr hProv, string
    pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
  [DllImport("coredll.dll", EntryPoint = "CryptAcquireContext", CharSet = CharSet.Auto)]
  internal static extern bool CryptAcquireContextCoredll(ref IntPtr hProv, string
    pszContainer, string pszProvider, uint dwProvType, uint dwFlags);
  [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
  internal static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
  [DllImport("coredll.dll", EntryPoint = "CryptReleaseContext", CharSet = CharSet.Auto)]
  internal static extern bool CryptReleaseContextCoredll(IntPtr hProv, uint dwFlags);
  [DllImport("advapi32.dll")]
  internal static extern bool CryptGenKey(IntPtr hProv, int Algid, uint dwFlags, ref IntPtr hKey );
  [DllImport("coredll.dll", EntryPoint = "CryptGenKey")]
  internal static extern bool CryptGenKeyCoredll(IntPtr hProv, int Algid, uint dwFlags, ref IntPtr hKey );
  [DllImport("advapi32.dll")]
  internal static extern bool CryptDestroyKey(IntPtr hKey);
  [DllImport("coredll.dll", EntryPoint = "CryptDestroyKey")]
  internal static extern bool CryptDestroyKeyCoredll(IntPtr hKey);
  /// <summary>
  /// These follow a size-query pattern: pass a null pbData to learn the needed length through
  /// pdwDataLen, allocate that much, then call again. [Out] copies the filled bytes back into the
  /// managed array.
  /// </summary>
  [DllImport("advapi32.dll")]
  internal static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [Out] byte[] pbData, ref int pdwDataLen, uint dwFlags);
  [DllImport("coredll.dll", EntryPoint = "CryptGetProvParam")]
  internal static extern bool CryptGetProvParamCoredll(IntPtr hProv, uint dwParam, [Out] byte[] pbData, ref int pdwDataLen, uint dwFlags);
  [DllImport("advapi32.dll")]
  internal static extern bool CryptGetKeyParam(IntPtr hProv, uint dwParam, [Out] byte[] pbData, ref int pdwDataLen, uint dwFlags);
  [DllImport("coredll.dll", EntryPoint = "CryptGetKeyParam")]
  internal static extern bool CryptGetKeyParamCoredll(IntPtr hProv, uint dwParam, [Out] byte[] pbData, ref int pdwDataLen, uint dwFlags);
  [DllImport("advapi32.dll")]
  internal static extern bool CryptGetUserKey(IntPtr hProv, int dwKeySpec, ref IntPtr phUserKey);
  [DllImport("coredll.dll", EntryPoint = "CryptGetUserKey")]
  internal static extern bool CryptGetUserKeyCoredll(IntPtr hProv, int dwKeySpec, ref IntPtr phUserKey);
  [DllImport("advapi32.dll")]
  internal static extern bool CryptExportKey(IntPtr  hKey,  IntPtr  hExpKey,  int dwBlobType,  int dwFlags,  [Out] byte[] pbData,  ref int pdwDataLen);
  [DllImport("coredll.dll", EntryPoint = "CryptExportKey")]
  internal static extern bool CryptExportKeyCoredll(IntPtr  hKey,  IntPtr  hExpKey,  int dwBlobType,  int dwFlags,  [Out] byte[] pbData,  ref int pdwDataLen);

  /// <summary>
  /// The CNG bindings return a status code rather than a bool, with zero meaning success. Provider
  /// and key handles opened here are released with NCryptFreeObject.
  /// </summary>
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptOpenStorageProvider(ref IntPtr phProvider, string pszProviderName, int dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptOpenKey(IntPtr hProvider, ref IntPtr phKey, string pszKeyName, int dwLegacyKeySpec, int dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptFreeObject(IntPtr hObject);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static unsafe extern uint NCryptImportKey(IntPtr hProvider, IntPtr hImportKey, string pszBlobType, NCryptBufferDesc* pParameterList, ref IntPtr phKey, [Out] byte[] pbData, int cbData, int dwFlags);
  /// <summary>
  /// A sizing call is possible here too: with a null pbOutput and a cbOutput of 0, the required
  /// size comes back in pcbResult.
  /// </summary>
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptExportKey(IntPtr hKey, IntPtr hExportKey, string pszBlobType, IntPtr pParameterList, [Out] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptSetProperty(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, uint dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptFinalizeKey(IntPtr hKey, int dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptDeleteKey(IntPtr hKey, int dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptEnumKeys(IntPtr hProvider, string pszScope, ref IntPtr ppKeyName, ref IntPtr ppEnumState, int dwFlags);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptGetProperty(IntPtr hObject, string pszProperty, [Out] byte[] pbOutput, int cbOutput, ref int pcbResult, int dwFlags);

  /// <summary>
  /// Descriptors from NCryptCreateProtectionDescriptor or NCryptUnprotectSecret are closed with
  /// NCryptCloseProtectionDescriptor. The blobs returned through ppbProtectedBlob and ppbData are
  /// allocated natively, and the garbage collector never releases them.
  /// </summary>
  [DllImport("ncrypt.dll")]
  internal static extern uint NCryptCloseProtectionDescriptor(IntPtr hDescriptor);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptCreateProtectionDescriptor(string pwzDescriptorString, uint dwFlags, out IntPtr phDescriptor);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptProtectSecret(IntPtr hDescriptor, uint dwFlags, [Out] byte[] pbData, uint cbData, IntPtr pMemPara, IntPtr hWnd, out IntPtr ppbProtectedBlob, out uint pcbProtectedBlob);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptUnprotectSecret(out IntPtr phDescriptor, uint dwFlags, byte[] pbProtectedBlob, uint cbProtectedBlob, IntPtr pMemPara, IntPtr hWnd, out IntPtr ppbData, out uint pcbData);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptGetProtectionDescriptorInfo(IntPtr hDescriptor, IntPtr pMemPara, uint dwInfoType, [Out, MarshalAs(UnmanagedType.LPWStr)] out string ppwzProtectionDescriptorString);
  [DllImport("ncrypt.dll")]
  internal static extern uint NCryptStreamClose(IntPtr hStream);
  /// <summary>
  /// A protection stream is opened, fed with NCryptStreamUpdate calls where only the last one
  /// passes fFinal as true, and then closed with NCryptStreamClose. Output arrives through the
  /// callback held in NCRYPT_PROTECT_STREAM_INFO.
  /// </summary>
  [DllImport("ncrypt.dll")]
  internal static extern uint NCryptStreamOpenToProtect(IntPtr hDescriptor, uint dwFlags, IntPtr hwnd, ref NCRYPT_PROTECT_STREAM_INFO pStreamInfo, ref IntPtr phStream);
  [DllImport("ncrypt.dll")]
  internal static extern uint NCryptStreamOpenToUnprotect(ref NCRYPT_PROTECT_STREAM_INFO pStreamInfo, uint dwFlags, IntPtr hwnd, out IntPtr phStream);
  [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
  internal static extern uint NCryptStreamUpdate(IntPtr hStream, [Out] byte[] pbData, uint cbData, bool fFinal);

  [DllImport("advapi32.dll")]
  internal static extern bool CryptImportKey(IntPtr hProv,  byte[] pbData, int dwDataLen,  IntPtr hPubKey,  uint dwFlags,  ref IntPtr hKey);
  [DllImport("coredll.dll", EntryPoint = "CryptImportKey")]
  internal static extern bool CryptImportKeyCoredll(IntPtr hProv,  byte[] pbData, int dwDataLen,  IntPtr hPubKey,  uint dwFlags,  ref IntPtr hKey);
  /// <summary>
  /// Certificate contexts are reference-counted natively, so each successful
  /// CertDuplicateCertificateContext must be balanced by one CertFreeCertificateContext.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static unsafe extern CERT_CONTEXT* CertDuplicateCertificateContext(
          CERT_CONTEXT* pCertContext);
  [DllImport("crypt32.dll")]
  internal static unsafe extern int CertFreeCertificateContext( CERT_CONTEXT* pCertContext);
  /// <summary>
  /// Only this binding and CertAddCertificateContextToStore set SetLastError.
  /// Marshal.GetLastWin32Error is therefore meaningful after a failure of these two alone.
  /// </summary>
  [DllImport("crypt32.dll",SetLastError=true)]
  internal static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags); 
  /// <summary>
  /// The return value is a character count that includes the terminator. Calling with a null psz
  /// and a csz of 0 yields the size to allocate.
  /// </summary>
  [DllImport("crypt32.dll",CharSet=CharSet.Auto)]
  internal static extern unsafe int CertNameToStr(int dwCertEncodingType, ref CRYPT_BLOB pName, uint dwStrType, char *psz, int csz);
  /// <summary>
  /// Passing the previous result as pPrevCertContext continues the search. The native function
  /// frees that previous context, so the caller must not free it again.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static unsafe extern CERT_CONTEXT* CertFindCertificateInStore(IntPtr hStore,
          int dwCertEncodingType, int dwFindFlags, int dwFindType, IntPtr pvFindPara,
          CERT_CONTEXT* pPrevCertContext);
  [DllImport("crypt32.dll", CharSet=CharSet.Auto)]
  internal static extern bool CertStrToName(int dwCertEncodingType, string
    sz, int dwStrType, IntPtr pvReserved, IntPtr pb, ref int pcb, IntPtr
    ppszError);
  /// <summary>
  /// The two CertOpenStore overloads differ only in pvPara. The string form is marshaled as a text
  /// pointer, while the void* form passes raw provider-specific data.
  /// </summary>
  [DllImport("crypt32.dll",CharSet=CharSet.Auto)]
  internal static extern IntPtr CertOpenStore(int szStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, string pvPara);
  [DllImport("crypt32.dll",CharSet=CharSet.Auto)]
  internal static unsafe extern IntPtr CertOpenStore(int szStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, void *pvPara);
  /// <summary>
  /// Returns a store handle, or zero on failure; the handle is closed with CertCloseStore.
  /// </summary>
  [DllImport("crypt32.dll",CharSet=CharSet.Auto)]
  internal static unsafe extern IntPtr PFXImportCertStore(CRYPT_BLOB *pPFX, string szPassword, uint dwFlags);
  /// <summary>
  /// This is usually called twice: first with a blob whose pbData is null to obtain cbData, then
  /// with a buffer of that size.
  /// </summary>
  [DllImport("crypt32.dll",CharSet=CharSet.Auto)]
  internal static unsafe extern bool PFXExportCertStoreEx(IntPtr hStore, void *pPFX, string szPassword, void * pvPara, uint dwFlags);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CertVerifyCertificateChainPolicy(void *pszPolicyOID,
          void *pChainContext, void *pPolicyPara, void *pPolicyStatus);
  /// <summary>
  /// Both overloads call the same export. Deletion also frees the passed context, even when it
  /// fails, so the context must not be used or freed afterwards.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static extern bool CertDeleteCertificateFromStore(IntPtr pCertContext);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CertDeleteCertificateFromStore(CERT_CONTEXT* pCertContext);
  /// <summary>
  /// The built chain comes back through ppChainContext and must be released with
  /// CertFreeCertificateChain.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static unsafe extern int CertGetCertificateChain(
          IntPtr hChainEngine, CERT_CONTEXT* pCertContext,
          IntPtr pTime, void* hAdditionalStore, void* pChainPara,
          int dwFlags, IntPtr pvReserved, ref CertChainContext* ppChainContext);
  [DllImport("crypt32.dll")]
  internal static  extern void CertFreeCertificateChain(IntPtr pChainContext);
  [DllImport("crypt32.dll")]
  internal static extern bool CertEnumSystemStore(int dwFlags,
          IntPtr pvSystemStoreLocationPara, IntPtr pvArg, 
          WinSSL.StoreEnumCallbackDelegate pfnEnum);
  [DllImport("crypt32.dll")]
  internal static extern int CertGetPublicKeyLength(int dwCertEncodingType, 
          IntPtr pPublicKey);
  [DllImport("crypt32.dll")]
  internal static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType, byte[] pbCertEncoded, int cbCertEncoded);
  /// <summary>
  /// The IntPtr form allows a size query with a zero pvData. The NativeBuffer* form receives a
  /// typed structure.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static extern unsafe bool CertGetCertificateContextProperty(CERT_CONTEXT * pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);
  [DllImport("crypt32.dll")]
  internal static extern unsafe bool CertGetCertificateContextProperty(CERT_CONTEXT * pCertContext, int dwPropId, NativeBuffer *pvData, ref int pcbData);
  /// <summary>
  /// When pfFreeCryptProvOrNCryptKey comes back true, the caller owns the returned handle. It must
  /// then be freed with CryptReleaseContext or NCryptFreeObject, depending on which kind of handle
  /// was returned.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static extern unsafe bool CryptAcquireCertificatePrivateKey(CERT_CONTEXT *pCertContext, int dwFlags, void *pvReserved, ref IntPtr hCryptProvOrNCryptKey, ref int dwKeySpec, ref bool pfFreeCryptProvOrNCryptKey);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptExportPublicKeyInfo( IntPtr hCryptProv, int dwKeySpec, int dwCertEncodingType, CERT_PUBLIC_KEY_INFO *pInfo, ref int pcbInfo);
  /// <summary>
  /// Like the other crypt32 message functions here, this can first be called with a null output
  /// pointer to read the needed size through the length pointer.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptEncryptMessage( void *pEncryptPara, int cRecipientCert, CERT_CONTEXT * * rgpRecipientCert, byte * pbToBeEncrypted, int cbToBeEncrypted, byte * pbEncryptedBlob, int * pcbEncryptedBlob);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptDecryptMessage( void *pDecryptPara, byte * pbEncryptedBlob, int cbEncryptedBlob, byte * pbDecrypted, int *pcbDecrypted, int **ppXchgCert);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptSignMessage( void *pSignPara, bool fDetachedSignature, int cToBeSigned, byte * * rgpbToBeSigned, int * rgcbToBeSigned, byte * pbSignedBlob, int * pcbSignedBlob);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptSignAndEncodeCertificate(
    IntPtr phProvider, int dwKeySpec,
    int dwCertEncodingType, int dwStructType,
    void *pvStructInfo,
    CRYPT_ALGORITHM_IDENTIFIER *pSignatureAlgorithm,
    IntPtr pParaPublic, byte *pbEncoded, ref int pcbEncoded);
  [DllImport("crypt32.dll")]
  internal static extern bool CryptDecodeObject(int dwCertEncodingType,
    int lpszStructType, byte[] pbEncoded, int cbEncoded, int dwFlags,
    byte[] pvStructInfo, ref int pcbStructInfo);
  /// <summary>
  /// The returned pointer refers to crypt32-owned static data, or is null when nothing matches; it
  /// must not be freed.
  /// </summary>
  [DllImport("crypt32.dll")]
  internal static unsafe extern OidInfo *CryptFindOIDInfo(uint dwKeyType, byte[] pvKey, int dwGroupId);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CertAddEncodedCertificateToStore(
    IntPtr hCertStore, int dwCertEncodingType,
    byte *pbCertEncoded, int cbCertEncoded, int dwAddDisposition,
    ref CERT_CONTEXT* ppCertContext);
  /// <summary>
  /// ppStoreContext may be null when no copy of the added context is wanted.
  /// </summary>
  [DllImport("crypt32.dll", SetLastError=true)]
  internal static unsafe extern bool CertAddCertificateContextToStore(IntPtr hCertStore, CERT_CONTEXT* pCertContext, int dwAddDisposition, CERT_CONTEXT **ppStoreContext);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptVerifyMessageSignature(
    ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara,
    uint dwSignerIndex,
    void *pbSignedBlob, int cbSignedBlob,
    byte *pbDecoded, int *pcbDecoded,
    CERT_CONTEXT **ppSignerCert);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CryptVerifyDetachedMessageSignature(
    ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara,
    uint dwSignerIndex,
    byte *pbDetachedSignBlob, int cbDetachedSignBlob,
    uint cToBeSigned, byte **rgpbToBeSigned, int *rgcbToBeSigned,
    CERT_CONTEXT **ppSignerCert);
  [DllImport("crypt32.dll")]
  internal static unsafe extern bool CertSetCertificateContextProperty(CERT_CONTEXT* pCertContext, int dwPropId, int dwFlags, void* pvData);
  /// <summary>
  /// A hash object from CryptCreateHash is filled by CryptHashData, signed by CryptSignHash and
  /// released with CryptDestroyHash.
  /// </summary>
  [DllImport("advapi32.dll")]
  internal static extern bool CryptCreateHash(IntPtr hProv, int Algid,
      IntPtr hKey,  uint dwFlags, ref IntPtr hHash);
  [DllImport("advapi32.dll")]
  internal static unsafe extern bool CryptHashData(IntPtr hHash, byte* pbData, int dwDataLen,  uint dwFlags);
  [DllImport("advapi32.dll")]
  internal static unsafe extern bool CryptSignHash(IntPtr hHash,  int dwKeySpec,  IntPtr sDescription,  uint dwFlags, byte * pbSignature,  ref int pdwSigLen);
  [DllImport("advapi32.dll")]
  internal static extern bool CryptDestroyHash(IntPtr hHash);

  /// <summary>
  /// Fills a NativeBuffer with l as cbData, p as dwPropId and flag 1, and points its pvData at the
  /// characters of y. It then hands the buffer's address to CertSetCertificateContextProperty on
  /// context h, with property id 2 and flags 0, and returns the native success flag.
  /// </summary>
  internal static unsafe bool SetCertificateProperty(IntPtr h, uint l, uint p, char[] y)
  {
    NativeBuffer si = new NativeBuffer();
    si.pvReserved = null;
    // The byte count is taken from l as given and is not derived from y.Length, so l must describe
    // the bytes y really holds.
    si.cbData = l;
    si.dwPropId = p;
    si.dwFlags = 1;
    bool rtn;
    // The fixed block pins y only for the duration of the native call. Once the block ends, pvData
    // no longer points at pinned memory.
    fixed (char* chs = y)
    { 
      si.pvData = chs;
      // The property id passed here is the constant 2, while p travels inside the buffer as
      // dwPropId.
      rtn =  CertSetCertificateContextProperty((CERT_CONTEXT*)h, 2, 0, (void*)&si);
    }
    return rtn;
  }
}

/// <summary>
/// Owns a managed byte array pinned with a GCHandle, so blob.pbData stays valid after fixed blocks
/// end. The pin lasts until the buffer is replaced or the finalizer runs, so this object must stay
/// reachable while any native code uses the blob.
/// </summary>
internal sealed class CertificateSubjectBlob
{
  private CRYPT_BLOB blob;
  private byte[] buffer = new byte[0];
  private GCHandle handle;

  /// <summary>
  /// Frees the pin only when one exists; a fresh object's default handle is unallocated.
  /// </summary>
  ~CertificateSubjectBlob()
  {
    if (handle.IsAllocated)
      handle.Free();
  }

  /// <summary>
  /// Starts with an empty blob (a null pointer and length 0) and no pin, which matches the
  /// zero-length buffer field.
  /// </summary>
  internal CertificateSubjectBlob()
  {
    blob = new CRYPT_BLOB();
    blob.pbData = IntPtr.Zero;
    blob.cbData = 0;
  }

  /// <summary>
  /// Replaces the buffer with a zeroed array of size bytes. The old pin is released before the new
  /// one is taken, so at most one array is pinned at a time.
  /// </summary>
  internal unsafe void AllocateBuffer(int size)
  {
    buffer = new byte[size];
    if (handle.IsAllocated)
      handle.Free();
    handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    // fixed is used only to obtain the address; the GCHandle pin is what keeps that address valid
    // once the block exits.
    fixed ( byte *chs = buffer)
    {
      blob.pbData = (IntPtr) chs;
      blob.cbData = size;
    }
  }
  internal CRYPT_BLOB GetBlob()
  {
    return blob;
  }

  /// <summary>
  /// Encodes subject with the two-call pattern. The first CertStrToName call, with a null output
  /// pointer, only writes the needed length into blob.cbData; the second fills a pinned buffer of
  /// that length.
  /// </summary>
  internal unsafe void EncodeSubject(string subject)
  {
    // Clearing pbData and cbData first turns the first call into a pure size query.
    blob.pbData = IntPtr.Zero;
    blob.cbData = 0;

    bool b = NativeMethods.CertStrToName( 65537, subject, 3, IntPtr.Zero, IntPtr.Zero, ref blob.cbData, IntPtr.Zero );
    if (!(b))
    {
      // On either failure cbData is reset to 0, so a caught exception leaves a blob that reports
      // no data.
      blob.cbData = 0;
      throw new NSSystemException("Can't encode certificate subject.");
    }
    // The new array is sized from the length reported by the first call; the previously pinned
    // array is unpinned before the new one is pinned.
    buffer = new byte[blob.cbData];
    if (handle.IsAllocated)
      handle.Free();
    handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
    fixed(byte *chs = buffer)
    {
      blob.pbData = (IntPtr) chs;
      // cbData is passed by reference again and afterwards holds the length the call reports for
      // the encoded name.
      b = NativeMethods.CertStrToName( 65537, subject, 3, IntPtr.Zero, blob.pbData, ref blob.cbData, IntPtr.Zero );
      if (!(b))
      {
        blob.cbData = 0;
        throw new NSSystemException("Can't encode certificate subject.");
      }
    }
  }
}

/// <summary>
/// Size returns structSize, which is computed below by chaining field offsets of a WSADATA-shaped
/// buffer.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]

internal sealed class WsaDataLayout : StructBase
{
  protected override int Size { get { return structSize; } }

  public WsaDataLayout() : base() { }

  /// <summary>
  /// Static initializers run in textual order, so each offset reads the one declared before it.
  /// Moving a line above its dependency would make it read 0.
  /// </summary>
  private static int versionOffset = 0;
  private static int highVersionOffset = versionOffset + 2;
  private static int descriptionOffset = highVersionOffset + 2;
  /// <summary>
  /// Two 257-character text fields follow the two 2-byte version fields, and their byte width is
  /// scaled by CHAR_WIDTH.
  /// </summary>
  private static int systemStatusOffset = descriptionOffset + CHAR_WIDTH * 257;
  private static int maxSocketsOffset = systemStatusOffset + CHAR_WIDTH * 257;
  private static int maxUdpDgOffset = maxSocketsOffset + 2;
  private static int vendorInfoOffset = maxUdpDgOffset + 2;
  /// <summary>
  /// For example, with CHAR_WIDTH 1 and PTR_SIZE 8 the offsets come out as 0, 2, 4, 261, 518, 520
  /// and 522, giving a size of 530.
  /// </summary>
  private static int structSize = vendorInfoOffset + PTR_SIZE;
}

/// <summary>
/// Each lookup starts and ends its own Winsock session, so callers need no earlier initialization.
/// The looked-up entry is copied into managed memory before that session ends.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
internal sealed class ServiceLookup
{
  [DllImport("Ws2_32.dll")]
  private static extern int WSAStartup(ushort wVersionRequested, IntPtr lpWSAData);
  [DllImport("Ws2_32.dll")]
  private static extern int WSACleanup();
  [DllImport("Ws2_32.dll")]
  private static extern IntPtr getservbyname(string name, string proto);
  [DllImport("Ws2_32.dll")]
  private static extern IntPtr getservbyport(short port, string proto);
  [DllImport("Ws2_32.dll")]
  private static extern int WSAGetLastError();

  internal static servent GetServiceByName(string name, string proto)
  {
    WsaDataLayout wsaData = new WsaDataLayout();
    ushort ver = 0x0101;
    int ret = WSAStartup(ver, (IntPtr)wsaData);
    // A failed WSAStartup throws before the try block is entered, so WSACleanup is never called
    // for a session that did not start.
    if (ret != 0)
    {
      throw new CSystemException(WSAGetLastError());
    }

    servent ent = new servent();
    // The finally block runs on every path after a successful start, including the early return
    // and any exception from PtrToStructure. This keeps each WSAStartup paired with exactly one
    // WSACleanup.
    try
    {
      // The returned pointer refers to storage owned by Winsock, so the entry is copied out with
      // PtrToStructure rather than kept.
      IntPtr pn = getservbyname(name, proto);
      // When no service matches, the freshly constructed servent is returned unchanged, with its
      // port left at its default.
      if (pn == IntPtr.Zero)
        return ent;
      else
        ent = (servent)Marshal.PtrToStructure(pn, typeof(servent));
      // The port arrives in network byte order. For example, port 80 is stored as the bytes 0x00
      // 0x50, reads as 0x5000 on a little-endian host, and is converted back to 80 here.
      ent.port = System.Net.IPAddress.NetworkToHostOrder(ent.port);
    }
    finally
    {
      WSACleanup();
    }
    return ent;
  }

  internal static servent GetServiceByPort(int port, string proto)
  {
    WsaDataLayout wsaData = new WsaDataLayout();
    ushort ver = 0x0101;
    int ret = WSAStartup(ver, (IntPtr)wsaData);
    if (ret != 0)
    {
      throw new CSystemException(WSAGetLastError());
    }

    servent ent = new servent();
    try
    {
      // The int port is first cast to short, which keeps only its low 16 bits, so 70000 wraps to
      // 4464. Port 443 becomes 0x01BB and is then swapped into network byte order.
      IntPtr pn = getservbyport(System.Net.IPAddress.HostToNetworkOrder((short)port), proto);
      if (pn == IntPtr.Zero)
        return ent;
      else
        ent = (servent)Marshal.PtrToStructure(pn, typeof(servent));
      // As in GetServiceByName, the result is converted back so callers see the port in host
      // order.
      ent.port = System.Net.IPAddress.NetworkToHostOrder(ent.port);
    }
    finally
    {
      WSACleanup();
    }
    return ent;
  }

  /// <summary>
  /// aliases points to a null-terminated array of string pointers. The loop walks it one pointer
  /// width at a time and joins the entries with single spaces, so two aliases a and b yield "a b".
  /// </summary>
  internal static string ReadAliases(servent e)
  {
    // A null array and an array whose first entry is null both produce an empty string.
    if ((IntPtr)e.aliases == IntPtr.Zero)
      return "";

    IntPtr p = Marshal.ReadIntPtr((IntPtr)e.aliases);

    string s = "";
    while (p != IntPtr.Zero)
    {
      s += s.Length > 0 ? " " : "";
      s += ReadAnsiString(p);
      e.aliases += IntPtr.Size;
      p = Marshal.ReadIntPtr((IntPtr)e.aliases);
    }
    return s;
  }

  /// <summary>
  /// Measures the string by scanning for the first zero byte, copies exactly that many bytes, and
  /// decodes them as ASCII, where any byte above 0x7F becomes '?'. A string whose first byte is
  /// zero yields an empty string.
  /// </summary>
  protected static string ReadAnsiString(IntPtr p)

  {
    int l = 0;

    while (Marshal.ReadByte(p, l) != 0)

      l++;

    byte[] bytes = new byte[l];

    Marshal.Copy(p, bytes, 0, l);

    return System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length);
  }
}
}
