/*
 * Holds the settings for certificate creation, stores and export, reads and writes them by name
 * through ApplyConfig, and runs store listing, certificate listing and chain validation that
 * report through a shared text writer. Each listing or validation call replaces output with a
 * fresh StringWriter. The Write helpers then append tab-separated lines to it, and also raise the
 * matching IDataEvents call when an event sink was supplied. Store access is chosen from storeType
 * and from whether the native Windows API is in use; Mono on Unix can fall back to CA bundle files
 * kept in a static cache. Initialize runs from the constructor and from Reset and restores the
 * store and key defaults.
 */
namespace Asn1Codec {
using System;
using System.Collections;
using System.IO; 
using Microsoft.Win32;

  internal sealed class CertificateManager:SecurityProviderBase 
  { 
 /// <summary>
 /// Created only when the native API is allowed; the two store-listing methods pass it to
 /// CertEnumSystemStore, which calls OnStoreEnumerated once per store.
 /// </summary>
 nsoftware.Sys.Internal.Public.WinSSL.StoreEnumCallbackDelegate storeEnumCallback;
 /// <summary>
 /// True only when the base class enables the platform API and DisableNativeApi is false. A manager
 /// built with forServer true therefore never takes a native path, so its null storeEnumCallback is
 /// never passed on.
 /// </summary>
 internal  bool UsesWindowsApi()
 { 
return UsePlatformSecurityApi && !(DisableNativeApi) ;
 } 
 void CreateEnumCallback()
 { 
storeEnumCallback = new nsoftware.Sys.Internal.Public.WinSSL.StoreEnumCallbackDelegate(this.OnStoreEnumerated);
 } 
 /// <summary>
 /// Delegates with forServer false, so the native API stays allowed and the enumeration callback is
 /// created.
 /// </summary>
 internal CertificateManager(object cmd, object pm) : this(cmd, pm, false)
 { 
 } 
   
 /// <summary>
 /// Initialize sets this to null right after construction, so several ApplyConfig branches fall
 /// back to customExtensions until a certificate is set.
 /// </summary>
 CertificateRecord currentCert = new CertificateRecord();
 ObjectList extensions = new ObjectList();
 /// <summary>
 /// Extension entries kept while no certificate is set, matched by OID string; filled by
 /// SetCustomExtension and the CertCustomExtension settings.
 /// </summary>
 ObjectList customExtensions = new ObjectList();
  int keyLength = 2048;
  int importCertAction = 3;
  int importCertStoreType = 99;
  int keyType = 0;
  int publicExponent = 0;
  int storeType = 0;
  int validityDays = 365;
  int validityOffset = 0;

  string certComment = "";
  string subject = "";
 string protectedPassword = "";
  string signatureAlgorithm = "SHA256";
  string publicKeyAlgorithm = "";
  string storePassword = "";
  string csp = "Microsoft Base Cryptographic Provider v1.0";

  bool replaceKey = false;
  /// <summary>
  /// Initialize writes the same value again. For storeType 22 it is converted to text and used as
  /// the token name; otherwise it goes as is to the store's WriteItem.
  /// </summary>
  byte[] storeName = TextUtil.kP("MY");
  byte[] exportedCert = EmptyBytes;
  bool encodeExportedCert = false;
 /// <summary>
 /// Semicolon-separated list, read only by the Unix path of ValidateChain when CoreFoundation is
 /// unavailable.
 /// </summary>
 string caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

 /// <summary>
 /// Null until a listing or validation method runs; the Write helpers use it without a null check,
 /// so they must only be reached during those calls.
 /// </summary>
 System.IO.StringWriter output = null;
 /// <summary>
 /// Set only when the command object given to the constructor implements IDataEvents; every Write
 /// helper skips the event when it is null.
 /// </summary>
 IDataEvents events;
  string requestSubjectAltNames = "";
  int requestUsageFlags = 0;
 string requestExtendedKeyUsage = "";

  public bool DisableNativeApi = false;


 string exportFormat = "PFX";
 string certificateOutputFormat = "PEM";

 bool exportFormatChanged = true;
 bool jwkExportX5c = false;
 /// <summary>
 /// Holds the key set through the CSRKey setting under that alias; CreatedKey reads its current
 /// key.
 /// </summary>
 Pkcs12Store keyStore = new Pkcs12Store();

 /// <summary>
 /// An entry of level n is forwarded only when n is at most this value. At the default 1 only
 /// level-1 entries such as LogInfo pass, and store content (level 3) needs 3 or more.
 /// </summary>
 int logLevel = 1;

 /// <summary>
 /// The sink is stored first. forServer both disables the native API and skips creating the
 /// callback, which can stay null because UsesWindowsApi then returns false. Initialize then resets
 /// certificate, key and store fields to their defaults.
 /// </summary>
 internal CertificateManager(object cmd, object pm ,bool forServer) : base(pm)
 {
 if (cmd is IDataEvents)   events = (IDataEvents)cmd;
 DisableNativeApi = forServer; if (!forServer) CreateEnumCallback();
 Initialize();
 }     

 /// <summary>
 /// A null value clears the certificate but leaves extensions holding the previous certificate's
 /// list.
 /// </summary>
 internal void SetCertificate(CertificateRecord value)
 {
 currentCert = value;
 if (value != null)
 {
 extensions = value.GetExtensions();
 }
 } 

  
 internal void SetStoreType(int value)
 {
 storeType = value;
 } 

