using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using NativeInterop;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// Certificate helpers over crypt32.dll: opening PFX stores, finding, adding and removing certificates, reading
	/// the fields of a certificate context (a PCCERT_CONTEXT passed as IntPtr) in the text forms the managed
	/// certificate stores use, and acquiring SChannel credentials for a certificate.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CertLib
	{
		/// <summary>
		/// CERT_EXTENSION of wincrypt.h.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_EXTENSION
		{
			public IntPtr pszObjId;
			public int fCritical;
			public CRYPT_BLOB Value;
		}

		/// <summary>
		/// SCHANNEL_CRED of schannel.h.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct SCHANNEL_CRED
		{
			public uint dwVersion;
			public uint cCreds;
			public IntPtr paCred;
			public IntPtr hRootStore;
			public uint cMappers;
			public IntPtr aphMappers;
			public uint cSupportedAlgs;
			public IntPtr palgSupportedAlgs;
			public uint grbitEnabledProtocols;
			public uint dwMinimumCipherStrength;
			public uint dwMaximumCipherStrength;
			public uint dwSessionLifespan;
			public uint dwFlags;
			public uint dwCredFormat;
		}

		private const int ENCODING = 65537; // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
		private const int CERT_FIND_ANY = 0;
		private const int CERT_KEY_PROV_INFO_PROP_ID = 2;
		private const int CERT_FRIENDLY_NAME_PROP_ID = 11;
		private const uint CERT_X500_NAME_STR = 3;
		private const uint CRYPT_EXPORTABLE = 1;
		private const uint PKCS12_NO_PERSIST_KEY = 0x8000;
		private const uint SCHANNEL_CRED_VERSION = 4;
		private const uint SECPKG_CRED_INBOUND = 1;
		private const uint SECPKG_CRED_OUTBOUND = 2;
		private const uint SCH_CRED_MANUAL_CRED_VALIDATION = 0x8;
		private const uint SCH_CRED_NO_DEFAULT_CREDS = 0x10;
		private const uint SCH_CRED_USE_DEFAULT_CREDS = 0x40;
		private const string UNISP_NAME = "Microsoft Unified Security Protocol Provider";

		private static unsafe CERT_INFO* Info(IntPtr certContext)
		{
			return (CERT_INFO*)((CERT_CONTEXT*)certContext)->pCertInfo;
		}

		private static byte[] BlobBytes(int count, IntPtr data)
		{
			byte[] bytes = new byte[count > 0 && data != IntPtr.Zero ? count : 0];
			if (bytes.Length > 0)
			{
				Marshal.Copy(data, bytes, 0, bytes.Length);
			}
			return bytes;
		}

		/// <summary>
		/// Acquires SChannel credentials: outbound for a client, inbound for a server, with the certificate (if any),
		/// the enabled protocol bits (SP_PROT_*) and the cipher algorithms allowed by <paramref name="cipherAlgorithms"/>
		/// (a comma separated list of CALG_ names or values; empty or "*" allows all). A client validates the server
		/// chain itself and supplies a client certificate only when one is given, unless
		/// <paramref name="useDefaultCredentials"/> lets SChannel pick one. <paramref name="credentialFlags"/> are added to
		/// SCHANNEL_CRED.dwFlags and <paramref name="principal"/> is passed as the principal name. The handle is written to
		/// <paramref name="credential"/> when one is given, else to a new handle.
		/// </summary>
		internal static unsafe SecHandle AcquireCredentials(int enabledProtocols, bool isClient, bool requestClientCert, bool useDefaultCredentials, int credentialFlags, string cipherAlgorithms, string principal, IntPtr certificate, SecHandle credential)
		{
			uint[] algorithms = ParseAlgorithms(cipherAlgorithms);
			IntPtr* certificates = stackalloc IntPtr[1];
			certificates[0] = certificate;
			SCHANNEL_CRED schannel = new SCHANNEL_CRED();
			schannel.dwVersion = SCHANNEL_CRED_VERSION;
			if (certificate != IntPtr.Zero)
			{
				schannel.cCreds = 1;
				schannel.paCred = (IntPtr)certificates;
			}
			schannel.grbitEnabledProtocols = (uint)enabledProtocols;
			schannel.dwFlags = (uint)credentialFlags;
			if (isClient)
			{
				schannel.dwFlags |= SCH_CRED_MANUAL_CRED_VALIDATION;
				schannel.dwFlags |= useDefaultCredentials ? SCH_CRED_USE_DEFAULT_CREDS : SCH_CRED_NO_DEFAULT_CREDS;
			}
			if (credential == null)
			{
				credential = new SecHandle();
			}
			long expiry;
			int status;
			fixed (uint* algorithmList = algorithms)
			{
				if (algorithms.Length > 0)
				{
					schannel.cSupportedAlgs = (uint)algorithms.Length;
					schannel.palgSupportedAlgs = (IntPtr)algorithmList;
				}
				status = SecurityBase.AcquireCredentialsHandle(string.IsNullOrEmpty(principal) ? null : principal, UNISP_NAME,
					isClient ? SECPKG_CRED_OUTBOUND : SECPKG_CRED_INBOUND, IntPtr.Zero, (IntPtr)(&schannel), IntPtr.Zero, IntPtr.Zero, credential, out expiry);
			}
			if (status != 0)
			{
				throw new NSSystemException("Cannot acquire security credentials: " + NSSystem.FormatMessage(status));
			}
			return credential;
		}

		private static uint[] ParseAlgorithms(string list)
		{
			if (list == null || list.Trim().Length == 0 || list.Trim() == "*")
			{
				return new uint[0];
			}
			string[] names = list.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			uint[] algorithms = new uint[names.Length];
			for (int index = 0; index < names.Length; index++)
			{
				algorithms[index] = AlgorithmId(names[index].Trim());
			}
			return algorithms;
		}

		private static uint AlgorithmId(string name)
		{
			switch (name.ToUpper(CultureInfo.InvariantCulture))
			{
			case "CALG_3DES": return 0x6603;
			case "CALG_3DES_112": return 0x6609;
			case "CALG_AES": return 0x6611;
			case "CALG_AES_128": return 0x660e;
			case "CALG_AES_192": return 0x660f;
			case "CALG_AES_256": return 0x6610;
			case "CALG_DES": return 0x6601;
			case "CALG_DESX": return 0x6604;
			case "CALG_RC2": return 0x6602;
			case "CALG_RC4": return 0x6801;
			case "CALG_RC5": return 0x660d;
			case "CALG_SKIPJACK": return 0x660a;
			case "CALG_NULLCIPHER": return 0x6000;
			case "CALG_DH_EPHEM": return 0xaa02;
			case "CALG_DH_SF": return 0xaa01;
			case "CALG_ECDH": return 0xaa05;
			case "CALG_ECDH_EPHEM": return 0xae06;
			case "CALG_ECDSA": return 0x2203;
			case "CALG_DSS_SIGN": return 0x2200;
			case "CALG_KEA_KEYX": return 0xaa04;
			case "CALG_RSA_KEYX": return 0xa400;
			case "CALG_RSA_SIGN": return 0x2400;
			case "CALG_MD5": return 0x8003;
			case "CALG_SHA": return 0x8004;
			case "CALG_SHA1": return 0x8004;
			case "CALG_SHA_256": return 0x800c;
			case "CALG_SHA_384": return 0x800d;
			case "CALG_SHA_512": return 0x800e;
			}
			uint value;
			if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && uint.TryParse(name.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			if (uint.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			throw new NSSystemException("Unknown cipher algorithm: " + name);
		}

		/// <summary>
		/// Opens a PFX (PKCS#12) blob as a temporary store; the private keys are imported exportable.
		/// </summary>
		internal static IntPtr OpenPFXStore(byte[] pfx, string password)
		{
			return OpenPFXStore(pfx, password, 0);
		}

		/// <summary>
		/// Opens a PFX (PKCS#12) blob as a temporary store with the given PFXImportCertStore flags; the private keys
		/// are imported exportable unless the flags ask for keys that are not persisted (PKCS12_NO_PERSIST_KEY).
		/// </summary>
		internal static unsafe IntPtr OpenPFXStore(byte[] pfx, string password, uint flags)
		{
			if ((flags & PKCS12_NO_PERSIST_KEY) == 0)
			{
				flags |= CRYPT_EXPORTABLE;
			}
			IntPtr store;
			fixed (byte* data = pfx)
			{
				CRYPT_BLOB blob = new CRYPT_BLOB();
				blob.cbData = pfx.Length;
				blob.pbData = (IntPtr)data;
				store = NativeMethods.PFXImportCertStore(&blob, password == null ? "" : password, flags);
			}
			if (store == IntPtr.Zero)
			{
				throw new NSSystemException("Cannot open PFX store: " + NSSystem.FormatLastError());
			}
			return store;
		}

		/// <summary>
		/// The certificate of the store whose MD5, SHA-1 or SHA-256 hash (by its length) is the thumbprint, or IntPtr.Zero.
		/// </summary>
		internal static IntPtr FindCertThumbprint(IntPtr store, byte[] thumbprint)
		{
			HashAlgorithm hash;
			switch (thumbprint.Length)
			{
			case 16:
				hash = MD5.Create();
				break;
			case 20:
				hash = SHA1.Create();
				break;
			case 32:
				hash = SHA256.Create();
				break;
			default:
				throw new NSSystemException("Unsupported thumbprint hash algorithm.");
			}
			using (hash)
			{
				IntPtr current = IntPtr.Zero;
				while ((current = WinSSL.CertFindCertificateInStore(store, ENCODING, 0, CERT_FIND_ANY, IntPtr.Zero, current)) != IntPtr.Zero)
				{
					if (SameBytes(hash.ComputeHash(GetDEREncoded(current)), thumbprint))
					{
						return current;
					}
				}
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// The certificate of the store with the given issuer (as <see cref="GetIssuer"/> gives it) and serial number
		/// (hexadecimal, as <see cref="GetSerialNumber"/> gives it), or IntPtr.Zero.
		/// </summary>
		internal static IntPtr FindCertIssuer(IntPtr store, string issuer, string serialNumber)
		{
			string serial = serialNumber.Replace(" ", "").Replace(":", "");
			IntPtr current = IntPtr.Zero;
			while ((current = WinSSL.CertFindCertificateInStore(store, ENCODING, 0, CERT_FIND_ANY, IntPtr.Zero, current)) != IntPtr.Zero)
			{
				if (string.Equals(GetIssuer(current), issuer, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(GetSerialNumber(current), serial, StringComparison.OrdinalIgnoreCase))
				{
					return current;
				}
			}
			return IntPtr.Zero;
		}

		internal static IntPtr FindCert(IntPtr store, string subject, byte[] encoded)
		{
			return FindCert(store, subject, encoded, false);
		}

		/// <summary>
		/// Finds a certificate of the store: the one whose DER encoding is <paramref name="encoded"/> when that is given,
		/// else the first whose subject equals <paramref name="subject"/> (ignoring case), else the first whose subject
		/// contains it. The subject "*" selects the first certificate; in a PFX store (<paramref name="pfxStore"/>) the
		/// first one that has a private key. Returns IntPtr.Zero when none matches.
		/// </summary>
		internal static IntPtr FindCert(IntPtr store, string subject, byte[] encoded, bool pfxStore)
		{
			if (store == IntPtr.Zero)
			{
				throw new NSSystemException("The certificate store is not open.");
			}
			if (subject == null)
			{
				subject = "";
			}
			bool anyCertificate = subject == "*";
			bool byEncoding = encoded != null && encoded.Length > 0;
			IntPtr partial = IntPtr.Zero;
			IntPtr current = IntPtr.Zero;
			while ((current = WinSSL.CertFindCertificateInStore(store, ENCODING, 0, CERT_FIND_ANY, IntPtr.Zero, current)) != IntPtr.Zero)
			{
				if (byEncoding)
				{
					if (SameBytes(GetDEREncoded(current), encoded))
					{
						break;
					}
					continue;
				}
				if (anyCertificate)
				{
					if (!pfxStore || HasProperty(current, CERT_KEY_PROV_INFO_PROP_ID))
					{
						break;
					}
					if (partial == IntPtr.Zero)
					{
						partial = WinSSL.CertDuplicateCertificateContext(current);
					}
					continue;
				}
				string name = GetSubject(current);
				if (string.Equals(name, subject, StringComparison.OrdinalIgnoreCase))
				{
					break;
				}
				if (partial == IntPtr.Zero && subject.Length > 0 && name.IndexOf(subject, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					partial = WinSSL.CertDuplicateCertificateContext(current);
				}
			}
			if (current != IntPtr.Zero)
			{
				if (partial != IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(partial);
				}
				return current;
			}
			return partial;
		}

		private static bool SameBytes(byte[] first, byte[] second)
		{
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int index = 0; index < first.Length; index++)
			{
				if (first[index] != second[index])
				{
					return false;
				}
			}
			return true;
		}

		private static bool HasProperty(IntPtr certContext, int propertyId)
		{
			int size = 0;
			return WinSSL.CertGetCertificateContextProperty(certContext, propertyId, IntPtr.Zero, ref size) && size > 0;
		}

		private static byte[] GetProperty(IntPtr certContext, int propertyId)
		{
			int size = 0;
			if (!WinSSL.CertGetCertificateContextProperty(certContext, propertyId, IntPtr.Zero, ref size) || size <= 0)
			{
				return null;
			}
			IntPtr data = Marshal.AllocHGlobal(size);
			try
			{
				if (!WinSSL.CertGetCertificateContextProperty(certContext, propertyId, data, ref size))
				{
					return null;
				}
				return BlobBytes(size, data);
			}
			finally
			{
				Marshal.FreeHGlobal(data);
			}
		}

		/// <summary>
		/// Adds a DER encoded certificate to the store (CertAddEncodedCertificateToStore with the given disposition) and
		/// returns its context in <paramref name="certContext"/>.
		/// </summary>
		internal static unsafe void AddEncodedCertToStore(IntPtr store, byte[] encoded, int disposition, ref IntPtr certContext)
		{
			CERT_CONTEXT* added = null;
			bool done;
			fixed (byte* data = encoded)
			{
				done = NativeMethods.CertAddEncodedCertificateToStore(store, ENCODING, data, encoded.Length, disposition, ref added);
			}
			if (!done)
			{
				throw new NSSystemException("Cannot add certificate to store: " + NSSystem.FormatLastError());
			}
			certContext = (IntPtr)added;
		}

		/// <summary>
		/// Removes every certificate from the store, deleting the key container each certificate's private key was
		/// persisted in (the keys a PFX import leaves on the system).
		/// </summary>
		internal static void DeleteCertificatesFromStore(IntPtr store)
		{
			IntPtr current;
			while ((current = WinSSL.CertFindCertificateInStore(store, ENCODING, 0, CERT_FIND_ANY, IntPtr.Zero, IntPtr.Zero)) != IntPtr.Zero)
			{
				DeletePrivateKey(current);
				if (!WinSSL.CertDeleteCertificateFromStore(current))
				{
					break;
				}
			}
		}

		private static void DeletePrivateKey(IntPtr certContext)
		{
			byte[] data = GetProperty(certContext, CERT_KEY_PROV_INFO_PROP_ID);
			if (data == null)
			{
				return;
			}
			GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				CertMgrLib.CRYPT_KEY_PROV_INFO info = (CertMgrLib.CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(CertMgrLib.CRYPT_KEY_PROV_INFO));
				string container = info.pwszContainerName == IntPtr.Zero ? null : Marshal.PtrToStringUni(info.pwszContainerName);
				string provider = info.pwszProvName == IntPtr.Zero ? null : Marshal.PtrToStringUni(info.pwszProvName);
				uint machineKey = info.dwFlags & 0x20;
				if (info.dwProvType != 0)
				{
					IntPtr handle = IntPtr.Zero;
					WinSSL.CryptAcquireContext(ref handle, container, provider, info.dwProvType, 0x10 | machineKey);
				}
				else
				{
					IntPtr storageProvider = IntPtr.Zero;
					if (NativeMethods.NCryptOpenStorageProvider(ref storageProvider, provider, 0) == 0)
					{
						IntPtr key = IntPtr.Zero;
						if (NativeMethods.NCryptOpenKey(storageProvider, ref key, container, 0, (int)machineKey) == 0)
						{
							NativeMethods.NCryptDeleteKey(key, 0);
						}
						NativeMethods.NCryptFreeObject(storageProvider);
					}
				}
			}
			finally
			{
				pinned.Free();
			}
		}

		/// <summary>
		/// The DER encoding of the certificate.
		/// </summary>
		internal static unsafe byte[] GetDEREncoded(IntPtr certContext)
		{
			CERT_CONTEXT* context = (CERT_CONTEXT*)certContext;
			return BlobBytes(context->cbCertEncoded, context->pbCertEncoded);
		}

		/// <summary>
		/// The start of the validity period, local time, as "dd-MMM-yyyy HH:mm:ss".
		/// </summary>
		internal static unsafe string GetEffectiveDate(IntPtr certContext)
		{
			return FormatFileTime(Info(certContext)->NotBefore);
		}

		/// <summary>
		/// The end of the validity period, local time, as "dd-MMM-yyyy HH:mm:ss".
		/// </summary>
		internal static unsafe string GetExpirationDate(IntPtr certContext)
		{
			return FormatFileTime(Info(certContext)->NotAfter);
		}

		private static string FormatFileTime(MYFILETIME time)
		{
			long ticks = ((long)time.dwHighDateTime << 32) | time.dwLowDateTime;
			return Asn1Codec.DateValue.FormatWithOffset(DateTime.FromFileTime(ticks), "dd-MMM-yyyy HH:mm:ss");
		}

		/// <summary>
		/// The issuer's distinguished name as text (CERT_X500_NAME_STR, in encoding order).
		/// </summary>
		internal static unsafe string GetIssuer(IntPtr certContext)
		{
			return NameToString(Info(certContext)->Issuer);
		}

		/// <summary>
		/// The subject's distinguished name as text (CERT_X500_NAME_STR, in encoding order).
		/// </summary>
		internal static unsafe string GetSubject(IntPtr certContext)
		{
			return NameToString(Info(certContext)->Subject);
		}

		private static unsafe string NameToString(CRYPT_BLOB name)
		{
			int length = NativeMethods.CertNameToStr(ENCODING, ref name, CERT_X500_NAME_STR, null, 0);
			if (length <= 1)
			{
				return "";
			}
			char[] text = new char[length];
			fixed (char* chars = text)
			{
				length = NativeMethods.CertNameToStr(ENCODING, ref name, CERT_X500_NAME_STR, chars, text.Length);
			}
			return new string(text, 0, Math.Max(0, length - 1));
		}

		/// <summary>
		/// The DER encoding of the issuer's name.
		/// </summary>
		internal static unsafe byte[] GetIssuerAsn(IntPtr certContext)
		{
			CERT_INFO* info = Info(certContext);
			return BlobBytes(info->Issuer.cbData, info->Issuer.pbData);
		}

		/// <summary>
		/// The DER encoding of the subject's name.
		/// </summary>
		internal static unsafe byte[] GetSubjectAsn(IntPtr certContext)
		{
			CERT_INFO* info = Info(certContext);
			return BlobBytes(info->Subject.cbData, info->Subject.pbData);
		}

		/// <summary>
		/// The name of the public key algorithm ("RSA_RSA", "X957_DSA", "IdEcPublicKey" ...), the OID when it has no
		/// name, or null when the certificate holds no key algorithm.
		/// </summary>
		internal static unsafe string GetPublicKeyAlgorithm(IntPtr certContext)
		{
			IntPtr oid = Info(certContext)->SubjectPublicKeyInfo.Algorithm.pszObjId;
			if (oid == IntPtr.Zero)
			{
				return null;
			}
			string value = Marshal.PtrToStringAnsi(oid);
			switch (value)
			{
			case "1.2.840.10045.2.1":
				return "IdEcPublicKey";
			case "1.3.101.112":
			case "1.3.101.113":
				return "EdDSA";
			}
			return Asn1Codec.AsnKeyEncoder.OidToName(value);
		}

		/// <summary>
		/// The length of the public key in bits.
		/// </summary>
		internal static unsafe int GetPublicKeyLength(IntPtr certContext)
		{
			return NativeMethods.CertGetPublicKeyLength(ENCODING, (IntPtr)(&Info(certContext)->SubjectPublicKeyInfo));
		}

		/// <summary>
		/// The serial number as uppercase hexadecimal, most significant byte first.
		/// </summary>
		internal static unsafe string GetSerialNumber(IntPtr certContext)
		{
			CERT_INFO* info = Info(certContext);
			byte[] serial = BlobBytes(info->SerialNumber.cbData, info->SerialNumber.pbData);
			System.Text.StringBuilder text = new System.Text.StringBuilder(serial.Length * 2);
			for (int index = serial.Length - 1; index >= 0; index--)
			{
				text.Append(serial[index].ToString("X2", CultureInfo.InvariantCulture));
			}
			return text.ToString();
		}

		/// <summary>
		/// The name of the signature algorithm ("RSA_SHA1RSA", "ECDSA_SHA256" ...).
		/// </summary>
		internal static unsafe string GetSignatureAlgorithm(IntPtr certContext)
		{
			IntPtr oid = Info(certContext)->SignatureAlgorithm.pszObjId;
			return oid == IntPtr.Zero ? "" : Asn1Codec.AsnKeyEncoder.OidToSignatureName(Marshal.PtrToStringAnsi(oid));
		}

		/// <summary>
		/// The certificate version: "V1", "V2" or "V3".
		/// </summary>
		internal static unsafe string GetVersion(IntPtr certContext)
		{
			switch (Info(certContext)->dwVersion)
			{
			case 0:
				return "V1";
			case 1:
				return "V2";
			case 2:
				return "V3";
			}
			return "";
		}

		/// <summary>
		/// The friendly name property of the certificate, or "".
		/// </summary>
		internal static string GetFriendlyName(IntPtr certContext)
		{
			byte[] data = GetProperty(certContext, CERT_FRIENDLY_NAME_PROP_ID);
			return data == null ? "" : System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0');
		}

		/// <summary>
		/// The container name of the certificate's private key, or "" when it has none.
		/// </summary>
		internal static string GetPrivateKeyContainer(IntPtr certContext)
		{
			byte[] data = GetProperty(certContext, CERT_KEY_PROV_INFO_PROP_ID);
			if (data == null)
			{
				return "";
			}
			GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				CertMgrLib.CRYPT_KEY_PROV_INFO info = (CertMgrLib.CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(CertMgrLib.CRYPT_KEY_PROV_INFO));
				return info.pwszContainerName == IntPtr.Zero ? "" : Marshal.PtrToStringUni(info.pwszContainerName);
			}
			finally
			{
				pinned.Free();
			}
		}

		/// <summary>
		/// The number of extensions of the certificate.
		/// </summary>
		internal static unsafe int GetExtensionCount(IntPtr certContext)
		{
			return (int)Info(certContext)->cExtension;
		}

		/// <summary>
		/// The first extension (for IntPtr.Zero) or the one after <paramref name="previous"/>.
		/// </summary>
		internal static unsafe IntPtr GetNextExtension(IntPtr certContext, IntPtr previous)
		{
			if (previous == IntPtr.Zero)
			{
				return Info(certContext)->rgExtension;
			}
			return new IntPtr(previous.ToInt64() + Marshal.SizeOf(typeof(CERT_EXTENSION)));
		}

		private static CERT_EXTENSION ReadExtension(IntPtr extension)
		{
			return (CERT_EXTENSION)Marshal.PtrToStructure(extension, typeof(CERT_EXTENSION));
		}

		/// <summary>
		/// The OID of an extension.
		/// </summary>
		internal static string GetExtensionOid(IntPtr extension)
		{
			IntPtr oid = ReadExtension(extension).pszObjId;
			return oid == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(oid);
		}

		/// <summary>
		/// The encoded value of an extension.
		/// </summary>
		internal static byte[] GetExtensionValue(IntPtr extension)
		{
			CRYPT_BLOB value = ReadExtension(extension).Value;
			return BlobBytes(value.cbData, value.pbData);
		}

		/// <summary>
		/// Whether an extension is critical.
		/// </summary>
		internal static bool GetExtensionCritical(IntPtr extension)
		{
			return ReadExtension(extension).fCritical != 0;
		}

		/// <summary>
		/// The subject public key info of the certificate (pointing into the certificate context).
		/// </summary>
		internal static unsafe CERT_PUBLIC_KEY_INFO GetSubjectPublicKeyInfo(IntPtr certContext)
		{
			return Info(certContext)->SubjectPublicKeyInfo;
		}

		/// <summary>
		/// The public key bits (for RSA the DER RSAPublicKey, for DSA the DER INTEGER y).
		/// </summary>
		internal static byte[] GetPublicKeyBlob(CERT_PUBLIC_KEY_INFO keyInfo)
		{
			return BlobBytes(keyInfo.PublicKey.cbData, keyInfo.PublicKey.pbData);
		}

		/// <summary>
		/// The encoded algorithm parameters of the key (for DSA the Dss-Parms SEQUENCE).
		/// </summary>
		internal static byte[] GetParamBuff(CERT_PUBLIC_KEY_INFO keyInfo)
		{
			return BlobBytes(keyInfo.Algorithm.Parameters.cbData, keyInfo.Algorithm.Parameters.pbData);
		}
	}
}
