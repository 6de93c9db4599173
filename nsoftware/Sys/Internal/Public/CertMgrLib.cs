using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Certificate management helpers over crypt32.dll: building and walking certificate chains (chain context,
	/// simple chains and chain elements are passed as IntPtr), creating and signing certificates from a CERT_INFO,
	/// linking a certificate to its key container and exporting stores as PFX.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CertMgrLib
	{
		/// <summary>
		/// CRYPT_KEY_PROV_INFO of wincrypt.h (the CERT_KEY_PROV_INFO_PROP_ID property).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPT_KEY_PROV_INFO
		{
			public IntPtr pwszContainerName;
			public IntPtr pwszProvName;
			public uint dwProvType;
			public uint dwFlags;
			public uint cProvParam;
			public IntPtr rgProvParam;
			public uint dwKeySpec;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_ENHKEY_USAGE
		{
			public uint cUsageIdentifier;
			public IntPtr rgpszUsageIdentifier;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_USAGE_MATCH
		{
			public uint dwType;
			public CERT_ENHKEY_USAGE Usage;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_CHAIN_PARA
		{
			public uint cbSize;
			public CERT_USAGE_MATCH RequestedUsage;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_SIMPLE_CHAIN
		{
			public uint cbSize;
			public CERT_TRUST_STATUS TrustStatus;
			public uint cElement;
			public IntPtr rgpElement;
			public IntPtr pTrustListInfo;
			public int fHasRevocationFreshnessTime;
			public uint dwRevocationFreshnessTime;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_CHAIN_ELEMENT
		{
			public uint cbSize;
			public IntPtr pCertContext;
			public CERT_TRUST_STATUS TrustStatus;
			public IntPtr pRevocationInfo;
			public IntPtr pIssuanceUsage;
			public IntPtr pApplicationUsage;
			public IntPtr pwszExtendedErrorInfo;
		}

		private const int ENCODING = 65537; // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
		private const int X509_CERT_TO_BE_SIGNED = 2;
		private const int CERT_KEY_PROV_INFO_PROP_ID = 2;
		private const int ERROR_MORE_DATA = 234;

		internal static IntPtr GetChainContext(IntPtr certContext)
		{
			return GetChainContext(certContext, 0);
		}

		/// <summary>
		/// Builds the chain of a certificate with the default chain engine (CertGetCertificateChain with the given
		/// flags, the certificate's own store as additional store). Free it with WinSSL.CertFreeCertificateChain.
		/// </summary>
		internal static unsafe IntPtr GetChainContext(IntPtr certContext, int flags)
		{
			CERT_CHAIN_PARA para = new CERT_CHAIN_PARA();
			para.cbSize = (uint)sizeof(CERT_CHAIN_PARA);
			CERT_CONTEXT* context = (CERT_CONTEXT*)certContext;
			CertChainContext* chain = null;
			if (NativeMethods.CertGetCertificateChain(IntPtr.Zero, context, IntPtr.Zero, (void*)context->hCertStore, &para, flags, IntPtr.Zero, ref chain) == 0)
			{
				throw new NSSystemException("Cannot build the certificate chain: " + NSSystem.FormatLastError());
			}
			return (IntPtr)chain;
		}

		/// <summary>
		/// The trust status of a whole chain context.
		/// </summary>
		internal static unsafe CERT_TRUST_STATUS GetTrustStatus(IntPtr chainContext)
		{
			return ((CertChainContext*)chainContext)->TrustStatus;
		}

		/// <summary>
		/// Position of the first simple chain in the chain context's list of simple chains.
		/// </summary>
		internal static unsafe IntPtr GetChain(IntPtr chainContext)
		{
			return ((CertChainContext*)chainContext)->rgpChain;
		}

		/// <summary>
		/// The number of simple chains of a chain context.
		/// </summary>
		internal static unsafe int GetChainCount(IntPtr chainContext)
		{
			return (int)((CertChainContext*)chainContext)->cChain;
		}

		/// <summary>
		/// Position of the next simple chain in the list.
		/// </summary>
		internal static IntPtr GetNextChain(IntPtr chain)
		{
			return new IntPtr(chain.ToInt64() + IntPtr.Size);
		}

		/// <summary>
		/// Position of the first element in the element list of the simple chain at the given position.
		/// </summary>
		internal static unsafe IntPtr GetChainElem(IntPtr chain)
		{
			return ((CERT_SIMPLE_CHAIN*)Marshal.ReadIntPtr(chain))->rgpElement;
		}

		/// <summary>
		/// The number of elements of the simple chain at the given position.
		/// </summary>
		internal static unsafe int GetChainElemCount(IntPtr chain)
		{
			return (int)((CERT_SIMPLE_CHAIN*)Marshal.ReadIntPtr(chain))->cElement;
		}

		/// <summary>
		/// Position of the next element in the list.
		/// </summary>
		internal static IntPtr GetNextChainElem(IntPtr element)
		{
			return new IntPtr(element.ToInt64() + IntPtr.Size);
		}

		/// <summary>
		/// The certificate context of the chain element at the given position.
		/// </summary>
		internal static unsafe IntPtr GetCertContext(IntPtr element)
		{
			CERT_CHAIN_ELEMENT* item = (CERT_CHAIN_ELEMENT*)Marshal.ReadIntPtr(element);
			return item == null ? IntPtr.Zero : item->pCertContext;
		}

		/// <summary>
		/// The CERT_INFO of a certificate context.
		/// </summary>
		internal static unsafe IntPtr GetCertInfo(IntPtr certContext)
		{
			return ((CERT_CONTEXT*)certContext)->pCertInfo;
		}

		/// <summary>
		/// The name a certificate issued by this certificate carries as issuer: this certificate's subject.
		/// </summary>
		internal static unsafe CRYPT_BLOB GetIssuerBlob(IntPtr certContext)
		{
			return ((CERT_INFO*)((CERT_CONTEXT*)certContext)->pCertInfo)->Subject;
		}

		/// <summary>
		/// Sets the signature algorithm of a CERT_INFO from a zero-terminated ANSI OID, with no parameters.
		/// </summary>
		internal static void SetCertInfoSignatureAlg(byte[] oid, ref CERT_INFO certInfo)
		{
			IntPtr text = Marshal.AllocHGlobal(oid.Length);
			Marshal.Copy(oid, 0, text, oid.Length);
			certInfo.SignatureAlgorithm.pszObjId = text;
			certInfo.SignatureAlgorithm.Parameters.cbData = 0;
			certInfo.SignatureAlgorithm.Parameters.pbData = IntPtr.Zero;
		}

		/// <summary>
		/// Exports the public key of a key container (at most <paramref name="size"/> bytes of CERT_PUBLIC_KEY_INFO); the
		/// returned structure points into unmanaged memory that stays allocated.
		/// </summary>
		internal static unsafe void CryptExportPublicKeyInfo(int size, IntPtr provider, int keySpec, ref CERT_PUBLIC_KEY_INFO keyInfo)
		{
			IntPtr block = Marshal.AllocHGlobal(size);
			int length = size;
			if (!NativeMethods.CryptExportPublicKeyInfo(provider, keySpec, ENCODING, (CERT_PUBLIC_KEY_INFO*)block, ref length))
			{
				string message = "Cannot export the public key: " + NSSystem.FormatLastError();
				Marshal.FreeHGlobal(block);
				throw new NSSystemException(message);
			}
			keyInfo = *(CERT_PUBLIC_KEY_INFO*)block;
		}

		/// <summary>
		/// Encodes and signs a certificate with the key of <paramref name="provider"/>; the DER certificate is written to
		/// <paramref name="encoded"/> and its length to <paramref name="length"/>.
		/// </summary>
		internal static unsafe void CryptSignAndEncodeCertificate(IntPtr provider, int keySpec, CERT_INFO certInfo, CRYPT_ALGORITHM_IDENTIFIER signatureAlgorithm, byte[] encoded, ref int length)
		{
			int size = length;
			bool done;
			fixed (byte* output = encoded)
			{
				done = NativeMethods.CryptSignAndEncodeCertificate(provider, keySpec, ENCODING, X509_CERT_TO_BE_SIGNED, &certInfo, &signatureAlgorithm, IntPtr.Zero, output, ref size);
			}
			if (!done)
			{
				throw new NSSystemException("Cannot sign the certificate: " + NSSystem.FormatLastError());
			}
			length = size;
		}

		/// <summary>
		/// Reads the CERT_REQUEST_INFO that CryptDecodeObject (X509_CERT_REQUEST_TO_BE_SIGNED) wrote to
		/// <paramref name="decoded"/>. The decoded data is copied to unmanaged memory that stays allocated and the
		/// structure's pointers are moved there, so they stay valid after the array moves.
		/// </summary>
		internal static unsafe CERT_REQUEST_INFO SetCSR(byte[] decoded)
		{
			IntPtr copy = Marshal.AllocHGlobal(decoded.Length);
			Marshal.Copy(decoded, 0, copy, decoded.Length);
			fixed (byte* data = decoded)
			{
				long start = (long)data;
				long end = start + decoded.Length;
				long delta = copy.ToInt64() - start;
				CERT_REQUEST_INFO info = *(CERT_REQUEST_INFO*)data;
				info.Subject.pbData = Move(info.Subject.pbData, start, end, delta);
				info.SubjectPublicKeyInfo.Algorithm.pszObjId = Move(info.SubjectPublicKeyInfo.Algorithm.pszObjId, start, end, delta);
				info.SubjectPublicKeyInfo.Algorithm.Parameters.pbData = Move(info.SubjectPublicKeyInfo.Algorithm.Parameters.pbData, start, end, delta);
				info.SubjectPublicKeyInfo.PublicKey.pbData = Move(info.SubjectPublicKeyInfo.PublicKey.pbData, start, end, delta);
				info.rgAttribute = Move(info.rgAttribute, start, end, delta);
				for (int i = 0; i < (int)info.cAttribute; i++)
				{
					IntPtr attribute = new IntPtr(info.rgAttribute.ToInt64() + i * 3L * IntPtr.Size);
					Marshal.WriteIntPtr(attribute, Move(Marshal.ReadIntPtr(attribute), start, end, delta));
					IntPtr values = Move(Marshal.ReadIntPtr(attribute, 2 * IntPtr.Size), start, end, delta);
					Marshal.WriteIntPtr(attribute, 2 * IntPtr.Size, values);
					int count = Marshal.ReadInt32(attribute, IntPtr.Size);
					for (int j = 0; j < count; j++)
					{
						IntPtr value = new IntPtr(values.ToInt64() + j * 2L * IntPtr.Size + IntPtr.Size);
						Marshal.WriteIntPtr(value, Move(Marshal.ReadIntPtr(value), start, end, delta));
					}
				}
				return info;
			}
		}

		private static IntPtr Move(IntPtr pointer, long start, long end, long delta)
		{
			long address = pointer.ToInt64();
			return address >= start && address < end ? new IntPtr(address + delta) : pointer;
		}

		/// <summary>
		/// Links a certificate to the key container holding its private key (CERT_KEY_PROV_INFO_PROP_ID).
		/// <paramref name="provider"/> may end with ":type" as KeyContainer accepts it; <paramref name="flags"/> are the
		/// container flags (CRYPT_MACHINE_KEYSET for a machine key).
		/// </summary>
		internal static unsafe void CertSetCertificateContextProperty(string containerName, string provider, uint flags, int keySpec, IntPtr certContext)
		{
			uint providerType = Asn1Codec.KeyContainer.ParseProviderType(ref provider);
			CRYPT_KEY_PROV_INFO info = new CRYPT_KEY_PROV_INFO();
			info.pwszContainerName = containerName == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(containerName);
			info.pwszProvName = string.IsNullOrEmpty(provider) ? IntPtr.Zero : Marshal.StringToHGlobalUni(provider);
			try
			{
				info.dwProvType = providerType;
				info.dwFlags = flags;
				info.dwKeySpec = (uint)keySpec;
				if (!NativeMethods.CertSetCertificateContextProperty((CERT_CONTEXT*)certContext, CERT_KEY_PROV_INFO_PROP_ID, 0, &info))
				{
					throw new NSSystemException("Cannot link the certificate to its private key: " + NSSystem.FormatLastError());
				}
			}
			finally
			{
				if (info.pwszContainerName != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(info.pwszContainerName);
				}
				if (info.pwszProvName != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(info.pwszProvName);
				}
			}
		}

		/// <summary>
		/// Exports a store as a PFX (PKCS#12) blob protected by the password, starting with a buffer of
		/// <paramref name="size"/> bytes and growing it when the export needs more.
		/// </summary>
		internal static unsafe byte[] GetPFXExportCertStore(int size, IntPtr store, CRYPT_BLOB blob, string password, uint flags)
		{
			byte[] pfx = new byte[Math.Max(size, 1)];
			for (int attempt = 0; attempt < 2; attempt++)
			{
				blob.cbData = pfx.Length;
				bool done;
				fixed (byte* data = pfx)
				{
					blob.pbData = (IntPtr)data;
					done = NativeMethods.PFXExportCertStoreEx(store, &blob, password, null, flags);
				}
				blob.pbData = IntPtr.Zero;
				if (done)
				{
					if (blob.cbData < pfx.Length)
					{
						Array.Resize(ref pfx, blob.cbData);
					}
					return pfx;
				}
				int error = NSSystem.GetLastError();
				if (error != ERROR_MORE_DATA || blob.cbData <= pfx.Length)
				{
					throw new NSSystemException("Cannot export the certificate store: " + NSSystem.FormatMessage(error));
				}
				pfx = new byte[blob.cbData];
			}
			throw new NSSystemException("Cannot export the certificate store: " + NSSystem.FormatMessage(ERROR_MORE_DATA));
		}
	}
}