 internal int GetStoreType()
 {
 return storeType;
 } 

 
 /// <summary>
 /// value must be non-null because its Length is read; the whole array is passed to
 /// SetStoreNameSegment.
 /// </summary>
 internal void SetStoreName(byte[] value)
 {
 SetStoreNameSegment(value, 0, value.Length);
 } 

 internal void SetStoreNameSegment(byte[] value, int startPos, int length)
 {
 	storeName = TextUtil.Y(value, startPos, length);
 } 

 /// <summary>
 /// Returns the store name bytes as last set by SetStoreName, SetStoreNameSegment or Initialize.
 /// </summary>
 internal byte[] HasPendingState()
 {
 return storeName;
 }  

 internal void SetStorePassword(string value)
 {
 storePassword = value;
 } 

 /// <summary>
 /// Returns the store password, not an error text; Initialize resets it to empty.
 /// </summary>
 internal string GetLastError()
 {
 return storePassword;
 } 

 internal int GetValidityDays()
 {
 return validityDays;
 } 

 /// <summary>
 /// Writes validityDays, the value the CertValidityTime setting reads and writes; the default is
 /// 365.
 /// </summary>
 internal void SetStateFlags(int value)
 {
 validityDays = value;
 } 

 internal int GetKeyLength()
 {
 return keyLength;
 } 

 internal void SetKeyLength(int value)
 {
 keyLength = value;
 } 

 internal int GetKeyType()
 {
 return keyType;
 } 

 /// <summary>
 /// Only 1 and 2 pass. Any other value throws error 202 and leaves keyType unchanged.
 /// </summary>
 internal void SetKeyType(int value)
 {
 if ((value != 2) && (value != 1))
 {
 throw new ErrorCodeException(((int)(202)), "KeyType must be either 1 or 2.");
 }
 keyType = value;
 } 

 /// <summary>
 /// Returns the csp string that the CSP setting reads.
 /// </summary>
 internal string GetSyncRoot()
 {
 return csp;
 } 

 internal void SetCsp(string value)
 {
 csp = value;
 } 

 /// <summary>
 /// A null password is treated as empty, and the stored value is the result of TextUtil.t with 8
 /// rather than the text itself. Initialize seeds it with the current tick count as a decimal
 /// string.
 /// </summary>
 internal void SetProtectedPassword(string value)
 {
 if (value == null) {
 value = "";
 }
 protectedPassword = TextUtil.t(((int)(8)), value);
 } 

 /// <summary>
 /// Null is stored as an empty string; CertSignatureAlgorithm reads the value back through
 /// IsWindowsPlatform.
 /// </summary>
 internal void SetSignatureAlgorithm(string value)
 {
 signatureAlgorithm = (value != null)?value:"";
 } 

 internal string IsWindowsPlatform()
 {
 return signatureAlgorithm;
 } 

 /// <summary>
 /// Stores the public key algorithm, with null becoming empty; GetPublicKeyAlgorithm reads it back.
 /// </summary>
 internal void ApplyConfigString(string value)
 {
 publicKeyAlgorithm = (value != null)?value:"";
 } 

 internal string GetPublicKeyAlgorithm()
 {
 return publicKeyAlgorithm;
 } 

 internal void SetCaCertFilePaths(string value)
 {
 caCertFilePaths = value;
 } 
 
