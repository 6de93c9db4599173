using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// CERT_CONTEXT of wincrypt.h: a certificate as crypt32 hands it out.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CERT_CONTEXT
	{
		public int dwCertEncodingType;
		public IntPtr pbCertEncoded;
		public int cbCertEncoded;
		public IntPtr pCertInfo;
		public IntPtr hCertStore;
	}

	/// <summary>
	/// CRYPT_INTEGER_BLOB / CRYPT_DATA_BLOB / CERT_NAME_BLOB of wincrypt.h: a counted array of bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CRYPT_BLOB
	{
		public int cbData;
		public IntPtr pbData;
	}

	/// <summary>
	/// CRYPT_ALGORITHM_IDENTIFIER of wincrypt.h: an algorithm OID (ANSI string) and its encoded parameters.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CRYPT_ALGORITHM_IDENTIFIER
	{
		public IntPtr pszObjId;
		public CRYPT_BLOB Parameters;
	}

	/// <summary>
	/// CERT_PUBLIC_KEY_INFO of wincrypt.h: the algorithm and the bits of a subject public key.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CERT_PUBLIC_KEY_INFO
	{
		/// <summary>
		/// CRYPT_BIT_BLOB of wincrypt.h: a counted array of bytes with a count of unused bits.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct CRYPT_BIT_BLOB
		{
			public int cbData;
			public IntPtr pbData;
			public uint cUnusedBits;
		}

		public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
		public CRYPT_BIT_BLOB PublicKey;
	}

	/// <summary>
	/// CERT_INFO of wincrypt.h: the to-be-signed part of a certificate.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CERT_INFO
	{
		public uint dwVersion;
		public CRYPT_BLOB SerialNumber;
		public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
		public CRYPT_BLOB Issuer;
		public MYFILETIME NotBefore;
		public MYFILETIME NotAfter;
		public CRYPT_BLOB Subject;
		public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		public CERT_PUBLIC_KEY_INFO.CRYPT_BIT_BLOB IssuerUniqueId;
		public CERT_PUBLIC_KEY_INFO.CRYPT_BIT_BLOB SubjectUniqueId;
		public uint cExtension;
		public IntPtr rgExtension;
	}

	/// <summary>
	/// CERT_REQUEST_INFO of wincrypt.h: the to-be-signed part of a PKCS#10 certificate request.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CERT_REQUEST_INFO
	{
		public uint dwVersion;
		public CRYPT_BLOB Subject;
		public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		public uint cAttribute;
		public IntPtr rgAttribute;
	}

	/// <summary>
	/// CRYPT_VERIFY_MESSAGE_PARA of wincrypt.h: parameters of CryptVerifyMessageSignature.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct CRYPT_VERIFY_MESSAGE_PARA
	{
		public uint cbSize;
		public uint dwMsgAndCertEncodingType;
		public IntPtr hCryptProv;
		public IntPtr pfnGetSignerCertificate;
		public IntPtr pvGetArg;
	}

	/// <summary>
	/// CRYPT_OID_INFO of wincrypt.h, as CryptFindOIDInfo returns it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential), EditorBrowsable(EditorBrowsableState.Never)]
	internal struct OidInfo
	{
		public uint cbSize;
		public IntPtr pszOID;
		public IntPtr pwszName;
		public uint dwGroupId;
		public uint dwValue;
		public CRYPT_BLOB ExtraInfo;
		public IntPtr pwszCNGAlgid;
		public IntPtr pwszCNGExtraAlgid;
	}
}
