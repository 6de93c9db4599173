/*
 * Wraps a Windows certificate store behind the CertificateStore2 interface. For store types below
 * 6 it works through native store and certificate-context handles; for types 6 and above it defers
 * to the base class, except where it turns a base-class entry into a native context. OpenStoreType
 * opens a store, FindCertificate, GetCount or SetCertificateHandle choose a current certificate,
 * and most other members then read that context, export its keys, or list and sign certificates
 * against the open store. The handles in storeHandle and certHandle belong to this instance, and
 * Disconnect releases them before every reopen and on disposal. The alias and publicKeyInfo
 * fields, set by FindCertificate and by the issuer-signed CreateCertificate, are read later by
 * GetCount and SignCertificate, so those lookups depend on the earlier call.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using nsoftware.Sys.Internal.Public;

namespace Asn1Codec {
    internal sealed class WindowsCertificateStore : CertificateStore2, IMailSession, IDisposable {
        /// <summary>
        /// Native handle of the open store. It stays zero when OpenStoreType got null data, and
        /// FindCertificateInStore and GetCertificateHandle then fall back to certHandle alone.
        /// </summary>
        protected IntPtr storeHandle = IntPtr.Zero;
        /// <summary>
        /// Set when the store came from PFX bytes; Disconnect then deletes the store's certificates
        /// before closing it.
        /// </summary>
        public bool IsPfxStore = false;
        /// <summary>
        /// Current certificate context, owned by this instance. SetCertificateHandle and Disconnect
        /// free it, so callers must not free it themselves.
        /// </summary>
        private IntPtr certHandle = IntPtr.Zero;
        /// <summary>
        /// Only reset here, by Disconnect.
        /// </summary>
        internal string LookupName = "";
        /// <summary>
        /// Issuer chosen by the issuer-signed CreateCertificate overload. SignCertificate looks the
        /// signing certificate up in that record's store instead of this one.
        /// </summary>
        private CertificateRecord issuerCertificate = null;
        /// <summary>
        /// When false, OpenStoreType adds flag 32768 to the PFX import flags; changed through
        /// SetExportable.
        /// </summary>
        private bool exportable = true;
        /// <summary>
        /// Base flags for PFX import, combined with the exportable flag in OpenStoreType.
        /// </summary>
        private uint pfxImportFlags = 0u;

        public WindowsCertificateStore() {
        }

        /// <summary>
        /// Native handles are released only on explicit disposal; the base cleanup runs in both
        /// cases.
        /// </summary>
        public override void ReleaseResources(bool disposing) {
            if (disposing) {
                Disconnect();
            }
            base.ReleaseResources(disposing);
        }

        public int GetStoreType() {
            return this.storeType;
        }

        /// <summary>
        /// For native store types no count is computed: -1 means a current certificate is loaded
        /// and 0 means none. GetKeyAlgorithmType uses this to decide whether to read the key
        /// algorithm.
        /// </summary>
        public override int GetTotal() {
            if (this.storeType >= 6) {
                return base.GetTotal();
            }
            if (certHandle != IntPtr.Zero) {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Builds a chain for the current certificate from GetCount and returns every certificate
        /// in every simple chain, in chain order. The name argument is not consulted, and with no
        /// current certificate the result is an empty array.
        /// </summary>
        public override CertificateRecord[] GetRecipients(string name) {
            ArrayList chainCertificates = new ArrayList();
            IntPtr handle = GetCount();
            if (handle != IntPtr.Zero) {
                IntPtr chainContext = IntPtr.Zero;
                try {
                    // Chain-building failures surface as error 274.
                    chainContext = CertMgrLib.GetChainContext(handle);
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 274, e.Message);
                }
                try {
                    IntPtr chain = CertMgrLib.GetChain(chainContext);
                    int chainCount = CertMgrLib.GetChainCount(chainContext);
                    for (int chainIndex = 0; chainIndex < chainCount; chainIndex++) {
                        // Elements are walked by pointer stepping with GetNextChainElem, and the
                        // inner loop also stops early at the first element without a certificate
                        // context.
                        IntPtr element = CertMgrLib.GetChainElem(chain);
                        int elementCount = CertMgrLib.GetChainElemCount(chain);
                        for (int elementIndex = 0; elementIndex < elementCount && CertMgrLib.GetCertContext(element) != IntPtr.Zero; elementIndex++) {
                            IntPtr certContext = CertMgrLib.GetCertContext(element);
                            // Each record gets its own copy of the certificate fields via
                            // CreateCertificateData, so the records stay usable after the chain is
                            // freed below.
                            CertificateRecord record = new CertificateRecord(CreateCertificateData(certContext));
                            chainCertificates.Add(record);
                            element = CertMgrLib.GetNextChainElem(element);
                        }
                        chain = CertMgrLib.GetNextChain(chain);
                    }
                } finally {
                    // The chain context is freed even when reading an element throws.
                    if (chainContext != IntPtr.Zero) {
                        WinSSL.CertFreeCertificateChain(chainContext);
                    }
                }
            }
            return (CertificateRecord[])chainCertificates.ToArray(typeof(CertificateRecord));
        }

        /// <summary>
        /// For native store types, writing an item means reopening the store, writable, with the
        /// given data.
        /// </summary>
        public override void WriteItem(int type, byte[] data, string password) {
            if (this.storeType >= 6) {
                base.WriteItem(type, data, password);
            } else {
                OpenStoreType(type, data, password, false);
            }
        }

        /// <summary>
        /// Opens the native store for a type and records type, data and password in the base
        /// fields; the previous store and certificate are released first. Types 4 and 5 are
        /// refused. Null data skips opening but still records the type, leaving storeHandle zero.
        /// </summary>
        internal void OpenStoreType(int type, byte[] data, string password, bool readOnly) {
            Disconnect();
            if (type == 4 || type == 5) {
                string message = "Functionality not available: cannot open certificate store type \"" + type + "\" in Windows.";
                throw new ErrorCodeException(702, message);
            }
            if (data != null) {
                switch (type) {
                case 0:
                case 1: {
                    // Types 0 and 1 differ only in the location flag; readOnly adds one more flag,
                    // and 16384 is always added.
                    int flags = 0;
                    if (type == 0) {
                        flags |= 65536;
                    } else {
                        flags |= 131072;
                    }
                    if (readOnly) {
                        flags |= 32768;
                    }
                    flags |= 16384;
                    // data is turned into a string with TextUtil.kU before being passed as the
                    // store name.
                    storeHandle = CertificateStoreOpener.OpenCertStore(flags, TextUtil.kU(data));
                    break;
                }
                case 2:
                case 3: {
                    // Types 2 and 3 both open a PFX store; on Windows CE the major version must be
                    // at least 5.
                    OperatingSystem os = Environment.OSVersion;
                    if (os.Platform == PlatformID.WinCE && os.Version.Major < 5) {
                        string message = "Functionality not available: PFX stores are not supported on Windows CE before version 5.0.";
                        throw new ErrorCodeException(702, message);
                    }
                    byte[] pfx = data;
                    // For type 2 the PFX bytes are read by AsnKeyEncoder.ReadAllBytesOrThrow from
                    // the string form of data; type 3 uses data itself.
                    if (type == 2) {
                        pfx = AsnKeyEncoder.ReadAllBytesOrThrow(TextUtil.kU(data));
                    }
                    // Bytes that fail the TextUtil.kS check are passed through TextUtil.Y first.
                    if (!TextUtil.kS(pfx)) {
                        pfx = TextUtil.Y(1, pfx);
                    }
                    try {
                        // Example: with pfxImportFlags 0 and exportable false, importFlags is
                        // 32768; with exportable true it stays 0.
                        uint importFlags = pfxImportFlags | (uint)(exportable ? 0 : 32768);
                        storeHandle = CertLib.OpenPFXStore(pfx, password, importFlags);
                    } catch (NSSystemException e) {
                        throw new ErrorCodeException(e, 271, e.Message);
                    }
                    IsPfxStore = true;
                    break;
                }
                }
            }
            // These are recorded only after a successful open, so a throw above leaves the base
            // fields unchanged, although Disconnect has already run.
            this.storeType = type;
            rawData = data;
            this.passphrase = password;
        }

        /// <summary>
        /// Empty issuer, serial and subject force FindCertificate onto its thumbprint branch.
        /// </summary>
        public override CertificateData GetMessage(string thumbprint) {
            return FindCertificate("", "", "", null, thumbprint);
        }

        public override CertificateData FindBySubjectAndCertificate(string subject, byte[] encoded) {
            return FindCertificate("", "", subject, encoded, null);
        }

        public override CertificateData FindByIssuerAndSerial(string issuer, string serialNumber) {
            return FindCertificate(issuer, serialNumber, "", null, null);
        }

        /// <summary>
        /// Stores subject and the encoded bytes in the base alias and publicKeyInfo fields before
        /// searching, so GetCount and SignCertificate later reuse them. For native types a
        /// non-empty thumbprint wins over every other criterion; otherwise FindCertHandle decides.
        /// A failed search returns an empty CertificateData and sets certHandle to zero.
        /// </summary>
        protected internal override CertificateData FindCertificate(string issuer, string serialNumber, string subject, byte[] encoded, string thumbprint) {
            alias = subject;
            publicKeyInfo = TextUtil.J(encoded);
            if (this.storeType >= 6) {
                return base.FindCertificate(issuer, serialNumber, alias, publicKeyInfo, thumbprint);
            }
            if (thumbprint != null && thumbprint.Length > 0) {
                // The thumbprint string is converted to bytes by TextUtil.kr before the native
                // search.
                byte[] thumbprintBytes = TextUtil.kr(thumbprint);
                certHandle = CertLib.FindCertThumbprint(storeHandle, thumbprintBytes);
                return CreateCertificateData(certHandle);
            }
            certHandle = FindCertHandle(issuer, serialNumber, alias, publicKeyInfo);
            return CreateCertificateData(certHandle);
        }

        /// <summary>
        /// Chooses the search from what was supplied: issuer plus serial number when both are
        /// non-empty, otherwise subject and encoded key bytes. The returned context is not stored,
        /// so callers such as Encode free it themselves. Native failures become error 272.
        /// </summary>
        public IntPtr FindCertHandle(string issuer, string serialNumber, string subject, byte[] encoded) {
            try {
                if (issuer.Length > 0 && serialNumber.Length > 0) {
                    return CertLib.FindCertIssuer(storeHandle, issuer, serialNumber);
                }
                if (encoded != null && encoded.Length > 0) {
                    // Encoded input may be Base64 text; TryUnwrapBase64 is applied before
                    // matching.
                    encoded = AsnKeyEncoder.TryUnwrapBase64(encoded);
                }
                // The last argument is true only for the PFX store types 2 and 3.
                return CertLib.FindCert(storeHandle, subject, encoded, this.storeType == 3 || this.storeType == 2);
            } catch (NSSystemException e) {
                throw new ErrorCodeException(e, 272, e.Message);
            }
        }

        /// <summary>
        /// Copies the fields of a native certificate context into a managed CertificateData, so
        /// nothing later depends on the handle. A zero handle gives an empty CertificateData rather
        /// than an error.
        /// </summary>
        private static CertificateData CreateCertificateData(IntPtr handle) {
            CertificateData data = new CertificateData();
            if (handle == IntPtr.Zero) {
                return data;
            }
            byte[] encoded = CertLib.GetDEREncoded(handle);
            data.t(encoded);
            data.J(CertLib.GetEffectiveDate(handle));
            data.c(CertLib.GetExpirationDate(handle));
            data.b(ReadExtensions(handle));
            data.I(CertLib.GetIssuer(handle));
            // Issuer and subject are also kept in a second form, produced by
            // FormatDistinguishedNameBytes from the ASN.1 name bytes.
            data.o(AsnKeyEncoder.FormatDistinguishedNameBytes(CertLib.GetIssuerAsn(handle), true));
            data.V(CertLib.GetPublicKeyAlgorithm(handle));
            data.a(CertLib.GetPublicKeyLength(handle));
            data.F(CertLib.GetSerialNumber(handle));
            data.s(CertLib.GetSignatureAlgorithm(handle));
            data.R(CertLib.GetSubject(handle));
            data.q(AsnKeyEncoder.FormatDistinguishedNameBytes(CertLib.GetSubjectAsn(handle), true));
            // MD5, SHA-1 and SHA-256 digests are all taken over the same DER bytes.
            data.oq(AsnKeyEncoder.ComputeDigest("MD5", encoded));
            data.oo(AsnKeyEncoder.ComputeDigest("SHA1", encoded));
            data.oE(AsnKeyEncoder.ComputeDigest("SHA256", encoded));
            data.oJ(CertLib.GetVersion(handle));
            data.ot(CertLib.GetFriendlyName(handle));
            return data;
        }

        /// <summary>
        /// Maps the key algorithm name to 1 for RSA, 2 for DSA, 3 for EC, 255 for anything else and
        /// 0 when none is reported. The mapping runs only when GetTotal returns -1, i.e. a native
        /// type with a current certificate. Otherwise GetTotal's own value (0, or the base count
        /// for types 6 and up) is returned unchanged.
        /// </summary>
        private int GetKeyAlgorithmType(IntPtr handle) {
            int keyType = this.GetTotal();
            if (keyType == -1) {
                string algorithm = CertLib.GetPublicKeyAlgorithm(handle);
                if (algorithm == null) {
                    keyType = 0;
                } else if (algorithm.Equals("RSA_RSA")) {
                    keyType = 1;
                } else if (algorithm.Equals("X957_DSA")) {
                    keyType = 2;
                } else if (algorithm.Equals("IdEcPublicKey")) {
                    keyType = 3;
                } else {
                    keyType = 255;
                }
            }
            return keyType;
        }

        /// <summary>
        /// Returns an empty array when LoadPublicKey gives nothing, e.g. for EC or unknown key
        /// types.
        /// </summary>
        private byte[] GetPublicKeyBytes(IntPtr handle) {
            byte[] keyBytes = SecurityProviderBase.EmptyBytes;
            IPublicKey publicKey = LoadPublicKey(handle);
            if (publicKey != null) {
                keyBytes = publicKey.GetBytes();
            }
            return keyBytes;
        }

        /// <summary>
        /// Builds a managed public key from the context's SubjectPublicKeyInfo. Only RSA (type 1)
        /// and DSA (type 2) are handled; any other type or a zero handle gives null.
        /// </summary>
        private IPublicKey LoadPublicKey(IntPtr handle) {
            IPublicKey publicKey = null;
            if (handle != IntPtr.Zero) {
                CERT_PUBLIC_KEY_INFO keyInfo = CertLib.GetSubjectPublicKeyInfo(handle);
                int keyType = GetKeyAlgorithmType(handle);
                byte[] keyBlob = CertLib.GetPublicKeyBlob(keyInfo);
                if (keyType == 1) {
                    KeyStoreContainer container = new KeyStoreContainer();
                    // The RSA key blob is wrapped as an RSA PUBLIC KEY PEM and fed through the PEM
                    // importer to reach an IPublicKey.
                    AsnKeyEncoder.ImportPemPublicKey(container, TextUtil.kc(TextUtil.P(keyBlob, "RSA PUBLIC KEY")));
                    publicKey = AsnKeyEncoder.BuildKeyData(container, "").GetPublicKey();
                } else if (keyType == 2) {
                    // For DSA the key blob holds only y. p, q and g come from the algorithm
                    // parameters, and NarrowToValue enters their outer sequence so the three
                    // integers can be read in order.
                    BerStream stream = new BerStream(keyBlob);
                    // Sign 1 makes each big-endian magnitude a positive BigNumber.
                    BigNumber y = new BigNumber(1, stream.ReadContent());
                    byte[] parameters = CertLib.GetParamBuff(keyInfo);
                    stream = new BerStream(parameters);
                    stream.NarrowToValue();
                    BigNumber p = new BigNumber(1, stream.ReadContent());
                    BigNumber q = new BigNumber(1, stream.ReadContent());
                    BigNumber g = new BigNumber(1, stream.ReadContent());
                    DsaParameterSet spec = new DsaPublicKeySpec(y, p, q, g);
                    AlgorithmKeyFactory factory = AlgorithmKeyFactory.ForAlgorithm("DSA");
                    publicKey = factory.CreatePublicKey(spec);
                }
            }
            return publicKey;
        }

        /// <summary>
        /// Finds the certificate by subject or encoded bytes on every call, without touching
        /// certHandle, and returns its public key as PEM. The context it found is freed in all
        /// cases.
        /// </summary>
        public override string Encode(string subject, byte[] encoded) {
            if (this.storeType >= 6) {
                return base.Encode(subject, encoded);
            }
            IntPtr handle = FindCertHandle("", "", subject, encoded);
            try {
                byte[] keyBytes = GetPublicKeyBytes(handle);
                return TextUtil.kc(TextUtil.P(keyBytes, "PUBLIC KEY"));
            } finally {
                if (handle != IntPtr.Zero) {
                    WinSSL.CertFreeCertificateContext(handle);
                }
            }
        }

        /// <summary>
        /// Passes the previous extension pointer back to GetNextExtension, starting from zero, for
        /// exactly the count the context reports.
        /// </summary>
        private static ObjectList ReadExtensions(IntPtr handle) {
            ObjectList extensions = new ObjectList();
            IntPtr extension = IntPtr.Zero;
            for (int count = CertLib.GetExtensionCount(handle), index = 0; index < count; index++) {
                extension = CertLib.GetNextExtension(handle, extension);
                string oid = CertLib.GetExtensionOid(extension);
                byte[] value = CertLib.GetExtensionValue(extension);
                bool critical = CertLib.GetExtensionCritical(extension);
                extensions.Add(new Attachment(oid, value, critical));
            }
            return extensions;
        }

        /// <summary>
        /// Returns the current certificate's private key as PEM; when no key can be built, the PEM
        /// wraps an empty byte array.
        /// </summary>
        public override string GetText(string password) {
            if (this.storeType >= 6) {
                return base.GetText(password);
            }
            byte[] keyBytes = SecurityProviderBase.EmptyBytes;
            IPrivateKey privateKey = this.GetPart(password);
            if (privateKey != null) {
                keyBytes = privateKey.GetBytes();
            }
            return TextUtil.kc(TextUtil.P(keyBytes, "PRIVATE KEY"));
        }

        /// <summary>
        /// Extracts the current certificate's private key into a managed IPrivateKey. It returns
        /// null when no certificate is loaded or the key is neither RSA nor DSA, and throws on
        /// native failures. The keySpec reported by CryptAcquireCertificatePrivateKey chooses
        /// between two native paths, and both feed the blob parser below. The exception is the
        /// PKCS#12 fallback, which returns directly.
        /// </summary>
        public override IPrivateKey GetPart(string password) {
            if (this.storeType >= 6) {
                return base.GetPart(password);
            }
            IPrivateKey privateKey = null;
            if (certHandle != IntPtr.Zero) {
                IntPtr userKey = IntPtr.Zero;
                bool callerFree = false;
                IntPtr provider = IntPtr.Zero;
                int keySpec = 0;
                int blobLength = 0;
                // Comes from GetKeyAlgorithmType, which relies on certHandle being set, so here it
                // yields 1, 2, 3, 255 or 0.
                int keyType = GetKeyAlgorithmType(certHandle);
                byte[] exportPolicy = TextUtil.nQ(3L, 4);
                try {
                    if (!WinSSL.CryptAcquireCertificatePrivateKey(certHandle, 65537, ref provider, ref keySpec, ref callerFree)) {
                        throw new IdentifiedItem(RtlLib.GetLastError(), RtlLib.FormatLastError());
                    }
                    byte[] blob = null;
                    // A keySpec of -1 makes the code treat provider as a key handle for the NCrypt
                    // calls. It sets the Export Policy property and exports a CAPIPRIVATEBLOB,
                    // which the same parser as the legacy export then reads.
                    if (keySpec == -1) {
                        WinSSL.NCryptSetProperty.Invoke(provider, "Export Policy", exportPolicy, exportPolicy.Length, 0u);
                        // Fixed 12000-byte buffer; exportedLength says how much of it holds the
                        // blob.
                        byte[] buffer = new byte[12000];
                        int exportedLength = 0;
                        WinSSL.NCryptExportKey.Invoke(provider, IntPtr.Zero, "CAPIPRIVATEBLOB", IntPtr.Zero, buffer, 12000, out exportedLength, 0);
                        // A zero length means the export gave nothing. The key is then obtained by
                        // exporting the certificate as PFX with password "-" through GetBytes and
                        // reading it back with Pkcs12Store.
                        if (exportedLength != 0) {
                            blob = TextUtil.Y(buffer, 0, exportedLength);
                        } else {
                            byte[] pfx = GetBytes("-");
                            Pkcs12Store pkcs12 = new Pkcs12Store();
                            pkcs12.LoadWithPassword(pfx, "-");
                            DsaParameterSet spec = null;
                            AlgorithmKeyFactory factory = null;
                            if (pkcs12.HasRsaKey()) {
                                RSAParameters rsa = pkcs12.ExportRsaParameters();
                                spec = new RsaPrivateCrtKeySpec(new BigNumber(1, rsa.Modulus), new BigNumber(1, rsa.Exponent), new BigNumber(1, rsa.D), new BigNumber(1, rsa.P), new BigNumber(1, rsa.Q), new BigNumber(1, rsa.DP), new BigNumber(1, rsa.DQ), new BigNumber(1, rsa.InverseQ));
                                factory = AlgorithmKeyFactory.ForAlgorithm("RSA");
                            } else if (pkcs12.HasDsaKey()) {
                                DSAParameters dsa = pkcs12.ExportDsaParameters();
                                spec = new DsaPrivateKeySpec(new BigNumber(1, dsa.X), new BigNumber(1, dsa.P), new BigNumber(1, dsa.Q), new BigNumber(1, dsa.G));
                                factory = AlgorithmKeyFactory.ForAlgorithm("DSA");
                            }
                            // This branch returns at once and skips the blob parsing below.
                            return factory.CreatePrivateKey(spec);
                        }
                    } else {
                        // Legacy path: get the user key for keySpec, ask CryptExportKey for the
                        // size with a null buffer, then export into a buffer of that size.
                        if (!WinSSL.CryptGetUserKey.Invoke(provider, keySpec, ref userKey)) {
                            throw new IdentifiedItem(RtlLib.GetLastError(), RtlLib.FormatLastError());
                        }
                        // The size query counts as failed only if it both returns false and leaves
                        // blobLength at 0; that case is reported as a key not marked exportable.
                        if (!WinSSL.CryptExportKey.Invoke(userKey, IntPtr.Zero, 7, 0, null, ref blobLength) && blobLength == 0) {
                            string reason = RtlLib.FormatLastError();
                            // Trims the trailing newline of the system message, taken as two
                            // characters, so the text sits inside the parentheses.
                            if (reason.EndsWith(Environment.NewLine)) {
                                reason = reason.Substring(0, reason.Length - 2);
                            }
                            throw new IdentifiedItem(RtlLib.GetLastError(), "Failed to export private key: The private key must be marked as exportable (" + reason + ").");
                        }
                        blob = new byte[blobLength];
                        if (!WinSSL.CryptExportKey.Invoke(userKey, IntPtr.Zero, 7, 0, blob, ref blobLength)) {
                            throw new IdentifiedItem(RtlLib.GetLastError(), RtlLib.FormatLastError());
                        }
                    }
                    DsaParameterSet keyData = null;
                    AlgorithmKeyFactory keyFactory = null;
                    // Blob header: a 4-character magic at offset 8 and the key size in bits at
                    // offset 12. Every number after the header is little-endian, so ReadReversed
                    // flips each one into big-endian order for BigNumber.
                    string magic = TextUtil.o(blob, 8, 4);
                    int bitLength = BitConverter.ToInt32(blob, 12);
                    int byteLength = bitLength / 8;
                    if (keyType == 1) {
                        if (magic != "RSA2") {
                            throw new ErrorCodeException(280, "The certificate could not be decoded: corrupt RSA key blob.");
                        }
                        // Layout traced for a 2048-bit key, with byteLength 256 and halfLength
                        // 128. Public exponent at 16 (4 bytes), modulus at 20 (256), then prime1
                        // at 276, prime2 at 404, exponent1 at 532, exponent2 at 660 and
                        // coefficient at 788 (128 each), and private exponent at 916 (256), ending
                        // at 1172.
                        int halfLength = byteLength / 2;
                        BigNumber publicExponent = new BigNumber(1, ReadReversed(blob, 16, 4));
                        BigNumber modulus = new BigNumber(1, ReadReversed(blob, 20, halfLength * 2));
                        BigNumber prime1 = new BigNumber(1, ReadReversed(blob, 20 + halfLength * 2, halfLength));
                        BigNumber prime2 = new BigNumber(1, ReadReversed(blob, 20 + halfLength * 3, halfLength));
                        BigNumber exponent1 = new BigNumber(1, ReadReversed(blob, 20 + halfLength * 4, halfLength));
                        BigNumber exponent2 = new BigNumber(1, ReadReversed(blob, 20 + halfLength * 5, halfLength));
                        BigNumber coefficient = new BigNumber(1, ReadReversed(blob, 20 + halfLength * 6, halfLength));
                        BigNumber privateExponent = new BigNumber(1, ReadReversed(blob, 20 + halfLength * 7, halfLength * 2));
                        keyData = new RsaPrivateCrtKeySpec(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
                        keyFactory = AlgorithmKeyFactory.ForAlgorithm("RSA");
                    } else if (keyType == 2) {
                        if (magic != "DSS2") {
                            throw new ErrorCodeException(280, "The certificate could not be decoded: corrupt DSA key blob.");
                        }
                        // Layout traced for a 1024-bit key, with byteLength 128: p at 16 (128
                        // bytes), q at 144 (20), g at 164 (128), x at 292 (20). q and x have a
                        // fixed 20-byte width in this layout.
                        BigNumber p = new BigNumber(1, ReadReversed(blob, 16, bitLength / 8));
                        BigNumber q = new BigNumber(1, ReadReversed(blob, 16 + byteLength, 20));
                        BigNumber g = new BigNumber(1, ReadReversed(blob, 36 + byteLength, byteLength));
                        BigNumber x = new BigNumber(1, ReadReversed(blob, 36 + byteLength * 2, 20));
                        keyData = new DsaPrivateKeySpec(x, p, q, g);
                        keyFactory = AlgorithmKeyFactory.ForAlgorithm("DSA");
                    }
                    // EC keys (type 3) and unknown types leave keyFactory null, so null is
                    // returned.
                    if (keyFactory != null) {
                        privateKey = keyFactory.CreatePrivateKey(keyData);
                    }
                } finally {
                    // Only the legacy user-key handle is destroyed here.
                    if (userKey != IntPtr.Zero) {
                        WinSSL.CryptDestroyKey.Invoke(userKey);
                    }
                }
            }
            return privateKey;
        }

        /// <summary>
        /// Copies a slice of data and reverses the copy, leaving data itself unchanged; this turns
        /// little-endian blob fields into big-endian.
        /// </summary>
        private byte[] ReadReversed(byte[] data, int offset, int length) {
            byte[] result = TextUtil.Y(data, offset, length);
            Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// Takes effect at the next PFX open in OpenStoreType.
        /// </summary>
        public void SetExportable(bool value) {
            exportable = value;
        }

        /// <summary>
        /// A native certificate counts as having a private key when the context reports a nonzero
        /// size for property 6. The size probe passes a null buffer, and its return value is
        /// ignored.
        /// </summary>
        public override bool HasItem(string name) {
            if (this.storeType >= 6) {
                return base.HasItem(name);
            }
            if (certHandle == IntPtr.Zero) {
                return false;
            }
            int propertySize = 0;
            WinSSL.CertGetCertificateContextProperty(certHandle, 6, IntPtr.Zero, ref propertySize);
            return propertySize > 0;
        }

        /// <summary>
        /// For native types this is the private key container name of the current certificate.
        /// </summary>
        public override string GetName(string name) {
            if (this.storeType >= 6) {
                return base.GetName(name);
            }
            return CertLib.GetPrivateKeyContainer(certHandle);
        }

        /// <summary>
        /// Adds DER bytes to the open store and returns the new context through certContext; the
        /// caller owns and must free that context. Native failures become error 282.
        /// </summary>
        internal void AddEncodedCertificate(byte[] encoded, int disposition, ref IntPtr certContext) {
            try {
                CertLib.AddEncodedCertToStore(storeHandle, encoded, disposition, ref certContext);
            } catch (NSSystemException e) {
                throw new ErrorCodeException(e, 282, e.Message);
            }
        }

        /// <summary>
        /// With no open store this acts as a one-item store over certHandle. Previous zero returns
        /// certHandle and previous equal to certHandle returns zero, so enumeration stops after one
        /// step; with certHandle zero the first call already returns zero.
        /// </summary>
        internal IntPtr FindCertificateInStore(int encoding, int findType, IntPtr previous) {
            if (storeHandle == IntPtr.Zero) {
                return previous == certHandle ? IntPtr.Zero : certHandle;
            }
            return WinSSL.CertFindCertificateInStore(storeHandle, encoding, 0, findType, IntPtr.Zero, previous);
        }

        /// <summary>
        /// Deletes the current certificate from its store, then clears certHandle, even when none
        /// was loaded.
        /// </summary>
        public override void RemoveRecipient(string name) {
            if (this.storeType >= 6) {
                base.RemoveRecipient(name);
                return;
            }
            if (certHandle != IntPtr.Zero) {
                if (!WinSSL.CertDeleteCertificateFromStore(certHandle)) {
                    throw new ErrorCodeException(287, "Can't delete certificate.");
                }
            }
            certHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Lists every certificate in the native store, or the lone current certificate when no
        /// store is open, into manager. Each goes in as a PEM CERTIFICATE with subject, issuer,
        /// serial and a has-private-key flag. ThrowAndClearErrors runs before each step, so an
        /// error recorded in the meantime stops the listing.
        /// </summary>
        public override void AddRecipient(CertificateManager manager) {
            if (this.storeType >= 6) {
                base.AddRecipient(manager);
                return;
            }
            this.RecordException((Exception)null);
            int encoding = 65537;
            IntPtr previous = IntPtr.Zero;
            while (true) {
                ThrowAndClearErrors();
                IntPtr current = FindCertificateInStore(encoding, 0, previous);
                // Each found context is passed back as previous, so the next search continues
                // after it; a zero result ends the loop.
                previous = current;
                if (current == IntPtr.Zero) {
                    return;
                }
                ThrowAndClearErrors();
                string subject = CertLib.GetSubject(current);
                string issuer = CertLib.GetIssuer(current);
                string serialNumber = CertLib.GetSerialNumber(current);
                int propertySize = 0;
                // Same property-size probe as HasItem, giving the has-private-key flag.
                WinSSL.CertGetCertificateContextProperty(current, 6, IntPtr.Zero, ref propertySize);
                byte[] encoded = CertLib.GetDEREncoded(current);
                encoded = TextUtil.P(encoded, "CERTIFICATE");
                manager.WriteCertificateSummary(encoded, subject, issuer, serialNumber, propertySize > 0);
            }
        }

        /// <summary>
        /// Exports the current certificate with its private key as PFX bytes protected by password.
        /// The certificate is copied into a fresh in-memory store and only that store is exported,
        /// so only this certificate is included. With no current certificate the result is error
        /// 272.
        /// </summary>
        public override byte[] GetBytes(string password) {
            IntPtr memoryStore = WinSSL.CertOpenStore(2, 0, IntPtr.Zero, 0, (string)null);
            // For types 6 and up, GetCount may create the native context from a base-class entry.
            IntPtr handle = GetCount();
            if (handle == IntPtr.Zero) {
                throw new ErrorCodeException(272, "Cannot find certificate.");
            }
            if (!WinSSL.CertAddCertificateContextToStore(memoryStore, handle, 3)) {
                throw new ErrorCodeException(282, "Can't add certificate to store.");
            }
            try {
                CRYPT_BLOB blob = default(CRYPT_BLOB);
                byte[] pfx = SecurityProviderBase.EmptyBytes;
                try {
                    // The size hint passed is twice the public key length; export failures become
                    // error 288.
                    pfx = CertMgrLib.GetPFXExportCertStore(CertLib.GetPublicKeyLength(handle) * 2, memoryStore, blob, password, 4u);
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 288, e.Message);
                }
                return pfx;
            } finally {
                if (memoryStore != IntPtr.Zero) {
                    WinSSL.CertCloseStore(memoryStore, 0);
                }
            }
        }

        /// <summary>
        /// This overload always makes a self-signed certificate; issuer, issuerData, extensions and
        /// password are not used.
        /// </summary>
        public override void CreateCertificate(string subject, int serialNumber, int startOffsetDays, int validityDays, CertificateRecord issuer, CertificateData issuerData, ObjectList extensions, string provider, int keyFlags, string signatureAlgorithm, string password) {
            CreateCertificateCore(subject, serialNumber, startOffsetDays, validityDays, provider, keyFlags, true, signatureAlgorithm);
        }

        /// <summary>
        /// This overload signs with the issuer's key. The issuer's name and certificate bytes go
        /// into alias and publicKeyInfo, and the record into issuerCertificate, which
        /// SignCertificate reads to locate the signing certificate.
        /// </summary>
        public override void CreateCertificate(string subject, int serialNumber, int startOffsetDays, int validityDays, CertificateRecord issuer, CertificateData issuerData, ObjectList extensions, string provider, int keyFlags, string signatureAlgorithm) {
            alias = issuer.GetName();
            publicKeyInfo = issuer.GetCertificateBytes();
            issuerCertificate = issuer;
            CreateCertificateCore(subject, serialNumber, startOffsetDays, validityDays, provider, keyFlags, false, signatureAlgorithm);
        }

        /// <summary>
        /// Generates a key pair in a new container and builds a certificate for subject around its
        /// public key. It signs either with that key (selfSigned) or with the issuer via
        /// SignCertificate, adds the result to the open store, and links the container to it.
        /// Native failures in encoding and signing become error 283, and failures in linking become
        /// 282.
        /// </summary>
        internal void CreateCertificateCore(string subject, int serialNumber, int startOffsetDays, int validityDays, string provider, int keyFlags, bool selfSigned, string signatureAlgorithm) {
            IntPtr certContext = IntPtr.Zero;
            CAPIBlob nameBlob = new CAPIBlob();
            KeyContainer container = new KeyContainer();
            int keySpec = 1;
            CERT_INFO certInfo = default(CERT_INFO);
            try {
                // The container name is the current tick count, so each call gets a new container.
                string containerName = "" + DateTime.Now.Ticks;
                uint contextFlags = 8u;
                // Store type 1 uses context flag 32 instead of 8, and the same type test picks the
                // flag when linking the container below.
                if (GetStoreType() == 1) {
                    contextFlags = 32u;
                }
                container.AcquireContextWithFlags(provider, containerName, contextFlags);
                container.GenerateKey(keySpec, (uint)keyFlags);
                try {
                    nameBlob.EncodeName(subject);
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 283, e.Message);
                }
                certInfo = this.BuildCertInfo(nameBlob.GetBlob(), serialNumber, startOffsetDays, validityDays, AsnKeyEncoder.SignatureOidFromName(signatureAlgorithm));
                // 3000 is the buffer size passed for the exported public key info. encodedLength
                // is then reused as the self-signing buffer size and updated with the encoded
                // length.
                int encodedLength = 3000;
                try {
                    CertMgrLib.CryptExportPublicKeyInfo(encodedLength, container.GetProviderHandle(), keySpec, ref certInfo.SubjectPublicKeyInfo);
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 283, e.Message);
                }
                byte[] encoded = new byte[encodedLength];
                if (selfSigned) {
                    // Self-signed: the issuer name is the same encoded subject name.
                    certInfo.Issuer = nameBlob.GetBlob();
                    try {
                        CertMgrLib.CryptSignAndEncodeCertificate(container.GetProviderHandle(), keySpec, certInfo, certInfo.SignatureAlgorithm, encoded, ref encodedLength);
                    } catch (NSSystemException e) {
                        throw new ErrorCodeException(e, 283, e.Message);
                    }
                } else {
                    encoded = this.SignCertificate(certInfo);
                }
                // Disposition 3 is passed to the store add; certContext receives the new context
                // for the property link.
                AddEncodedCertificate(encoded, 3, ref certContext);
                try {
                    CertMgrLib.CertSetCertificateContextProperty(containerName, provider, (uint)(this.storeType == 1 ? 32 : 0), keySpec, certContext);
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 282, e.Message);
                }
            } finally {
                // The added context and the serial number memory allocated by BuildCertInfo are
                // released on every exit path.
                if (certContext != IntPtr.Zero) {
                    WinSSL.CertFreeCertificateContext(certContext);
                }
                if (certInfo.SerialNumber.pbData != IntPtr.Zero) {
                    Marshal.FreeHGlobal(certInfo.SerialNumber.pbData);
                }
            }
        }

        /// <summary>
        /// Fills a CERT_INFO with version value 2 (X.509 v3) and no extensions. The serial number
        /// buffer comes from AllocHGlobal and must be freed by the caller, as CreateCertificateCore
        /// does.
        /// </summary>
        private CERT_INFO BuildCertInfo(CRYPT_BLOB subjectName, int serialNumber, int startOffsetDays, int validityDays, string signatureOid) {
            CERT_INFO certInfo = default(CERT_INFO);
            certInfo.dwVersion = 2u;
            certInfo.cExtension = 0u;
            certInfo.Subject = subjectName;
            // Serial 0 means the low 32 bits of the current tick count. The int is stored as its 4
            // little-endian bytes from BitConverter.
            if (serialNumber == 0) {
                serialNumber = (int)DateTime.Now.Ticks;
            }
            byte[] serialBytes = BitConverter.GetBytes(serialNumber);
            certInfo.SerialNumber.pbData = Marshal.AllocHGlobal(serialBytes.Length);
            Marshal.Copy(serialBytes, 0, certInfo.SerialNumber.pbData, serialBytes.Length);
            certInfo.SerialNumber.cbData = serialBytes.Length;
            // The OID string gets a terminating null character for the native side.
            byte[] oidBytes = TextUtil.kP(signatureOid + '\0');
            CertMgrLib.SetCertInfoSignatureAlg(oidBytes, ref certInfo);
            // Validity starts startOffsetDays from now in UTC and lasts validityDays from that
            // start. E.g. offset -1 and 365 days give a start one day ago and an end 364 days from
            // now.
            DateTime notBefore = DateTime.UtcNow.AddDays((double)startOffsetDays);
            // Each DateTime is copied field by field into a SYSTEMTIME and converted to FILETIME;
            // the same structs are reused for the end date.
            MYFILETIME fileTime = default(MYFILETIME);
            SYSTEMTIME systemTime = default(SYSTEMTIME);
            systemTime.wYear = (short)notBefore.Year;
            systemTime.wMonth = (short)notBefore.Month;
            systemTime.wDay = (short)notBefore.Day;
            systemTime.wHour = (short)notBefore.Hour;
            systemTime.wMinute = (short)notBefore.Minute;
            systemTime.wSecond = (short)notBefore.Second;
            systemTime.wMilliseconds = (short)notBefore.Millisecond;
            systemTime.wDayOfWeek = (short)(int)notBefore.DayOfWeek;
            RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
            certInfo.NotBefore = fileTime;
            DateTime notAfter = notBefore.AddDays((double)validityDays);
            systemTime.wYear = (short)notAfter.Year;
            systemTime.wMonth = (short)notAfter.Month;
            systemTime.wDay = (short)notAfter.Day;
            systemTime.wHour = (short)notAfter.Hour;
            systemTime.wMinute = (short)notAfter.Minute;
            systemTime.wSecond = (short)notAfter.Second;
            systemTime.wMilliseconds = (short)notAfter.Millisecond;
            systemTime.wDayOfWeek = (short)(int)notAfter.DayOfWeek;
            RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
            certInfo.NotAfter = fileTime;
            return certInfo;
        }

        /// <summary>
        /// Issues a certificate for a PEM certificate signing request. Subject and public key come
        /// from the request, dates and serial from BuildCertInfo, and the signature from the issuer
        /// that SignCertificate finds. So alias and publicKeyInfo, or issuerCertificate, must
        /// already point at the issuer. Returns PEM CERTIFICATE text.
        /// </summary>
        public override string Decode(byte[] request, int serialNumber, int startOffsetDays, int validityDays, string signatureAlgorithm) {
            byte[] der;
            try {
                // The request is read under the NEW CERTIFICATE REQUEST header first and, if that
                // throws, under CERTIFICATE REQUEST.
                der = TextUtil.C(request, "NEW CERTIFICATE REQUEST");
            } catch {
                der = TextUtil.C(request, "CERTIFICATE REQUEST");
            }
            // The decoded request info must fit in 2048 bytes; any decode failure throws
            // CSystemException.
            int decodedLength = 2048;
            byte[] decoded = new byte[decodedLength];
            if (!WinSSL.CryptDecodeObject(65537, 4, der, der.Length, 0, decoded, ref decodedLength)) {
                throw new CSystemException();
            }
            CERT_REQUEST_INFO requestInfo = CertMgrLib.SetCSR(decoded);
            // Names are compared case-insensitively and mapped to RSA signature OIDs; an unmatched
            // name keeps the SHA-1 with RSA default.
            string algorithmOid = "1.2.840.113549.1.1.5";
            if (signatureAlgorithm.ToLower().Equals("md2")) {
                algorithmOid = "1.2.840.113549.1.1.2";
            } else if (signatureAlgorithm.ToLower().Equals("md5")) {
                algorithmOid = "1.2.840.113549.1.1.4";
            } else if (signatureAlgorithm.ToLower().Equals("sha1")) {
                algorithmOid = "1.2.840.113549.1.1.5";
            } else if (signatureAlgorithm.ToLower().Equals("sha256")) {
                algorithmOid = "1.2.840.113549.1.1.11";
            } else if (signatureAlgorithm.ToLower().Equals("sha384")) {
                algorithmOid = "1.2.840.113549.1.1.12";
            } else if (signatureAlgorithm.ToLower().Equals("sha512")) {
                algorithmOid = "1.2.840.113549.1.1.13";
            }
            CERT_INFO certInfo = this.BuildCertInfo(requestInfo.Subject, serialNumber, startOffsetDays, validityDays, algorithmOid);
            certInfo.SubjectPublicKeyInfo = requestInfo.SubjectPublicKeyInfo;
            byte[] signed = this.SignCertificate(certInfo);
            byte[] pem = TextUtil.P(signed, "CERTIFICATE");
            return TextUtil.kc(pem);
        }

        /// <summary>
        /// Signs certInfo with the issuer's private key and returns DER of the exact length. The
        /// issuer is searched by the alias and publicKeyInfo fields, in issuerCertificate's store
        /// when that is set and is a WindowsCertificateStore, otherwise in this store. A store of
        /// another type or a failed lookup gives error 144.
        /// </summary>
        private byte[] SignCertificate(CERT_INFO certInfo) {
            int signedLength = 3000;
            byte[] buffer = new byte[signedLength];
            WindowsCertificateStore issuerStore = issuerCertificate != null ? ((object)issuerCertificate.GetStore()) as WindowsCertificateStore : this;
            IntPtr issuerHandle = IntPtr.Zero;
            if (issuerStore != null) {
                issuerHandle = issuerStore.FindCertHandle("", "", alias, publicKeyInfo);
            }
            if (issuerHandle == IntPtr.Zero || CertMgrLib.GetCertInfo(issuerHandle) == IntPtr.Zero) {
                throw new ErrorCodeException(144, "Can't find Issuer certificate.");
            }
            // certInfo is a struct passed by value, so setting its issuer name here affects only
            // this signing.
            certInfo.Issuer = CertMgrLib.GetIssuerBlob(issuerHandle);
            IntPtr provider = IntPtr.Zero;
            int keySpec = 0;
            bool callerFree = false;
            // Failure to acquire the key gives error 286; signing failure gives error 283.
            if (!WinSSL.CryptAcquireCertificatePrivateKey(issuerHandle, 1, ref provider, ref keySpec, ref callerFree)) {
                throw new ErrorCodeException(286, "Cannot acquire Issuer private key.");
            }
            try {
                CertMgrLib.CryptSignAndEncodeCertificate(provider, keySpec, certInfo, certInfo.SignatureAlgorithm, buffer, ref signedLength);
            } catch (NSSystemException e) {
                throw new ErrorCodeException(e, 283, e.Message);
            }
            // The 3000-byte buffer is trimmed to the length the signer reported.
            byte[] signed = new byte[signedLength];
            Array.Copy(buffer, 0, signed, 0, signedLength);
            return signed;
        }

        /// <summary>
        /// Adds a PEM certificate to the open store and links it to an existing key container under
        /// containerName and provider. keyType 2 selects key spec 2; any other value selects key
        /// spec 1.
        /// </summary>
        public override void WriteAll(byte[] certificate, string containerName, string provider, int keyType) {
            IntPtr certContext = IntPtr.Zero;
            int keySpec = keyType == 2 ? 2 : 1;
            KeyContainer container = new KeyContainer();
            try {
                container.AcquireContext(provider, containerName);
                byte[] der = TextUtil.C(certificate, "CERTIFICATE");
                // When containerName passes the TextUtil.ky check, the key comparison is skipped.
                // Otherwise the container's public key is compared with the certificate's, and a
                // mismatch throws error 282. Native errors during the comparison are ignored, so
                // the import still goes ahead.
                if (!TextUtil.ky(containerName)) {
                    try {
                        int infoLength = 3000;
                        CERT_PUBLIC_KEY_INFO keyInfo = default(CERT_PUBLIC_KEY_INFO);
                        CertMgrLib.CryptExportPublicKeyInfo(infoLength, container.GetProviderHandle(), keySpec, ref keyInfo);
                        byte[] containerKey = CertLib.GetPublicKeyBlob(keyInfo);
                        CertificateChoice parsed = new CertificateChoice();
                        parsed.DecodeFully(der);
                        byte[] certificateKey = null;
                        if (parsed.SignedDataChoice != null) {
                            certificateKey = parsed.SignedDataChoice.CertificateInfo.PublicKeyInfo.PublicKeyMaterial.BuildEncoding().Content;
                        }
                        // If the certificate has no signed-data part there is nothing to compare,
                        // and the check passes.
                        if (certificateKey != null) {
                            if (!TextUtil.O(containerKey, certificateKey)) {
                                throw new ErrorCodeException(282, "The public key doesn't match!");
                            }
                        }
                    } catch (NSSystemException) {
                    }
                }
                AddEncodedCertificate(der, 3, ref certContext);
                try {
                    CertMgrLib.CertSetCertificateContextProperty(containerName, provider, 0u, keySpec, certContext);
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 282, e.Message);
                }
            } finally {
                if (certContext != IntPtr.Zero) {
                    WinSSL.CertFreeCertificateContext(certContext);
                }
            }
        }

        /// <summary>
        /// For native types the public key comes from the current certificate; it is null when none
        /// is loaded or the key type is unsupported.
        /// </summary>
        public override IPublicKey GetStream(string name, byte[] data) {
            if (this.storeType >= 6) {
                return base.GetStream(name, data);
            }
            return LoadPublicKey(certHandle);
        }

        /// <summary>
        /// Creates a native context from DER or Base64 bytes, and the caller owns the returned
        /// context. Empty input and undecodable bytes both give error 280.
        /// </summary>
        protected internal static IntPtr CreateCertificateContext(byte[] encoded) {
            if (encoded == null || encoded.Length == 0) {
                throw new ErrorCodeException(280, "The certificate could not be decoded: certificate data is empty.");
            }
            encoded = AsnKeyEncoder.TryUnwrapBase64(encoded);
            IntPtr context = WinSSL.CertCreateCertificateContext(65537, encoded, encoded.Length);
            if (context == IntPtr.Zero) {
                string message = "The certificate could not be decoded: " + NSSystem.FormatLastError();
                throw new ErrorCodeException(280, message);
            }
            return context;
        }

        /// <summary>
        /// Returns the current native certificate handle, creating it on demand for types 6 and up.
        /// The first base entry whose subject equals alias becomes a native context.
        /// GetCertificateHandle may then swap it for the matching certificate from a temporary PFX
        /// store that also holds the private key.
        /// </summary>
        public override IntPtr GetCount() {
            if (certHandle == IntPtr.Zero && this.storeType >= 6) {
                CertificateEntry match = null;
                for (int index = 0; index < certificates.Count; index++) {
                    CertificateEntry entry = (CertificateEntry)certificates.e(index);
                    // Only the first match is used; with no match certHandle stays zero.
                    if (CertificateStore2.GetSubject(entry.Certificate).Equals(alias)) {
                        match = entry;
                        break;
                    }
                }
                if (match != null) {
                    certHandle = CreateCertificateContext(base.GetEncodedCertificate(match.Certificate));
                    // If GetCertificateHandle returns the same handle, SetCertificateHandle does
                    // nothing. If it returns a context from the imported PFX store, the context
                    // created above is freed and a duplicate of the new one is kept.
                    SetCertificateHandle(this.GetCertificateHandle(CertificateStore2.GetSubject(match.Certificate)));
                }
            }
            return certHandle;
        }

        /// <summary>
        /// Delegates to SetCertificateHandle, so the same ownership rules apply.
        /// </summary>
        public override void SetTimeout(IntPtr handle) {
            SetCertificateHandle(handle);
        }

        /// <summary>
        /// Replaces the current certificate. The old context is freed and the new one duplicated,
        /// so this instance holds its own reference and the caller still owns the handle it passed
        /// in.
        /// </summary>
        public void SetCertificateHandle(IntPtr handle) {
            if (certHandle == handle) {
                return;
            }
            if (certHandle != IntPtr.Zero) {
                WinSSL.CertFreeCertificateContext(certHandle);
            }
            if (handle != IntPtr.Zero) {
                handle = WinSSL.CertDuplicateCertificateContext(handle);
            }
            certHandle = handle;
        }

        /// <summary>
        /// Writes length bytes from data at offset, padding with zeros when data is shorter. With
        /// little-endian numbers the zeros land on the high-order end, so the value is kept. E.g.
        /// 127 bytes for a 128-byte field are written, followed by one zero byte.
        /// </summary>
        private void AppendPadded(ByteBuffer buffer, byte[] data, int offset, int length) {
            int padding = 0;
            if (data.Length - offset < length) {
                padding = length - (data.Length - offset);
                length -= padding;
            }
            buffer.L(data, offset, length);
            for (int index = 0; index < padding; index++) {
                buffer.I(0);
            }
        }

        /// <summary>
        /// Turns the base key plus the current certificate into a temporary PFX store. The key is
        /// written as a native private key blob, imported into a throwaway container and linked to
        /// certHandle. The certificate and key are then exported as PFX with password "-" and
        /// reopened as storeHandle. IsPfxStore is set so that Disconnect deletes those certificates
        /// later.
        /// </summary>
        private void ImportKeyToPfxStore() {
            KeyContainer container = new KeyContainer();
            KeyContainer cleanup = new KeyContainer();
            IntPtr memoryStore = IntPtr.Zero;
            uint flags = 0u;
            int keySpec = 1;
            Version osVersion = Environment.OSVersion.Version;
            // On OS version 5.0 the acquire flags start at 32, elsewhere at 0; a failed acquire is
            // retried with 32.
            if (osVersion.Major == 5 && osVersion.Minor == 0) {
                flags = 32u;
            }
            string provider = null;
            byte[] keyBlob = null;
            if (key is RsaKeyData) {
                IMessageSource rsaKey = (IMessageSource)(object)key.PrivateKey;
                // Rounds GetResult().X() up to a multiple of 8; e.g. 2047 becomes 2048, giving
                // fields of 256 and 128 bytes.
                int bitLength = (rsaKey.GetResult().X() + 7) / 8 * 8;
                ByteBuffer blob = new ByteBuffer();
                // Fixed header bytes and the RSA2 magic come first, then the bit length and the
                // value from GetSubjectHandle().I(). The seven numbers that follow are
                // byte-reversed and padded to the same offsets GetPart reads back.
                blob.G(new byte[] { 7, 2, 0, 0, 0, 164, 0, 0 });
                blob.G(TextUtil.kP("RSA2"));
                blob.G(BitConverter.GetBytes(bitLength));
                blob.G(BitConverter.GetBytes(rsaKey.GetSubjectHandle().I()));
                AppendPadded(blob, Reverse(rsaKey.GetResult().F()), 0, bitLength / 8);
                AppendPadded(blob, Reverse(rsaKey.GetBodyHandle().F()), 0, bitLength / 16);
                AppendPadded(blob, Reverse(rsaKey.GetToHandle().F()), 0, bitLength / 16);
                AppendPadded(blob, Reverse(rsaKey.GetCcHandle().F()), 0, bitLength / 16);
                AppendPadded(blob, Reverse(rsaKey.GetBccHandle().F()), 0, bitLength / 16);
                AppendPadded(blob, Reverse(rsaKey.GetAttachmentsHandle().F()), 0, bitLength / 16);
                AppendPadded(blob, Reverse(rsaKey.GetFolder().F()), 0, bitLength / 8);
                keyBlob = blob.U();
            } else if (key is DsaKeyData) {
                // Leading zero bytes are stripped from the DSA values before their lengths are
                // measured, so each bit length written is eight times the stripped byte count.
                DsaKeyData dsaKey = (DsaKeyData)(object)key;
                byte[] p = CryptoUtil.StripLeadingZero(dsaKey.P.F());
                byte[] q = CryptoUtil.StripLeadingZero(dsaKey.Q.F());
                byte[] g = CryptoUtil.StripLeadingZero(dsaKey.G.F());
                byte[] y = CryptoUtil.StripLeadingZero(dsaKey.PublicKey2.F());
                byte[] x = CryptoUtil.StripLeadingZero(dsaKey.PrivateKey2.F());
                ByteBuffer blob = new ByteBuffer();
                // The DSS4 header records the p, q and x sizes in bits, then fixed filler bytes.
                // After it come p, q, g, y and x, reversed into little-endian order at their
                // stripped lengths.
                blob.G(new byte[] { 7, 3, 0, 0, 0, 34, 0, 0 });
                blob.G(TextUtil.kP("DSS4"));
                blob.G(BitConverter.GetBytes(p.Length * 8));
                blob.G(BitConverter.GetBytes(q.Length * 8));
                blob.G(new byte[4]);
                blob.G(BitConverter.GetBytes(x.Length * 8));
                blob.G(new byte[] { 255, 255, 255, 255 });
                blob.G(new byte[20]);
                blob.L(Reverse(TextUtil.J(p)), 0, p.Length);
                blob.L(Reverse(TextUtil.J(q)), 0, q.Length);
                blob.L(Reverse(TextUtil.J(g)), 0, g.Length);
                blob.L(Reverse(TextUtil.J(y)), 0, y.Length);
                blob.L(Reverse(TextUtil.J(x)), 0, x.Length);
                keyBlob = blob.U();
                // For DSA the provider is named explicitly and the key is imported as key spec 2;
                // for RSA the provider stays null and the key spec stays 1.
                provider = "Microsoft Base DSS Cryptographic Provider";
                keySpec = 2;
            }
            // Array GetHashCode is identity-based, so the container name differs per blob object
            // rather than per key content.
            string containerName = "pem_key_" + keyBlob.GetHashCode();
            KeyContainer.ParseProviderType(ref provider);
            try {
                try {
                    container.AcquireContextWithFlags(provider, containerName, flags);
                } catch {
                    flags = 32u;
                    container.AcquireContextWithFlags(provider, containerName, flags);
                }
                // The key is imported first, then the container is linked to certHandle so that
                // the PFX export includes the private key.
                container.ImportKey(keyBlob, 1u);
                CertMgrLib.CertSetCertificateContextProperty(containerName, provider, flags, keySpec, certHandle);
                memoryStore = WinSSL.CertOpenStore(2, 0, IntPtr.Zero, 0, (string)null);
                if (!WinSSL.CertAddCertificateContextToStore(memoryStore, certHandle, 3)) {
                    throw new IdentifiedItem(NSSystem.GetLastError(), "Can't add certificate to store.");
                }
                // PFX export with password "-"; a null result is reported as an export failure.
                byte[] pfx = WinSSL.PFXExportCertStore(memoryStore, "-", 4u);
                if (pfx == null) {
                    throw new IdentifiedItem(NSSystem.GetLastError(), "Can't export certificate.");
                }
                try {
                    // Reopened with the same "-" password.
                    storeHandle = CertLib.OpenPFXStore(pfx, "-");
                } catch (NSSystemException e) {
                    throw new ErrorCodeException(e, 271, e.Message);
                }
                IsPfxStore = true;
            } finally {
                if (memoryStore != IntPtr.Zero) {
                    WinSSL.CertCloseStore(memoryStore, 0);
                }
                // Runs on every exit, including failures: a further acquire of the same container
                // name with 16 added to the flags.
                cleanup.AcquireContextWithFlags(provider, containerName, flags | 16u);
            }
        }

        /// <summary>
        /// Returns the context for subject from the open store. Without a store, the current
        /// certificate is returned as it is, unless a base key is present. In that case the key is
        /// first imported into a temporary PFX store, so the returned context carries it. Search
        /// failures become error 274.
        /// </summary>
        public IntPtr GetCertificateHandle(string subject) {
            if (storeHandle == IntPtr.Zero) {
                if (certHandle != IntPtr.Zero && key != null) {
                    ImportKeyToPfxStore();
                } else {
                    return certHandle;
                }
            }
            try {
                return CertLib.FindCert(storeHandle, subject, (byte[])null);
            } catch (NSSystemException e) {
                throw new ErrorCodeException(e, 274, e.Message);
            }
        }

        /// <summary>
        /// Reverses data in place and returns the same array, so the caller's array is changed.
        /// </summary>
        private static byte[] Reverse(byte[] data) {
            Array.Reverse(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Frees the current certificate, removes the certificates of a PFX-derived store, closes
        /// the store and resets every field so the instance can be reopened. A repeat call finds
        /// zero handles and skips the native calls.
        /// </summary>
        public override void Disconnect() {
            if (certHandle != IntPtr.Zero) {
                WinSSL.CertFreeCertificateContext(certHandle);
            }
            if (IsPfxStore) {
                CertLib.DeleteCertificatesFromStore(storeHandle);
            }
            if (storeHandle != IntPtr.Zero) {
                WinSSL.CertCloseStore(storeHandle, 0);
            }
            storeHandle = IntPtr.Zero;
            IsPfxStore = false;
            certHandle = IntPtr.Zero;
            LookupName = "";
        }
    }
}