 /// <summary>
 /// Matches the setting name against a chain of branches. Each branch returns the current value as
 /// text when the packet is a query (a() true); otherwise it stores the new value and falls through
 /// to the final empty return. Names no branch matches go to base.ApplyConfig. Branches written as
 /// name &amp;&amp; a() match only queries, so writing such a name skips them and ends in the base
 /// call.
 /// </summary>
 protected internal override string ApplyConfig(ConfigReader m_Packet)
 {
 if (m_Packet.Y("CertValidityTime"))
 {
 if (m_Packet.a())
 {
return  System.Convert.ToString(GetValidityDays()) ;
 }
 // CertValidityTime is written through SetStateFlags, which sets validityDays.
 SetStateFlags(m_Packet.Y());
 }
 else if (m_Packet.Y("CertValidityOffset"))
 {
 if (m_Packet.a())
 {
return System.Convert.ToString(validityOffset) ;
 }
 validityOffset = m_Packet.Y(); 
 }
 else if (m_Packet.Y("CertKeyLength"))
 {
 if (m_Packet.a())
 {
return System.Convert.ToString(GetKeyLength()) ;
 }
 SetKeyLength(m_Packet.Y());
 }
 else if (m_Packet.Y("CSP"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(GetSyncRoot()) ;
 }
 SetCsp(m_Packet.N());
 }
 else if (m_Packet.Y("CertKeyType"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(GetKeyType()) ;
 }
 SetKeyType(m_Packet.Y());
 }
 else if (m_Packet.Y("CertFriendlyName"))
 {
 if (m_Packet.a() && currentCert != null)
 {
return currentCert.GetIssuer() ;
 }
 }
 else if (m_Packet.Y("CertificateOutputFormat"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(certificateOutputFormat);
 }
 certificateOutputFormat = m_Packet.G(); 
 }
 else if (m_Packet.Y("ExportFormat"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(exportFormat);
 }
 // Changing the format also sets exportFormatChanged.
 exportFormat = m_Packet.G(); exportFormatChanged = true; 
 }
 else if (m_Packet.Y("CertComment"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(certComment);
 }
 certComment = m_Packet.N();
 }
 else if (m_Packet.Y("ImportCertAction"))
 {
 if (m_Packet.a())
 {
return  System.Convert.ToString(importCertAction) ;
 }
 importCertAction = m_Packet.Y(); 
 }
 else if (m_Packet.Y("CertSignatureAlgorithm"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(IsWindowsPlatform());
 }
 SetSignatureAlgorithm(m_Packet.N()); 
 }
 else if (m_Packet.Y("CertPublicKeyAlgorithm"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(GetPublicKeyAlgorithm());
 }
 ApplyConfigString(m_Packet.N());
 }
 else if (m_Packet.Y("ReplaceKey"))
 {
 if (m_Packet.a())
 {
return  System.Convert.ToString(replaceKey) ;
 }
 replaceKey = m_Packet.M();
 }
 else if (m_Packet.Y("KeyFormat"))
 {
 if (m_Packet.a())
 {
return  System.Convert.ToString(AsnKeyEncoder.DefaultIterations) ;
 }
 // DefaultIterations is static on AsnKeyEncoder, so this setting changes it for every instance,
 // not just this manager.
 AsnKeyEncoder.DefaultIterations = m_Packet.Y(); 
 }
 else if (m_Packet.Y("RequestSubjectAltNames"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(requestSubjectAltNames);
 }
 requestSubjectAltNames = m_Packet.G();
 }
 else if (m_Packet.Y("RequestUsageFlags"))
 {
 if (m_Packet.a())
 {
return  System.Convert.ToString(requestUsageFlags) ;
 }
 requestUsageFlags = m_Packet.Y(); 
 }
 else if (m_Packet.Y("RequestExtendedKeyUsage"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(requestExtendedKeyUsage);
 }
 requestExtendedKeyUsage = m_Packet.G();
 }
 else if (m_Packet.Y("CertUsageFlags"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(AsnKeyEncoder.GetFirstByte((currentCert != null)?currentCert.GetExtension("2.5.29.15"): GetCustomExtension("2.5.29.15"))) ;
 }
 if (currentCert != null)
 {
 // The certificate is marked new only while the setter runs. The finally restores the earlier flag
 // even if the setter throws.
 bool wasNew = currentCert.IsNew();
 try
 {
 currentCert.SetIsNew(true);
 currentCert.SetKeyUsageFlags(m_Packet.Y());
 }
 finally
 {
 currentCert.SetIsNew(wasNew);
 }
 }
 else
 {
 // With no certificate the flags become a bit-string extension in customExtensions. A value of 0
 // passes null, which SetCustomExtension treats as removing any existing entry.
 this.SetCustomExtension("2.5.29.15",(m_Packet.Y() != 0)?new Asn1BitString()
{ Contents =TextUtil.F(m_Packet.Y(), 2)}.GetEncoded():null); 
 }
 }
 else if (m_Packet.Y("CertUsage"))
 {
 if (m_Packet.a())
 {
return AsnKeyEncoder.FormatPurposeFlags(AsnKeyEncoder.GetFirstByte((currentCert != null)?currentCert.GetExtension("2.5.29.15"): GetCustomExtension("2.5.29.15"))) ;
 }
 if (currentCert != null)
 {
 bool wasNew = currentCert.IsNew();
 try
 {
 currentCert.SetIsNew(true);
 currentCert.SetKeyUsageText(m_Packet.N());
 }
 finally
 {
 currentCert.SetIsNew(wasNew);
 }
 }
 else
 {
 // A throwaway record marked new turns the text into the encoded extension, which is then copied
 // into customExtensions.
 CertificateRecord usageCert = new CertificateRecord();
 usageCert.SetIsNew(true);
 usageCert.SetKeyUsageText(m_Packet.N());
 this.SetCustomExtension("2.5.29.15", usageCert.GetExtension("2.5.29.15")); 
 }
 }
 else if (m_Packet.Y("SubjectAltNames") || m_Packet.Y("CertSubjectAltNames"))
 {
 if (m_Packet.a())
 {
byte[] altNames = (currentCert != null)?currentCert.GetExtension("2.5.29.17"): GetCustomExtension("2.5.29.17") ;
return ((altNames == null)? "" : AsnKeyEncoder.FormatSubjectAltNames(altNames)) ;
 }
 if (currentCert != null)
 {
 bool wasNew = currentCert.IsNew();
 try
 {
 currentCert.SetIsNew(true);
 currentCert.SetSubjectKeyIdentifier(m_Packet.N());
 }
 finally
 {
 currentCert.SetIsNew(wasNew);
 }
 }
 else
 {
 // When TextUtil.ky is true for the text, null is passed and the entry is removed. Otherwise the
 // parsed names are encoded and stored.
 this.SetCustomExtension("2.5.29.17",(TextUtil.ky(m_Packet.N()))?null:AsnKeyEncoder.ParseSubjectAltNames(m_Packet.N()).GetEncoded()); 
 }
 }
 else if (m_Packet.Y("CertExtendedKeyUsage"))
 {
 if (m_Packet.a())
 {
return AsnKeyEncoder.ExtendedKeyUsageText((currentCert != null)?currentCert.GetExtension("2.5.29.37"): GetCustomExtension("2.5.29.37"));
 }
 if (currentCert != null)
 {
 bool wasNew = currentCert.IsNew();
 try
 {
 currentCert.SetIsNew(true);
 currentCert.SetExtendedKeyUsage(m_Packet.N());
 }
 finally
 {
 currentCert.SetIsNew(wasNew);
 }
 }
 else
 {
 // Same pattern for the extended key usage OID 2.5.29.37.
 this.SetCustomExtension("2.5.29.37",(TextUtil.ky((m_Packet.N())))?null:AsnKeyEncoder.ParseExtendedKeyUsage((m_Packet.N()))); 
 }
 }
 else if (m_Packet.Y("CertIsGenerated") && m_Packet.a())
 {
// True only when a certificate is set and its IsTrusted returns true.
return Convert.ToString((currentCert != null && currentCert.IsTrusted())) ;
 }
 else if (m_Packet.Y("ExportedCert"))
 {
return TextUtil.kV(((TextUtil.kS(exportedCert))?TextUtil.D(((int)(8)), exportedCert):exportedCert));
 }
 else if (m_Packet.Y("SavedCert") && m_Packet.a())
 {
 return TextUtil.kV(((TextUtil.kS(exportedCert))?TextUtil.D(((int)(8)), exportedCert):exportedCert));
 } 
 else if (m_Packet.Y("JWKAlgorithm"))
 {
 // The four JWK settings keep their values in the certificate's store attribute dictionary under
 // fixed keys. Reads return empty without a certificate, and writes throw error 202.
 if (m_Packet.a()) return (currentCert == null) ? "" : (string)NetworkHelper.GetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_2_alg");
 if (currentCert == null) throw new ErrorCodeException(((int)(202)), "Cert must be set before attempting to set this configuration setting.");
 NetworkHelper.SetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_2_alg", m_Packet.G()); 
 }
 else if (m_Packet.Y("JWKKeyId"))
 {
 if (m_Packet.a()) return (currentCert == null) ? "" : (string)NetworkHelper.GetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_2_kid");
 if (currentCert == null) throw new ErrorCodeException(((int)(202)), "Cert must be set before attempting to set this configuration setting.");
 NetworkHelper.SetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_2_kid", m_Packet.G()); 
 }
 else if (m_Packet.Y("JWKKeyOps"))
 {
 if (m_Packet.a()) return (currentCert == null) ? "" : (string)NetworkHelper.GetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_1_key_ops");
 if (currentCert == null) throw new ErrorCodeException(((int)(202)), "Cert must be set before attempting to set this configuration setting.");
 NetworkHelper.SetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_1_key_ops", m_Packet.G()); 
 }
 else if (m_Packet.Y("JWKUse"))
 {
 if (m_Packet.a()) return (currentCert == null) ? "" : (string)NetworkHelper.GetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_2_use");
 if (currentCert == null) throw new ErrorCodeException(((int)(202)), "Cert must be set before attempting to set this configuration setting.");
 NetworkHelper.SetDictionaryValue(currentCert.GetStoreAttributes(), "JWK_2_use", m_Packet.G()); 
 }
 else if (m_Packet.Y("JWKExportX5C"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(jwkExportX5c);
 }
 jwkExportX5c = m_Packet.M();
 }
 else if (m_Packet.Y("CACertFilePaths"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(caCertFilePaths);
 }
 caCertFilePaths = m_Packet.G(); 
 }
 else if (m_Packet.Y("ImportCertFormat") && m_Packet.a())
 {
return "";
 }
 else if (m_Packet.Y("CSRKey"))
 {
 if (m_Packet.a())
 {
// Exports the key stored under the CSRKey alias, or returns empty when there is none.
KeyStoreContainer csrKey = keyStore.GetKeyByAlias("CSRKey");
return (csrKey == null)? "" : AsnKeyEncoder.ExportKeyText(csrKey) ;
 }
 KeyStoreContainer key = new KeyStoreContainer(); 
 try
 {
 AsnKeyEncoder.ImportKeyText(key, m_Packet.G());
 }
 catch (System.Exception e)
 {
 // Parse failures are rethrown as error 202 with the inner message appended.
 throw new ErrorCodeException(((int)(202)), "Invalid key: " + ErrorCodeException.GetFullMessage(e));
 }
 // A key without private key data is rejected before keyStore is touched, so a failed import keeps
 // the earlier CSRKey entry.
 if (!key.HasKeyData()) throw new ErrorCodeException(((int)(202)), "Invalid key. Private key is required.");
 // Removing first leaves exactly one entry under the alias after the add.
 keyStore.RemoveEntry("CSRKey");
 key.SetKeyName("CSRKey");
 keyStore.AddKey(key); 
 }
 else if (m_Packet.Y("CreatedKey") && m_Packet.a())
 {
 // Returns empty unless keyStore.HasEcKey is true; otherwise returns two exports of the current
 // key joined by CRLF.
 if (!keyStore.HasEcKey()) return "";
 return AsnKeyEncoder.ExportEncryptedPkcs8(keyStore.GetCurrentKey(), "") + "\r\n" + AsnKeyEncoder.ExportUnencryptedPkcs8(keyStore.GetCurrentKey());
 }
 else if (m_Packet.Y("LogLevel"))
 {
 if (m_Packet.a())
 {
return System.Convert.ToString(logLevel) ;
 }
 logLevel = m_Packet.Y(); 
 }
 else if (m_Packet.Y("EncodeExportedCert"))
 {
 if (m_Packet.a())
 {
return Convert.ToString(encodeExportedCert);
 }
 encodeExportedCert = m_Packet.M();
 }
 else if (m_Packet.Y("ImportCertStoreType"))
 {
 if (m_Packet.a())
 {
return System.Convert.ToString(importCertStoreType) ;
 }
 importCertStoreType = m_Packet.Y(); 
 }
 else if (m_Packet.Y("CertCustomExtensionCount"))
 {
 if (m_Packet.a())
 {
return  System.Convert.ToString(customExtensions.Y()) ;
 }
 // Setting a count discards all custom extensions and creates that many empty entries. These are
 // then filled by index through the Critical, OID and Value settings. The loop re-reads
 // m_Packet.Y() on each pass.
 customExtensions.Clear();
 int i;
 for (i = 0; i < m_Packet.Y(); i++)
 {
 customExtensions.Add(new Attachment());
 }
 }
 else if (m_Packet.Y("CertCustomExtensionCritical"))
 {
 // The index from m_Packet.F() selects the entry; an index greater than the count throws error
 // 202.
 if (m_Packet.F() > customExtensions.Y()) throw new ErrorCodeException(((int)(202)), "Index out of Extensions boundary");
 Attachment E = (Attachment)customExtensions.e(m_Packet.F());
 if (m_Packet.a())
 {
// The critical flag is kept in the attachment's inline flag.
return Convert.ToString(E.IsInline());
 }
 E.SetInline(m_Packet.M());
 }
 else if (m_Packet.Y("CertCustomExtensionOID"))
 {
 if (m_Packet.F() > customExtensions.Y()) throw new ErrorCodeException(((int)(202)), "Index out of Extensions boundary");
 Attachment E = (Attachment)customExtensions.e(m_Packet.F());
 if (m_Packet.a())
 {
return E.GetName();
 }
 E.SetName(m_Packet.G());
 }
 else if (m_Packet.Y("CertCustomExtensionValue"))
 {
 if (m_Packet.F() > customExtensions.Y()) throw new ErrorCodeException(((int)(202)), "Index out of Extensions boundary");
 Attachment E = (Attachment)customExtensions.e(m_Packet.F());
 if (m_Packet.a())
 {
// The value is read through TextUtil.kg and written through TextUtil.kr.
return TextUtil.kg(((E.GetData())));
 }
byte[] extensionValue = TextUtil.kr(m_Packet.G()) ;
E.SetData(extensionValue);
 }
 else if (m_Packet.Y("X509Algorithm") && m_Packet.a())
 {
 if (currentCert != null)
 {
return currentCert.GetIssuerDn() ;
 }
 }
 else if (m_Packet.Y("X509SignatureAlgorithm") && m_Packet.a())
 {
 if (currentCert != null)
 {
return currentCert.GetSubjectDn() ;
 }
 }
 else
 {
return base.ApplyConfig(m_Packet) ;
 } 
 // Reached after a successful write, or after a query whose branch returned nothing, such as
 // CertFriendlyName with no certificate set.
 return "";
 }    

