/*
 * Wraps one X.509 certificate together with the store it came from, and exposes its fields,
 * extensions, keys, chain and fingerprints. A constructor records the store type, store data,
 * password, subject and encoded certificate, and applies any newline-separated configuration.
 * SetCertificate then has InitStore pick a store provider, looks the certificate up through that
 * provider and, for store types other than 0 and 1, also loads the store into a Pkcs12Store kept
 * in pkcs12. Once loaded is set, the store setters throw. The extension and key-usage setters work
 * only while editable is true, which the parameterless constructor sets and SetIsNew can change.
 * The extension list and the key algorithm code are computed on first use and cached in fields.
 */
using System;
using System.Collections;
using System.Resources;
using System.Windows.Forms;
using System.Security;

using Asn1Codec;

namespace Asn1Codec
{
    /// <summary>
    /// Cloning copies fields only (see Clone), so clones share the provider, the certificate and
    /// the extension list with the original.
    /// </summary>
    internal sealed class CertificateRecord : CloneableBase, IDescriptiveProps, System.IDisposable
    {
        /// <summary>
        /// Single-bit masks for the key usage byte, highest bit first. Each mask pairs with the
        /// name at the same index in keyUsageNames, so 128 is "Digital Signatures" and 1 is
        /// "Encryption Only".
        /// </summary>
        protected internal static int[] keyUsageValues = new int[] { 128, 64, 32, 16, 8, 4, 2, 1 };
        protected internal static String[] keyUsageNames = new String[] {
            "Digital Signatures",
            "Key Authentication",
            "Key Encryption",
            "Data Encryption",
            "Key Agreement",
            "Certificate Signing",
            "Key Signing",
            "Encryption Only"
        };

        /// <summary>
        /// Holds the encoded certificate as given or as rebuilt by GetCertificateBytes. An empty
        /// value makes GetCertificateBytes rebuild it on the next call.
        /// </summary>
        private byte[] certificateBytes = EnvironmentInfo.EmptyBytes;
        /// <summary>
        /// Holds the store name or store contents in byte form. Every constructor except the one
        /// taking CertificateData overwrites it through SetCertificate.
        /// </summary>
        private byte[] store = TextUtil.kP("MY");
        private String lastStorePassword = "";
        private String loadedSubject = "";
        private String storePassword = "";
        private String subject = "";
        /// <summary>
        /// A value of -1 means GetKeyAlgorithm has not computed the code yet; any other value is
        /// the cached result.
        /// </summary>
        private int keyAlgorithm = -1;
        private int storeType = 0;
        private CertificateData certificate = null;
        private ObjectList extensions = null;
        private IMailSession provider = null;
        private Pkcs12Store pkcs12 = null;
        /// <summary>
        /// Gates SetExtension, SetExtendedKeyUsage, SetKeyUsageText, SetKeyUsageFlags and
        /// SetThumbprint, and is what IsNew reports.
        /// </summary>
        private bool editable = false;
        /// <summary>
        /// Becomes true once a certificate lookup has run. From then on, every store, password,
        /// subject and certificate setter throws error 290.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Only the value 1 selects the alternate name forms in GetName and GetDisplayName; every
        /// other value uses the default forms.
        /// </summary>
        private int dnFormat = 0;
        /// <summary>
        /// Starts as the opposite of the global platform setting, so by default
        /// UsesInternalSecurityApi simply follows SecurityProviderBase. Setting it true forces the
        /// internal API even when the platform API is enabled.
        /// </summary>
        private bool useInternalSecurityApi = !SecurityProviderBase.UsePlatformSecurityApi;
        /// <summary>
        /// Passed to WindowsCertificateStore.SetExportable when InitStore picks the platform store.
        /// </summary>
        private bool persistPfxKey = true;
        private bool loadAnyPfxKey = false;
        /// <summary>
        /// When non-empty, SetCertificate looks the certificate up by this value instead of by
        /// subject and encoding.
        /// </summary>
        private String thumbprint = "";
        private String config = "";
        /// <summary>
        /// When false, SetCertificate skips loading the store into pkcs12, and GetCertificateChain
        /// falls back to the provider's chain.
        /// </summary>
        private bool initMyCertStore = true;

        #region IDescriptiveProps Members

        /// <summary>
        /// Names the four properties that describe this record, in the order listed.
        /// </summary>
        String[] IDescriptiveProps.GetDescriptiveProps()
        {
            return new String[] 
            {
                "StoreType",
                "Store",
                "StorePassword",
                "Subject"
            };
        }