 internal void Reset()
 {
 Initialize();
 }

 /// <summary>
 /// Restores the key defaults (exponent 65537, type 1) and clears the certificate. It also selects
 /// store type 0 named "MY" with an empty password. The protected password is reseeded from the
 /// clock on every call.
 /// </summary>
 void Initialize()
 {
 publicExponent = 65537;
 keyType = 1;
 SetCertificate((CertificateRecord)null);
 storeType = 0;
subject = "";
storeName = TextUtil.kP("MY");
 storePassword = "";
 SetProtectedPassword(System.DateTime.Now.Ticks + "");
 } 

 /// <summary>
 /// Throws 702 on Mono outside Windows. With the native API, enumeration fills output through
 /// OnStoreEnumerated; otherwise the subkeys of the SystemCertificates registry key are listed.
 /// Each call starts a new output, so results never accumulate across calls.
 /// </summary>
 internal  string ListCurrentUserStores()

 { 
 if (SecurityProviderBase.IsMonoNonWindows()){
throw new ErrorCodeException(702, "Functionality not available on MONO Unix platform.");
} 
 output = new System.IO.StringWriter(); 

 if (UsesWindowsApi()) { 
 // This call differs from the one in ListLocalMachineStores only in the flag value. On a false
 // return, ThrowAndClearErrors runs before error 279 is raised with the formatted last system
 // error.
 if (!nsoftware.Sys.Internal.Public.WinSSL.CertEnumSystemStore((System.UInt32)(65536), System.IntPtr.Zero, System.IntPtr.Zero, storeEnumCallback)) {
 ThrowAndClearErrors(); 

 string message = string.Format ("Error enumerating certificate stores: {0}", nsoftware.Sys.Internal.Public.NSSystem.FormatLastError ()); 
 throw new ErrorCodeException(((int)(279)), message); 
 } 
 } else {
 ListRegistryStores(Microsoft.Win32.Registry.CurrentUser);
 } 
 return output.ToString(); 
 } 

 /// <summary>
 /// Same flow as ListCurrentUserStores, with the other flag value and the LocalMachine registry
 /// root.
 /// </summary>
 internal  string ListLocalMachineStores()

 { 
 if (SecurityProviderBase.IsMonoNonWindows()){
throw new ErrorCodeException(702, "Functionality not available on MONO Unix platform.");
} 
 output = new System.IO.StringWriter(); 

 if (UsesWindowsApi()) { 
 if (!nsoftware.Sys.Internal.Public.WinSSL.CertEnumSystemStore((System.UInt32)(131072), System.IntPtr.Zero, System.IntPtr.Zero, storeEnumCallback)) {
 ThrowAndClearErrors(); 

 string message = string.Format ("Error enumerating certificate stores: {0}", nsoftware.Sys.Internal.Public.NSSystem.FormatLastError ()); 
 throw new ErrorCodeException(((int)(279)), message); 
 } 
 } else {
 ListRegistryStores(Microsoft.Win32.Registry.LocalMachine);
 } 
 return output.ToString(); 
 } 

 /// <summary>
 /// A missing SystemCertificates key writes nothing. Otherwise each subkey name is passed through
 /// TextUtil.kD and written as one line.
 /// </summary>
 void ListRegistryStores(Microsoft.Win32.RegistryKey rootKey)