        bool IDescriptiveProps.GetShouldSerialize()
        {
            return true;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disconnects and then disposes the provider, and clears the field, so a second call does
        /// nothing. Clones share the provider, so disposing one clone affects all of them.
        /// </summary>
        public void Dispose()
        {
            if (provider != null)
            {
                provider.Disconnect();
                provider.Dispose();
                provider = null;
            }
        }

        #endregion

        /// <summary>
        /// Starts an editable record around a blank CertificateData with no provider. The full
        /// constructors chain through here before clearing editable again.
        /// </summary>
        public CertificateRecord()
        {
            editable = true;
            certificate = new CertificateData();						// blank certificate
        }

        /// <summary>
        /// Wraps an already built certificate without a provider. Getters that need the provider
        /// therefore return empty strings, null, false or zero.
        /// </summary>
        public CertificateRecord(CertificateData data)
        {
            certificate = data;
            editable = false;
        }

        public CertificateRecord(int type, byte[] storeData, String password, String subjectName, byte[] encoded) :
            this(type, storeData, password, subjectName, encoded, "")
        { }

        /// <summary>
        /// Type 99 is resolved before anything else: the store is opened with the password and the
        /// type is replaced by the value GetIterationCount returns. An EC or EdDSA key in the
        /// current bag forces the internal security API. Any failure during this step is swallowed,
        /// and the type stays 99.
        /// </summary>
        public CertificateRecord(int type, byte[] storeData, String password, String subjectName, byte[] encoded, String configuration)
            : this()
        {

            editable = false;

            if (type == 99)
            {
                try
                {
                    Pkcs12Store pfx = new Pkcs12Store();
                    pfx.LoadWithPassword(storeData, password);

                    type = pfx.GetIterationCount();

                    if (pfx.HasBagEntry() && (pfx.GetCurrentKey().IsEc() || pfx.GetCurrentKey().IsEdDsa()))
                    {
                        useInternalSecurityApi = true;
                    }

                }
                catch (Exception)
                {
                }
            }

            // The configuration must be applied before SetCertificate, because persistPfxKey,
            // useInternalSecurityApi, thumbprint, initMyCertStore and loadAnyPfxKey all steer the
            // provider choice and the lookup.
            ApplyConfig(configuration, false);
            SetCertificate(type, storeData, password, subjectName, encoded);
        }

        public CertificateRecord(int type, byte[] storeData, String password, String subjectName) :
            this(type, storeData, password, subjectName, EnvironmentInfo.EmptyBytes)
        { }

        public CertificateRecord(int type, byte[] storeData, String password, String subjectName, String configuration) :
            this(type, storeData, password, subjectName, EnvironmentInfo.EmptyBytes, configuration)
        { }

        public CertificateRecord(int type, String storeName, String password, String subjectName) :
            this(type, TextUtil.kN(storeName), password, subjectName, EnvironmentInfo.EmptyBytes)
        { }

        public CertificateRecord(int type, String storeName, String password, String subjectName, String configuration) :
            this(type, TextUtil.kN(storeName), password, subjectName, EnvironmentInfo.EmptyBytes, configuration)
        { }

        public CertificateRecord(int type, String storeName, String password, byte[] encoded) :
            this(type, TextUtil.kN(storeName), password, "", encoded)
        { }

        public CertificateRecord(int type, byte[] storeData, String password, byte[] encoded) :
            this(type, storeData, password, "", encoded)
        { }

        /// <summary>
        /// A byte-array certificate is loaded as store type 9, with the bytes as store data, an
        /// empty password and the subject "*".
        /// </summary>
        public CertificateRecord(byte[] encoded) :
            this(9, encoded, "", "*", EnvironmentInfo.EmptyBytes)
        { }

        /// <summary>
        /// A string certificate goes through TextUtil.kN and is loaded as store type 8, with an
        /// empty password and the subject "*".
        /// </summary>
        public CertificateRecord(String encoded) :
            this(8, TextUtil.kN(encoded), "", "*", EnvironmentInfo.EmptyBytes)
        { }

        /// <summary>
        /// Parses newline-separated "name=value" style settings through ConfigReader, and sets the
        /// matching field for each recognized name. The raw text is recorded in config even when
        /// TextUtil.ky accepts it and nothing is parsed. With reload true, the certificate is
        /// loaded again from the current fields.
        /// </summary>
        private void ApplyConfig(String configuration, bool reload)
        {
            config = configuration;

            if (TextUtil.ky(configuration))
            {
                return;
            }

            String[] lines = TextUtil.y(configuration, "\n", true, false);
            
            for (int i = 0; i < lines.Length; i++)
            {
                String line = lines[i];

                // Strips a trailing carriage return so that text with CRLF line breaks parses the
                // same as text with LF only.
                if (line.EndsWith("\r", StringComparison.Ordinal))
                {
                    line = TextUtil.l(line, 0, line.Length - 1);
                }

                ConfigReader setting = new ConfigReader(line);

                if (setting.Y("PersistPFXKey"))
                {
                    persistPfxKey = setting.M();
                }
                else if (setting.Y("UseInternalSecurityAPI"))
                {
                    useInternalSecurityApi = setting.M();
                }
                else if (setting.Y("DNFormat"))
                {
                    dnFormat = setting.Y();
                }
                else if (setting.Y("InitMyCertStore"))
                {
                    initMyCertStore = setting.M();
                }
                else if (setting.Y("Thumbprint"))
                {
                    thumbprint = setting.G();
                }
                else if (setting.Y("LoadAnyPFXKey"))
                {
                    loadAnyPfxKey = setting.M();
                }
                else
                    throw new ErrorCodeException(202, "Unknown config property name \"" + setting.j() + "\".");
            }

            if (reload)
                SetCertificate(storeType, store, storePassword, subject, certificateBytes);
        }

        /// <summary>
        /// Records all inputs first, because InitStore reads storeType, store and storePassword
        /// from the fields. It then creates the provider and looks the certificate up. Setting
        /// loaded at the end locks every setter guarded by it.
        /// </summary>
        private void SetCertificate(int type, byte[] storeData, String password, String subjectName, byte[] encoded)
        {
            storeType = type;
            store = TextUtil.J(storeData);
            storePassword = password;
            subject = subjectName;
            certificateBytes = TextUtil.J(encoded);
            lastStorePassword = password;

            InitStore();

            // A configured thumbprint takes precedence, and in that case the subject and encoded
            // bytes play no part in the lookup.
            if (thumbprint != null && thumbprint.Length > 0)
            {
                certificate = provider.GetMessage(thumbprint);
            }
            else
            {
                certificate = provider.FindBySubjectAndCertificate(subjectName, encoded);
            }

            // Store types 0 and 1 are never loaded into pkcs12. For every other type the store
            // data is opened again with the password, and the entry matching the subject is
            // selected. A failure here propagates out of the constructor.
            if (initMyCertStore && type != 0 && type != 1)
            {
                pkcs12 = new Pkcs12Store();
                pkcs12.LoadWithPassword(storeData, password);
                pkcs12.SelectEntryBySubject(subjectName);

                if (loadAnyPfxKey)
                    pkcs12.FinalizeCurrentBag();
            }

            loadedSubject = subjectName;
            loaded = true;
        }

        /// <summary>
        /// Chooses the provider, and the order of the tests decides it. Types 11 and 12 always get
        /// Pkcs7Importer. Otherwise the platform store is used whenever the internal API is off.
        /// With the internal API, types 0 and 1 use CertificateStore, types 6 and above use
        /// CertificateStore2, and types 2 and 3 use PfxStore. Types 4 and 5, and negative types,
        /// throw error 271. The new provider replaces any earlier one.
        /// </summary>
        private void InitStore()
        {
            if (storeType == 11 || storeType == 12)
            {
                provider = new Pkcs7Importer();
            }
            else if (!UsesInternalSecurityApi())
            {
                provider = new WindowsCertificateStore();
                ((WindowsCertificateStore)provider).SetExportable(persistPfxKey);
            }
            else if (storeType == 0 || storeType == 1)
            {
                provider = new CertificateStore();
            }
            else if (storeType >= 6)
            {
                provider = new CertificateStore2();
                // For types 6 and above other than 6, 8, 13, 14, 16, 18 and 20, a non-empty store
                // also becomes the certificate bytes, through TextUtil.J. Type 9, used by the
                // byte-array constructor, is such a type.
                if (store.Length > 0 && storeType != 6 && storeType != 8 && storeType != 13 && storeType != 14 && storeType != 16 && storeType != 18 && storeType != 20)
                {
                    certificateBytes = TextUtil.J(store);
                }
            }
            else if (storeType == 3 || storeType == 2)
            {
                provider = new PfxStore(loadAnyPfxKey);
            }
            else
            {
                throw new ErrorCodeException(271, "Store type not supported.");
            }

            // Every branch ends here, handing the store type, the store and the password to the
            // chosen provider.
            provider.WriteItem(storeType, store, storePassword);
        }

        public IMailSession GetStore()
        {
            return provider;
        }

        public Hashtable GetStoreAttributes()
        {
            // Returns a new empty table rather than null before any provider exists.
            return provider == null ? new Hashtable() : provider.GetHeaders();
        }

        public bool IsNew()
        {
            return editable;
        }

        public void SetIsNew(bool value)
        {
            editable = value;
        }

        public byte[] GetKeyBytes()
        {
            return store;
        }

        // The charset of the string forms of the encoded certificate and of the store (as the constructors read store names).
        public String O()
        {
            return "UTF-8";
        }

        public String GetStorePassword()
        {
            return storePassword;
        }

        public int GetStoreType()
        {
            return storeType;
        }

        /// <summary>
        /// Has no effect on an existing provider. Set the type and the store before
        /// SetStorePassword or any lookup setter, because those create the provider from the
        /// current fields.
        /// </summary>
        public void SetStoreType(int value)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            storeType = value;
        }