 { 
 
 Microsoft.Win32.RegistryKey certificatesKey = rootKey.OpenSubKey("Software\\Microsoft\\SystemCertificates"); 

 if (certificatesKey == null) {

return ; 
} 
string[] subKeys = certificatesKey.GetSubKeyNames();

foreach (string subKey in subKeys){
string storeText  = TextUtil.kD(subKey);

  WriteLine(storeText); 
}


 } 

 /// <summary>
 /// Store type 22 opens a token named by storeName with storePassword and writes one summary line
 /// per entry; the token is reset in finally even on failure. Other types open a store through
 /// OpenStore and hand this manager to it. The method returns whatever was written to output during
 /// that call, and the store is disconnected in finally.
 /// </summary>
 internal  string ListCertificates()

 { 
 output = new System.IO.StringWriter(); 

 

 if (storeType == 22)
 { 

 Pkcs11Token token = new Pkcs11Token(null, new object()); 
 try 
 { 
 token.OpenToken(TextUtil.kU(storeName), storePassword); 
 ObjectList entries = token.GetSynchronizeEvents();
for (int index = 0; index < entries.Y(); index++)
{
CertificateRecord entry = (CertificateRecord)entries.e(index);
 WriteCertificateSummary(entry.GetKeyBytes(), entry.GetName(), entry.GetDisplayName(), entry.GetSerialNumber(), entry.HasPrivateKey()); 
}
 } 
 finally 
 { 
 token.Reset(); 
 } 

 return output.ToString(); 
 } 
 IMailSession store = OpenStore(); 

 try
 {
 store.AddRecipient(this); 
 } 
 finally
 {
 store.Disconnect(); 
 } 
 return output.ToString(); 
 } 


 /// <summary>
 /// Logs the type and a masked password (asterisks when set, empty otherwise), then picks the
 /// implementation. Types 11 and 12 win even with the native API, and the native store covers every
 /// other type. Without the native API, 0/1, then 6 and above, then 2/3 are split off; e.g. type 4
 /// or 5 throws 271. WriteItem is then called with type, name and password.
 /// </summary>
 IMailSession OpenStore()

 {
 
 LogInfo("Opening certificate store: \n" + 
 "Store Type: " + AsnKeyEncoder.FormatName(storeType) + "\n" +
 "Password: " + (string.IsNullOrEmpty(storePassword) ? "" : "********"));
 // Has effect only at log level 3 or higher.
 LogStoreContent(storeName, "Store content");

 IMailSession store = null;



 if (storeType == 11 || storeType == 12) {
 store = new Pkcs7Importer();

 } else if (UsesWindowsApi()) {
 store = new WindowsCertificateStore();
 } else if (storeType == 0 || storeType == 1) {
 store = new CertificateStore();
 } else if (storeType >= 6) {
 store = new CertificateStore2();
 } else if (storeType == 3 || storeType == 2) {
 store = new PfxStore();
 } else {
 throw new ErrorCodeException(((int)(271)), "Store type not supported.");
 }


 store.WriteItem(storeType, storeName, storePassword);

 LogInfo("Successfully opened certificate store.");
 return store;
 } 


 /// <summary>
 /// Requires currentCert to be set. When its native handle is zero, the ref arguments are left as
 /// passed. Otherwise the chain's trust status supplies both values and native failures become
 /// error 274. The chain context is freed in finally.
 /// </summary>
 internal void GetChainTrustStatus(ref int errorStatus, ref int infoStatus)
 {
 System.IntPtr chainContext = System.IntPtr.Zero;
 System.IntPtr certHandle = System.IntPtr.Zero;
 nsoftware.Sys.Internal.Public.CERT_TRUST_STATUS result;
 certHandle = currentCert.GetNativeHandle();
 if (certHandle != System.IntPtr.Zero)
 {
 try
 {
 chainContext = nsoftware.Sys.Internal.Public.CertMgrLib.GetChainContext(certHandle);
 result = nsoftware.Sys.Internal.Public.CertMgrLib.GetTrustStatus(chainContext);
 errorStatus = result.dwErrorStatus;
 infoStatus = result.dwInfoStatus;
 } 
 catch (nsoftware.Sys.Internal.Public.NSSystemException ex)
 {
 throw new ErrorCodeException(ex, ((int)(274)), ex.Message); 
 }
 finally
 {
 if (chainContext != System.IntPtr.Zero)
 {
 nsoftware.Sys.Internal.Public.WinSSL.CertFreeCertificateChain(chainContext);
 }
 }
 }
 }

 internal int EvaluateClientTrust(byte[][] certificates)
 { 
 return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(certificates); 
  } 

 internal bool IsCoreFoundationAvailable()
 { 
 return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable(); 
  } 

 /// <summary>
 /// Throws 272 without a certificate. The native path takes both statuses from Windows. Every
 /// certificate in the chain then gets one details line, all carrying the same two statuses.
 /// </summary>
 internal  string ValidateChain()

 { 
  
 if (currentCert==null) {
 string message = "A certificate must be specified prior to this operation."; 
 throw new ErrorCodeException(((int)(272)), message); 
 } 
 output = new System.IO.StringWriter(); 

 int errorStatus = 0; 
 int infoStatus = 0; 
 CertificateRecord[] chain = currentCert.GetChain();

 if (UsesWindowsApi()) { 
 GetChainTrustStatus(ref errorStatus,ref infoStatus);
 } else {
 // Preset status; the bundle-file and store-lookup paths below leave 32 in place unless an issuer
 // match is found.
 errorStatus = 32;
 
 if ((SecurityProviderBase.RunningOnMono) && (this.IsCoreFoundationAvailable() || System.Environment.OSVersion.Platform == System.PlatformID.Unix))
 {
 if (this.IsCoreFoundationAvailable())
 {
 byte[][] certChain = new byte[chain.Length][];
 int i;
 for (i = 0; i < chain.Length; i++)
 {
 certChain[i] = chain[i].GetRawCertificate();
 }
 int result = this.EvaluateClientTrust(certChain);
 // Results 1 and 4 count as trusted and map to 0; any other result becomes the status as is.
 switch (result)
 {
 case 1:
 case 4:
 errorStatus = 0;
 break;
 default:
 errorStatus = result;
 break;
 }
 }
 else if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
 {
 if (this.caCertFilePaths != null)
 {
 // Files are tried in list order until one yields a match; a file whose FileHandle.h check fails
 // is skipped.
 string[] caFiles = this.caCertFilePaths.Split(';');
 foreach (string fileName in caFiles)
 {
 FileHandle file = new FileHandle(fileName);
 if (!file.h())
 {
  continue;
 }
 CertificateStore2 store = null;
 // storeCache is static and shared by every instance, so lookups and inserts happen under its
 // lock. A cached store is reused only while the file's s() value is unchanged. Otherwise the file
 // is loaded again as type 6 and its entry replaced.
 System.Threading.Monitor.Enter(storeCache);
 try
 {
 if (storeCache.ContainsKey(fileName))
 {
 StoreCacheEntry cached = (StoreCacheEntry)storeCache[fileName];
 if (cached.Fingerprint == file.s())
 {
 store = cached.Store;
 }
 }
 if (store == null)
 {
 store = new CertificateStore2();
 store.WriteItem(6, TextUtil.kN(fileName), null);
 StoreCacheEntry entry = new StoreCacheEntry();
 entry.Store = store;
 entry.Fingerprint = file.s();
 if (storeCache.ContainsKey(fileName))
 {
 storeCache[fileName] = entry;
 }
 else
 {
 storeCache.Add(fileName, entry);
 }
 }
 }
 finally
 {
 System.Threading.Monitor.Exit(storeCache);
 }
 // Walks the chain from its last element back to the first. A match means either a store entry
 // found by name equals the certificate's raw bytes, or one found by display name passes
 // VerifyCertificateBytes. Lookup exceptions are ignored, and the first match sets status 0.
 for (int i = chain.Length - 1; i >= 0; i--)
 {
 CertificateRecord certificate = chain[i];
 CertificateData caCert = null;
 try
 {
 caCert = store.FindBySubjectAndCertificate(certificate.GetName(), SecurityProviderBase.EmptyBytes);
 }
 catch
 {
 }
 if (caCert != null && !string.IsNullOrEmpty(caCert.Ld()))
 {
 if (ByteBuffer.o(certificate.GetRawCertificate(), caCert.F()))
 {
 errorStatus = 0;
 break;
 }
 }
 CertificateData caCertSubject = null;
 try
 {
 caCertSubject = store.FindBySubjectAndCertificate(certificate.GetDisplayName(), SecurityProviderBase.EmptyBytes);
 }
 catch
 {
 }
 if (caCertSubject != null && !string.IsNullOrEmpty(caCertSubject.Ld()))
 {
 if (AsnKeyEncoder.VerifyCertificateBytes(certificate.GetRawCertificate(), caCertSubject.F()))
 {
 errorStatus = 0;
 break;
 }
 }
 }
 // Stops trying further bundle files once a match is found.
 if (errorStatus == 0)
 {
 break;
 }
 }
 }
 }
 }
 else
 { 

 // Only the last chain element is looked up, in the type-0 stores named "Root" and then "CA".
 // Before that, bit 1 is set for any chain certificate whose validity state is nonzero.
 CertificateRecord cert = chain[chain.Length-1];
 CertificateStore store;
 
 
 store = new CertificateStore();
 string[] stores = { "Root", "CA" };

 for (int i = 0; i < chain.Length; i++)
 {
 if (chain[i].GetValidityState() != 0) errorStatus |= 1;
 }

 // The same store object is reopened for each name and disconnected in finally. A match clears bit
 // 0x20 and stops; lookup exceptions are swallowed so the next name is tried. Example: 32 plus
 // validity bit 1 gives 33, and a Root match leaves 1.
 for(int i = 0; i < stores.Length; i++) {
 store.WriteItem(0, TextUtil.kN(stores[i]), string.Empty); 
 try
 {
 CertificateData caCert = null;
 
 caCert = store.FindBySubjectAndCertificate(cert.GetName(), SecurityProviderBase.EmptyBytes);
 
 if (caCert != null && !string.IsNullOrEmpty(caCert.Ld()))
 {
 if (ByteBuffer.o(cert.GetRawCertificate(), caCert.F()))
 {
 errorStatus &= ~0x00000020;
 break;
 }
 }
 
 CertificateData caCertSubject = null;
 caCertSubject = store.FindBySubjectAndCertificate(cert.GetDisplayName(), SecurityProviderBase.EmptyBytes);
 if (caCertSubject != null && !string.IsNullOrEmpty(caCertSubject.Ld()))
 {
 if (AsnKeyEncoder.VerifyCertificateBytes(cert.GetRawCertificate(), caCertSubject.F()))
 {
 errorStatus &= ~0x00000020;
 break;
 }
 }
 }
 catch {}
 finally
 {
 store.Disconnect();
 }
}

}
 } 
 
 // Example: errorStatus 33 and infoStatus 0 are written as 21 and 0 by the hex format.
 foreach(CertificateRecord cert in chain) { 
 this.WriteCertificateDetails(cert.GetCertificateBytes(), cert.GetName(), cert.GetDisplayName(), cert.GetSerialNumber(), errorStatus, infoStatus); 
 }

 return output.ToString(); 
 } 