        public void SetKeyBytes(byte[] value)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            store = TextUtil.J(value);
        }

        /// <summary>
        /// Like SetKeyBytes, but takes only the given range of the array as the store.
        /// </summary>
        public void SetStoreNameRange(byte[] value, int offset, int length)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            store = TextUtil.Y(value, offset, length);
        }

        /// <summary>
        /// Rebuilds the provider from the current type and store on every call. Each call therefore
        /// needs a store type that InitStore supports.
        /// </summary>
        public void SetStorePassword(String value)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            storePassword = value;
            lastStorePassword = value;

            InitStore();
        }

        /// <summary>
        /// Creates the provider only if none exists yet, then looks the certificate up by this
        /// subject and the current certificate bytes. Afterwards loaded is set, so only one such
        /// lookup setter can succeed per instance.
        /// </summary>
        public void SetSubjectName(String value)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            subject = value;

            if (provider == null)
            {
                InitStore();
            }

            certificate = provider.FindBySubjectAndCertificate(value, certificateBytes);
            loaded = true;
        }

        /// <summary>
        /// The certificate bytes are stored before InitStore runs, so for some store types
        /// InitStore may overwrite them from store. The lookup still uses the value passed in.
        /// </summary>
        public void SetCertificateBytes(byte[] value)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            certificateBytes = TextUtil.J(value);
            if (provider == null)
            {
                InitStore();
            }
            certificate = provider.FindBySubjectAndCertificate(subject, value);
            loaded = true;
        }

        /// <summary>
        /// Stores only the given range of the array as the certificate bytes, then looks up by
        /// subject and those bytes, and locks the setters.
        /// </summary>
        public void SetKeyRange(byte[] value, int offset, int length)
        {
            if (loaded)
            {
                throw new ErrorCodeException(290, "This field cannot be set if a certificate is already loaded.");
            }

            certificateBytes = TextUtil.Y(value, offset, length);
            if (provider == null)
            {
                InitStore();
            }
            certificate = provider.FindBySubjectAndCertificate(subject, certificateBytes);
            loaded = true;
        }

        /// <summary>
        /// Uses the provider's chain when the platform store is in use or no PKCS#12 store was
        /// loaded. Otherwise the certificates held in pkcs12, plus any in extraCertificates, are
        /// joined as one text, and AsnKeyEncoder.BuildNodeChain fills the result list from it. Any
        /// failure comes out as error 274.
        /// </summary>
        public CertificateRecord[] GetCertificateChain(String extraCertificates)
        {
            if (provider is WindowsCertificateStore)
            {
                return GetChain();
            }
            else if (pkcs12 == null)
            {
                return GetChain();
            }

            try
            {
                String pem = "";
                ObjectList chain = new ObjectList();
                ObjectList own = pkcs12.GetAllCertificates();

                for (int i = 0; i < own.Y(); i++)
                {
                    // Each certificate's encoding passes through TextUtil.P with the label
                    // "CERTIFICATE" and then TextUtil.kV, and the results are appended in store
                    // order.
                    pem += TextUtil.kV(TextUtil.P(((CertificateWrapper)own.e(i)).CertificateStructure.SignedDataChoice.GetEncoded(), "CERTIFICATE"));
                }

                if (!TextUtil.ky(extraCertificates))
                {
                    Pkcs12Store extra = new Pkcs12Store();
                    // Extra certificates are read as text by a separate Pkcs12Store, and only
                    // their certificates are used.
                    extra.LoadFromText(extraCertificates);

                    ObjectList others = extra.GetAllCertificates();

                    for (int i = 0; i < others.Y(); i++)
                    {
                        pem += TextUtil.kV(TextUtil.P(((CertificateWrapper)others.e(i)).CertificateStructure.SignedDataChoice.GetEncoded(), "CERTIFICATE"));
                    }
                }

                AsnKeyEncoder.BuildNodeChain(this, pem, chain);

                return (CertificateRecord[])chain.ToArray(typeof(CertificateRecord));
            }
            catch (Exception ex)
            {
                throw new ErrorCodeException(274, "Unable to retrieve certificate chain: " + ErrorCodeException.GetFullMessage(ex));
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when no provider exists. Provider failures are
        /// rethrown as error 274 with the full inner message.
        /// </summary>
        public CertificateRecord[] GetChain()
        {
            if (provider == null)
            {
                return null;
            }

            try
            {
                return provider.GetRecipients(certificate.n());
            }
            catch (Exception ex)
            {
                throw new ErrorCodeException(274, "Unable to retrieve certificate chain: " + ErrorCodeException.GetFullMessage(ex));
            }
        }

        /// <summary>
        /// The global AsnKeyEncoder.DefaultIterations setting picks the form: a value of 1 gives
        /// the key-info XML, and any other value gives the certificate bytes.
        /// </summary>
        public byte[] GetCertificateData()
        {
            if (AsnKeyEncoder.DefaultIterations == 1) return GetEncodedData(); else return GetCertificateBytes();
        }

        /// <summary>
        /// Built once and cached. Types 13 and 10 keep the raw encoding unchanged. Other types pass
        /// it through TextUtil.P with the label "CERTIFICATE". An empty raw encoding leaves the
        /// cache empty, so the next call tries again.
        /// </summary>
        public byte[] GetCertificateBytes()
        {
            if (certificateBytes == null || certificateBytes.Length == 0)
            {
                byte[] raw = GetRawCertificate();

                if (storeType == 13 || storeType == 10)    // DER
                {
                    certificateBytes = raw;
                }
                else if (raw.Length > 0)
                {
                    certificateBytes = TextUtil.P(raw, "CERTIFICATE");
                }
            }

            return certificateBytes;
        }

        public byte[] GetEncodedData()
        {
            return GetKeyInfoXml(true);
        }

        /// <summary>
        /// Returns empty when there is no certificate. When certificate.Lv() is false and a raw
        /// encoding exists, the XML comes from the store export: with the private key first if
        /// withKey is true, falling back to the export without it when that gives nothing.
        /// Otherwise an X509Data element is built around the raw encoding, formatted by TextUtil.O
        /// with 72 and TextUtil.kc.
        /// </summary>
        public byte[] GetKeyInfoXml(bool withKey)
        {
            if (certificate == null)
            {
                return EnvironmentInfo.EmptyBytes;
            }

            byte[] raw = GetRawCertificate();
            String xml = "";

            if (!certificate.Lv() && raw != null && raw.Length > 0)
            {
                if (withKey) xml = GetSimpleNameWithKey();
                if (TextUtil.ky(xml)) xml = GetSimpleName();
            }
            else
            {
                xml = "<X509Data><X509Certificate>";
                xml += TextUtil.kc(TextUtil.O(raw, 0, raw.Length, true, 72));
                xml += "</X509Certificate></X509Data>";
            }

            return TextUtil.kP(xml);
        }

        public byte[] GetRawCertificate()
        {
            if (certificate == null)
            {
                return EnvironmentInfo.EmptyBytes;
            }

            return certificate.F();
        }

        public String GetKeyUsageList()
        {
            String result = "";
            byte[] value = this.GetExtension("2.5.29.17");

            if (value != null && value.Length > 0)
            {
                GeneralNames names = new GeneralNames();
                names.DecodeFully(value);

                for (int i = 0; i < names.ChildCount(); i++)
                {
                    GeneralName name = (GeneralName)names.GetChild(i);

                    if (name.TextValue != null)
                    {
                        if (result.Length > 0)
                        {
                            result += ", ";
                        }

                        result += name.TextValue;
                    }
                }
            }

            return result;
        }

        public String GetSubjectKeyIdentifier()
        {
            byte[] value = this.GetExtension("2.5.29.17");

            if (!(value == null || value.Length <= 0))
            {
                return AsnKeyEncoder.FormatSubjectAltNames(value);
            }

            return "";
        }

        /// <summary>
        /// Parses the text into general names and stores their encoding as extension 2.5.29.17. The
        /// editable check in SetExtension applies.
        /// </summary>
        public void SetSubjectKeyIdentifier(String value)
        {
            GeneralNames names = AsnKeyEncoder.ParseSubjectAltNames(value);
            SetExtension("2.5.29.17", names.GetEncoded());
        }

        /// <summary>
        /// Loads the extension list on first use, then returns the data of the first extension
        /// whose name equals the OID. Returns an empty array, never null, when there is no match or
        /// no certificate.
        /// </summary>
        public byte[] GetExtension(String oid)
        {
            byte[] result = EnvironmentInfo.EmptyBytes;

            if (extensions == null)
            {
                GetExtensions();
            }

            if (extensions != null)
            {
                for (int i = 0; i < extensions.Y(); i++)
                {
                    Attachment extension = (Attachment)extensions.F(i);
					
                    if (oid.Equals(extension.GetName()))
                    {
                        result = extension.GetData();
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the data of the first matching extension in place, or appends a new entry when
        /// the OID is not yet present. Without a certificate the extension list stays null, and the
        /// call changes nothing.
        /// </summary>
        public void SetExtension(String oid, byte[] value)
        {
            if (!editable)
            {
                throw new ErrorCodeException(202, "This property may not be set when a certificate is loaded.");
            }

            if (extensions == null)
            {
                GetExtensions();
            }

            if (extensions != null)
            {
                for (int i = 0; i < extensions.Y(); i++)
                {
                    Attachment extension = (Attachment)extensions.F(i);
					
                    if (oid.Equals(extension.GetName()))
                    {
                        extension.SetData(value);
                        return;
                    }
                }

                extensions.Add(new Attachment(oid, TextUtil.J(value), false));
            }
        }

        /// <summary>
        /// Caches the certificate's extension list on first use. Later changes made through
        /// SetExtension therefore live only in this cached list.
        /// </summary>
        public ObjectList GetExtensions()
        {
            if (extensions == null && certificate != null)
            {
                extensions = certificate.e();
            }

            return extensions;
        }

        public ObjectList GetCrlDistributionPoints()
        {
            ObjectList result = new ObjectList();
            byte[] value = this.GetExtension("2.5.29.31");

            if (value.Length == 0) return result;

            BerStream root = new BerStream(value);

            root.ParseTree();
            for (int i = 0; i < root.GetChildCount(); i++)
            {
                BerStream point = root.GetChild(i);

                for (int j = 0; j < point.GetChildCount(); j++)
                {
                    BerStream field = point.GetChild(j);

                    if (field.GetTag() == 160)
                    {
                        BerStream name = field.GetChild(0);

                        if (name.GetTag() == 160)
                        {
                            BerStream fullName = name;

                            for (int k = 0; k < fullName.GetChildCount(); k++)
                            {
                                result.Add(TextUtil.kc(fullName.GetChild(k).ReadValueAt(0)));
                            }
                        }
                    }
                }
            }

            return result;
        }

        public String GetExtendedKeyUsage()
        {
            byte[] value = this.GetExtension("2.5.29.37");
            return AsnKeyEncoder.ExtendedKeyUsageText(value);
        }

        public void SetExtendedKeyUsage(String value)
        {
            if (!editable)
            {
                throw new ErrorCodeException(202, "This property may not be set when a certificate is loaded.");
            }

            // ParseExtendedKeyUsage turns the text into the encoded value stored as extension
            // 2.5.29.37.
            SetExtension("2.5.29.37", AsnKeyEncoder.ParseExtendedKeyUsage(value));
        }

        public String GetIssuer()
        {
            if (certificate == null) return "";
            return certificate.LQ();
        }

        public String GetNotBefore()
        {
            if (certificate == null) return "";
            return certificate.b();
        }

        public String GetNotAfter()
        {
            if (certificate == null) return "";
            return certificate.c();
        }

        /// <summary>
        /// The current time is formatted and parsed back so that it goes through the same DateValue
        /// parsing as the certificate dates. The result is -1 before notBefore, 1 after notAfter,
        /// and 0 within the period, including both end points. For example, a period of 01-Jan to
        /// 31-Dec checked on 15-Jun gives 0.
        /// </summary>
        public int GetValidityState()
        {
            DateTime now = DateValue.ParseDate(DateValue.FormatNow("dd-MMM-yyyy HH:mm:ss"));
            DateTime notBefore = DateValue.ParseDate(GetNotBefore());
            DateTime notAfter = DateValue.ParseDate(GetNotAfter());

            if (now.CompareTo(notBefore) < 0)
            {
                return -1;
            }
            else if (now.CompareTo(notAfter) > 0)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Without a certificate this returns the subject as it was given to the record, not a name
        /// taken from a certificate.
        /// </summary>
        public String GetName()
        {
            if (certificate == null)
            {
                return subject;
            }

            if (dnFormat == 1)
            {
                return certificate.d();
            }
            else
            {
                return certificate.Ld();
            }
        }

        public String GetDisplayName()
        {
            if (certificate == null)
            {
                return "";
            }

            if (dnFormat == 1)
            {
                return certificate.R();
            }
            else
            {
                return certificate.U();
            }
        }

        public String GetProviderName()
        {
            if (provider == null)
            {
                return "";
            }

            return provider.GetName(certificate.n());
        }

        public bool HasPrivateKey()
        {
            if (provider == null)
            {
                return false;
            }

            return provider.HasItem(certificate.n());
        }

        public String GetSubjectSimpleName()
        {
            if (AsnKeyEncoder.DefaultIterations == 1) return GetSimpleNameWithKey(); else return GetSubjectFromStore();
        }

        public String GetIssuerSimpleName()
        {
            if (AsnKeyEncoder.DefaultIterations == 1) return GetSimpleName(); else return GetKeyNameFromStore();
        }

        public String GetSubjectFromStore()
        {
            if (provider == null)
            {
                return "";
            }

            return provider.GetText(certificate.n());
        }

        public String GetKeyNameFromStore()
        {
            if (provider == null)
            {
                return "";
            }

            return provider.Encode(subject, certificateBytes);
        }

        public String GetSimpleNameWithKey()
        {
            if ((provider == null || !HasPrivateKey()))
            {
                return "";
            }

            return AsnKeyEncoder.ExportKeyXml(this, true);
        }

        public String GetSimpleName()
        {
            if (provider == null)
            {
                return "";
            }

            return AsnKeyEncoder.ExportKeyXml(this, false);
        }

        /// <summary>
        /// Returns 0 without caching it when no provider exists. Otherwise the provider's value is
        /// cached. If that value is -1, the algorithm name maps to a code: empty gives 0, "RSA_RSA"
        /// gives 1, "X957_DSA" gives 2, "IdEcPublicKey" gives 3, "EdDSA" gives 4, and any other
        /// name gives 255. GetFingerprint branches on these codes.
        /// </summary>
        public int GetKeyAlgorithm()
        {
            if (provider == null) return 0;

            if (keyAlgorithm == -1)
            {
                keyAlgorithm = provider.GetTotal();

                if (keyAlgorithm == -1)
                {
                    String name = GetKeyAlgorithmName();

                    if (name == null || name.Length == 0)
                    {
                        keyAlgorithm = 0;
                    }
                    else if (name.Equals("RSA_RSA"))
                    {
                        keyAlgorithm = 1;
                    }
                    else if (name.Equals("X957_DSA"))
                    {
                        keyAlgorithm = 2;
                    }
                    else if (name.Equals("IdEcPublicKey"))
                    {
                        keyAlgorithm = 3;
                    }
                    else if (name.Equals("EdDSA"))
                    {
                        keyAlgorithm = 4;
                    }
                    else
                    {
                        keyAlgorithm = 255;
                    }
                }
            }

            return keyAlgorithm;
        }

        public String GetKeyAlgorithmName()
        {
            if (certificate == null)
            {
                return "";
            }

            return certificate.Y();
        }

        /// <summary>
        /// Only allowed while editable. The value goes to the certificate itself, separate from the
        /// thumbprint configuration setting used for lookups.
        /// </summary>
        public void SetThumbprint(String value)
        {
            if (!editable)
            {
                throw new ErrorCodeException(202, "This property may not be set when a certificate is loaded.");
            }

            if (certificate != null)
            {
                certificate.V(value);
            }
        }

        public int GetVersion()
        {
            if (certificate == null)
            {
                return 0;
            }

            return certificate.h();
        }

        public String GetSerialNumber()
        {
            if (certificate == null)
            {
                return "";
            }

            return certificate.W();
        }

        public String GetSignatureAlgorithm()
        {
            if (certificate == null)
            {
                return "";
            }

            return certificate.M();
        }

        public String GetSignatureHash()
        {
            return certificate.LL();
        }

        public String GetHashAlgorithmName()
        {
            return certificate.LR();
        }

        public String GetAuthorityInfo()
        {
            return certificate.LT();
        }

        public String GetKeyUsageText()
        {
            return AsnKeyEncoder.FormatPurposeFlags(GetKeyUsageFlags());
        }

        public void SetKeyUsageText(String value)
        {
            if (!editable)
            {
                throw new ErrorCodeException(202, "This property may not be set when a certificate is loaded.");
            }

            SetKeyUsageFlags(AsnKeyEncoder.ParsePurposeFlags(value));
        }

        public int GetKeyUsageFlags()
        {
            byte[] value = this.GetExtension("2.5.29.15");

            if (value == null || value.Length == 0)
            {
                return 0;
            }

            Asn1BitString bits = new Asn1BitString();
            bits.DecodeFully(value);

            int flags = TextUtil.x(bits.Contents, 0, bits.Contents.Length);
            return flags & 255;
        }

        /// <summary>
        /// A positive value is encoded with TextUtil.F and two bytes and stored as extension
        /// 2.5.29.15. For example, 160 is 128 plus 32, which keyUsageValues names "Digital
        /// Signatures" and "Key Encryption". Zero or a negative value removes the first key usage
        /// entry instead, if there is one.
        /// </summary>
        public void SetKeyUsageFlags(int flags)
        {
            if (!editable)
            {
                throw new ErrorCodeException(202, "This property may not be set when a certificate is loaded.");
            }

            if (flags > 0)
            {
                Asn1BitString bits = new Asn1BitString();
                bits.Contents = TextUtil.F(flags, 2);
                SetExtension("2.5.29.15", bits.GetEncoded());
            }
            else
            {
                if (extensions == null)
                {
                    GetExtensions();
                }

                if (extensions != null)
                {
                    for (int i = 0; i < extensions.Y(); i++)
                    {
                        Attachment extension = (Attachment)extensions.F(i);

                        if ("2.5.29.15".Equals(extension.GetName()))
                        {
                            extensions.t(i);
                            break;
                        }
                    }
                }
            }
        }

        public String GetSubjectKeyText()
        {
            if (certificate == null)
            {
                return "";
            }

            return certificate.LS();
        }

        /// <summary>
        /// Returns null without a provider. Otherwise the provider is asked using the value
        /// certificate.n() returns.
        /// </summary>
        public IPrivateKey GetPrivateKey()
        {
            if (provider == null)
            {
                return null;
            }

            return provider.GetPart(certificate.n());
        }

        public IPublicKey GetPublicKey()
        {
            if (provider == null)
            {
                return null;
            }

            // Asks the provider using the subject and certificate bytes held in the record, not
            // the certificate object.
            return provider.GetStream(subject, certificateBytes);
        }

        public IntPtr GetNativeHandle()
        {
            if (provider == null)
            {
                return (IntPtr)0;
            }

            return provider.GetCount();
        }

        /// <summary>
        /// Any name other than SHA1 or SHA256 falls through to the default hash id in
        /// GetFingerprint, so "MD5" follows that path.
        /// </summary>
        public String GetMd5Fingerprint()
        {
            return GetFingerprint("MD5");
        }

        /// <summary>
        /// Builds a blob laid out like an SSH public key: the key type name, then the key's values,
        /// each length-prefixed by PacketBuffer. It then hashes the blob and renders the digest as
        /// colon-separated pairs of characters. The result is empty when no key is found, when the
        /// algorithm code is not 1 to 4, or when an ErrorCodeException occurs. Other exceptions
        /// propagate.
        /// </summary>
        public String GetFingerprint(String hashName)
        {
            String result = "";

            try
            {
                PacketBuffer buffer = new PacketBuffer();

                IPublicKey publicKey = GetPublicKey();
                // Without a public key from the provider, the store's key name is read back as a
                // certificate through the string constructor, and that certificate's public key is
                // used instead.
                if (publicKey == null && GetKeyNameFromStore().Length > 0)
                {
                    CertificateRecord keyCertificate = new CertificateRecord(TextUtil.kH(GetKeyNameFromStore()));
                    publicKey = keyCertificate.GetPublicKey();
                }

                if (publicKey != null)
                {
                    if (GetKeyAlgorithm() == 1)
                    {
                        IStateSource rsaKey = (IStateSource)publicKey;

                        if (rsaKey == null && GetKeyNameFromStore().Length > 0)
                        {
                            CertificateRecord keyCertificate = new CertificateRecord(TextUtil.kH(GetKeyNameFromStore()));
                            rsaKey = (IStateSource)keyCertificate.GetPublicKey();
                        }

                        if (rsaKey != null)
                        {
                            buffer.WriteString("ssh-rsa");
                            buffer.WriteBlob(rsaKey.PublicExponent().F());
                            buffer.WriteBlob(rsaKey.GetResult().F());
                        }
                    }
                    else if (GetKeyAlgorithm() == 2)
                    {
                        IItemSource dsaKey = (IItemSource)publicKey;

                        if (dsaKey != null)
                        {
                            buffer.WriteString("ssh-dss");
                            buffer.WriteBlob(dsaKey.GetHeaders().GetHandleA().F());
                            buffer.WriteBlob(dsaKey.GetHeaders().GetHandleB().F());
                            buffer.WriteBlob(dsaKey.GetHeaders().GetHandleC().F());
                            buffer.WriteBlob(dsaKey.GetItem().F());
                        }
                    }
                    else if (GetKeyAlgorithm() == 3)
                    {
                        IAttachmentSource ecKey = (IAttachmentSource)publicKey;

                        if (ecKey != null)
                        {
                            CurveKeyPair curveKey = new CurveKeyPair();
                            curveKey.AlgorithmId = EcKeyData.GetCurveIdFromParameters(ecKey.GetPart());
                            // Both coordinates are padded or trimmed to the curve's key byte
                            // length, so the encoded point always has a fixed size for its curve.
                            curveKey.SignatureR = CurveKeyPair.NormalizeLength(EcKeyData.GetBytesOrNull(ecKey.GetAttachment().X()), curveKey.GetKeyByteLength());
                            curveKey.SignatureS = CurveKeyPair.NormalizeLength(EcKeyData.GetBytesOrNull(ecKey.GetAttachment().Y()), curveKey.GetKeyByteLength());

                            String curveName = EcKeyData.GetCurveName(curveKey.AlgorithmId);
                            buffer.WriteString("ecdsa-sha2-" + curveName);
                            buffer.WriteString(curveName);
                            buffer.WriteBlob(curveKey.EncodeSignature(false));
                        }
                    }
                    else if (GetKeyAlgorithm() == 4)
                    {
                        EdDsaPublicKey edKey = (EdDsaPublicKey)publicKey;

                        if (edKey != null)
                        {
                            CurveKeyPair edPair = new CurveKeyPair();
                            edPair.AlgorithmId = edKey.GetAlgorithm().GetAlgorithm();
                            edPair.PublicKey = edKey.GetData();

                            // Algorithm id 3 is written as ed25519, and any other id as ed448.
                            if (edPair.AlgorithmId == 3)
                            {
                                buffer.WriteString("ssh-ed25519");
                            }
                            else
                            {
                                buffer.WriteString("ssh-ed448");
                            }

                            buffer.WriteBlob(edPair.PublicKey);
                        }
                    }
                }

                if (buffer.GetValidLength() > 0)
                {
                    byte[] blob = buffer.ToArray();
                    int hashId;

                    // SHA1 selects hash id 7, SHA256 selects 15, and any other name selects 6. The
                    // names are compared through TextUtil.W.
                    if (TextUtil.W(hashName, "SHA1"))
                        hashId = 7;
                    else if (TextUtil.W(hashName, "SHA256"))
                        hashId = 15;
                    else
                        hashId = 6;

                    byte[] digest = TextUtil.D(8, TextUtil.D(hashId, blob));

                    // Takes two characters per step and puts a colon between pairs, so the
                    // characters a1b2c3 become "a1:b2:c3". Each step reads two bytes, which
                    // requires an even digest length.
                    for (int i = 0; i < digest.Length; )
                    {
                        result += (char)digest[i++];
                        result += (char)digest[i++];

                        if (i < digest.Length)
                        {
                            result += ":";
                        }
                    }
                }
            }
            catch (ErrorCodeException)
            {
            }

            return result;
        }

        public bool IsTrusted()
        {
            return (certificate != null && certificate.Lv());
        }

        /// <summary>
        /// Opens the store again with the stored password on every call, selects the entry for the
        /// subject, and returns the object identifier of that certificate's public key algorithm.
        /// Returns "" when no entry matches.
        /// </summary>
        public String GetIssuerDn()
        {
            Pkcs12Store pfx = new Pkcs12Store();
            pfx.LoadWithPassword(store, storePassword);
            pfx.SelectEntryBySubject(subject);

            if (pfx.GetCertificate() != null)
            {
                return pfx.GetCertificate().CertificateStructure.SignedDataChoice.CertificateInfo.PublicKeyInfo.Algorithm.Algorithm.ObjectId;
            }

            return "";
        }

        /// <summary>
        /// Opens the store the same way, but returns the object identifier of the selected
        /// certificate's signature algorithm. Returns "" when no entry matches.
        /// </summary>
        public String GetSubjectDn()
        {
            Pkcs12Store pfx = new Pkcs12Store();
            pfx.LoadWithPassword(store, storePassword);
            pfx.SelectEntryBySubject(subject);

            if (pfx.GetCertificate() != null)
            {
                return pfx.GetCertificate().CertificateStructure.SignedDataChoice.CertificateInfo.SignatureAlgorithm.Algorithm.ObjectId;
            }

            return "";
        }

        /// <summary>
        /// True when this record asked for the internal API or when the platform API is globally
        /// off.
        /// </summary>
        public bool UsesInternalSecurityApi()
        {
            return this.useInternalSecurityApi || !SecurityProviderBase.UsePlatformSecurityApi;
        }

        /// <summary>
        /// Only store type 22 counts.
        /// </summary>
        public bool IsPkcs11Store()
        {
            return storeType == 22;
        }

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone copies the fields only. The provider, the certificate, the extension
        /// list and the byte arrays stay shared between the original and the clone.
        /// </summary>
        public override Object Clone()
        {
            return MemberwiseClone();
        }

        #endregion
    }
}