 /// <summary>
 /// Called by CertEnumSystemStore for each store. Writes the name, then returns false to end
 /// enumeration once base.LastError is set.
 /// </summary>
 bool OnStoreEnumerated(System.IntPtr storeNamePtr, uint flags, System.IntPtr storeInfo, System.IntPtr reserved, System.IntPtr arg)
 { 


 WriteLine(System.Runtime.InteropServices.Marshal.PtrToStringUni(storeNamePtr)); 
 return (base.LastError == null); 
 } 

 /// <summary>
 /// Raises MatchName when a sink exists, then writes name, display name, serial and both statuses
 /// tab-separated, with statuses in lowercase hex.
 /// </summary>
 internal void WriteCertificateDetails(byte[] rawCert, string name, string displayName, string serialNumber, int errorStatus, int infoStatus)
 { 
 if (events != null) { 
 events.MatchName(rawCert, name, displayName, serialNumber, errorStatus, infoStatus); 
 } 
 output.WriteLine("{0}\t{1}\t{2}\t{3:x}\t{4:x}", name, displayName, serialNumber, errorStatus, infoStatus); 
 } 

 /// <summary>
 /// Same shape for listings: raises CacheName and writes hasPrivateKey as True or False.
 /// </summary>
 internal void WriteCertificateSummary(byte[] rawCert, string name, string displayName, string serialNumber, bool hasPrivateKey)
 { 
 if (events != null) { 
 events.CacheName(rawCert, name, displayName, serialNumber, hasPrivateKey);   
 } 
 output.WriteLine("{0}\t{1}\t{2}\t{3}", name, displayName, serialNumber, hasPrivateKey); 
 } 

 internal void WriteStoreLine(string a, int b, string c, int d)
 { 
 if (events != null) { 
 events.NoOpStringIntInt(a, b, c, d);   
 } 
 output.WriteLine("{0}\t{1}\t{2}\t{3}", a, b, c, d); 
 } 


 /// <summary>
 /// Only forwards to the sink; nothing is written to output.
 /// </summary>
 public override void FireError(int code, string str)
 {
 if (events != null)
 {
 events.NoOpIntString(code,str);
 }
 }

 /// <summary>
 /// Used by store enumeration and registry listing; output must already be set.
 /// </summary>
 internal void WriteLine(string text)
 { 
 if (events != null) { 
 events.NoOpString(text);  
 } 
 output.WriteLine(text); 
 } 

 /// <summary>
 /// Log entries go only to the sink, never into output.
 /// </summary>
 internal void ForwardLogEntry(int level, string text, string logType)
 {
 if (events != null) {
 events.NoOpIntStringString(level, text, logType);
 } 
 } 

 /// <summary>
 /// When the bytes name an existing file, the file's bytes are logged instead of the name. Bytes
 /// for which TextUtil.kS is true are first passed through TextUtil.D with 1.
 /// </summary>
 public void LogStoreContent(byte[] text, string prefix) {
 if (!(logLevel >= 3)) return;
 if (System.IO.File.Exists(TextUtil.kU(text)))
 text = AsnKeyEncoder.ReadFileBytes(TextUtil.kU(text));
 if (TextUtil.kS(text))
 text = TextUtil.D(1, text);
 Log(3, prefix + ": \n" + TextUtil.kV(text), "Certificate Store");
 }
 public void LogInfo(string text) {
 Log(1, text, "Info");
 }
 /// <summary>
 /// Drops entries above logLevel and removes a single trailing CRLF, so "done\r\n" is forwarded as
 /// "done".
 /// </summary>
 public void Log(int level, string text, string logType) {
 if (!(level <= logLevel)) {
 return;
 }
 if (text.EndsWith("\r\n", System.StringComparison.Ordinal)) text = text.Substring(0, text.Length - 2);
 ForwardLogEntry(level, text, logType);
 }
/// <summary>
/// Linear search by OID that touches only the first match. The match is removed when value is null
/// or empty, and otherwise its data is replaced. With no match, a new entry is appended with false
/// as its flag.
/// </summary>
void SetCustomExtension(string oid, byte[] value) {
 int index = 0;
 while (index < customExtensions.Y()) {
 Attachment extension = (Attachment)customExtensions.F(index);
 if (oid.Equals(extension.GetName())) {
 if (value == null || value.Length == 0) { customExtensions.t(index); } else {((Attachment)customExtensions.e(index)).SetData(value); } return;
 }
 index++;
 }
  customExtensions.Add(new Attachment(oid, value, false));
 }
 /// <summary>
 /// Returns the data of the first entry whose name equals oid, or null when none matches.
 /// </summary>
 byte[] GetCustomExtension(string oid) {
 int index = 0;
 while (index < customExtensions.Y()) {
 Attachment extension = (Attachment)customExtensions.e(index);
 if (oid.Equals(extension.GetName())) {
 return extension.GetData();
 }
 index++;
 }
 return null;
 }

  /// <summary>
  /// Keyed by bundle file path, shared by all instances and locked through Monitor on the table
  /// itself.
  /// </summary>
  static System.Collections.Hashtable storeCache = new System.Collections.Hashtable();

 /// <summary>
 /// Pairs a loaded bundle store with the FileHandle.s() value seen at load time, so a changed value
 /// forces a reload.
 /// </summary>
 sealed class StoreCacheEntry
 {
 public CertificateStore2 Store;
 public long Fingerprint;
 }

}

}
