/*
 * Loads certificate containers into a certificate list and answers lookups against it.
 * Pkcs7Importer takes a PKCS#7 blob, either raw, in one of two PEM-style text wrappers, or read
 * from a file. It decodes the SignedData and rearranges its certificates along issuer/subject
 * links. PfxStore parses a PKCS#12 file: it walks the authenticated safe, decrypts encrypted safe
 * contents with the stored passphrase using PBES2 or the PKCS#12 PBE schemes, and collects
 * certificate bags and key bags with their local key ids. In both classes WriteItem must run
 * first, because it fills the lists that every lookup, key export and private-key builder reads.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace Asn1Codec
{
    /// <summary>
    /// Read-only PKCS#7 certificate source; it fills the inherited certificates list from
    /// SignedData and holds no keys.
    /// </summary>
    internal sealed class Pkcs7Importer : CertificateStore2, IMailSession, IDisposable
    {
        protected internal Pkcs7Importer() : base()
        {
        }

        /// <summary>
        /// Normalises the input to DER-like bytes in up to three stages (file, PKCS7 PEM header,
        /// SIGNED DATA text block) and then parses it; exceptions from parsing propagate to the
        /// caller unchanged.
        /// </summary>
        public override void WriteItem(int type, byte[] bytes, string password)
        {
            // Type 11 means the bytes carry a file path rather than content; the path is checked
            // with FileHandle before it is read.
            if (type == 11)
            {
                string storeLocation = TextUtil.kU(bytes);
                FileHandle p7bFile = new FileHandle(storeLocation);
                if (!p7bFile.h())
                {
                    throw new ErrorCodeException(303, "Could not open file (" + p7bFile.M() + ").");
                }

                try
                {
                    // The file contents replace the path bytes, so the PEM checks below run on the
                    // file data.
                    bytes = AsnKeyEncoder.ReadFileBytes(storeLocation);
                }
                catch (Exception e)
                {
                    // The original exception is dropped; callers only see code 305 and the file's
                    // description from FileHandle.
                    ErrorCodeException exception = new ErrorCodeException(305, "Could not read file (" + p7bFile.M() + ").");
                    throw exception;
                }
            }

            byte[] pem_start = TextUtil.kH("-----BEGIN PKCS7-----");
            byte[] pem_end = TextUtil.kH("-----END PKCS7-----");
            if (ByteBuffer.p(pem_start, 0, bytes, 0, pem_start.Length))
            {
                int start;
                // Skips every CR and LF that follows the header. For example, a 21-character
                // header followed by "\r\n" leaves start at 23, the first body byte.
                for (start = pem_start.Length; (start < bytes.Length) && (bytes[start] == '\r' || bytes[start] == '\n'); start++)
                {
                }

                int end = ByteBuffer.P(bytes, pem_end);
                // A negative position is treated as a missing footer, and the whole import fails.
                if (end < 0) throw new ErrorCodeException(0, "Cannot find '-----END PKCS7-----' in the P7B file.");
                // Steps back from the footer's first byte and then past trailing CR/LF, so end
                // becomes the inclusive index of the last body byte. The slice length is therefore
                // end - start + 1.
                end--;
                for (; end >= 0 && (bytes[end] == '\r' || bytes[end] == '\n'); end--)
                {
                }

                bytes = TextUtil.t(TextUtil.Y(bytes, start, end - start + 1));
            }
            else if (TextUtil.mX(bytes))
            {
                // Second text form: a "PKCS #7 SIGNED DATA" block anywhere in the text; the end
                // marker is searched only after the start marker.
                string s = TextUtil.kU(bytes);
                int sd_start = s.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.Ordinal);
                if (sd_start >= 0)
                {
                    int sd_end = s.IndexOf("-----END PKCS #7 SIGNED DATA-----", sd_start, StringComparison.Ordinal);
                    if (sd_end > sd_start)
                    {
                        sd_start += "-----BEGIN PKCS #7 SIGNED DATA-----".Length;
                        s = s.Substring(sd_start, sd_end - sd_start);
                        // Strips CR, LF, tabs and spaces so that the wrapped lines form one
                        // continuous string before conversion.
                        s = s.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
                        try
                        {
                            // If the conversion throws, bytes keeps its previous value and
                            // ParseSignedData gets the original input, which then fails there if
                            // it is not valid ASN.1.
                            byte[] decodedBytes = TextUtil.c(s);
                            bytes = decodedBytes;
                        }
                        catch (Exception e)
                        {
                            // nothing to do
                        }
                    }
                }
            }

            ParseSignedData(bytes);
        }

        private void ParseSignedData(byte[] data)
        {
            // Decodes a ContentInfo; only a SignedData payload is accepted, and other content
            // types raise error 271.
            ContentInfoChoice ci = new ContentInfoChoice();
            ci.DecodeFully(data);

            if (!(ci.ContentTagged.Inner is SignedData))
            {
                throw new ErrorCodeException(271, "Blob is not a correct PKCS7 structure.");
            }

            SignedData sa = (SignedData)ci.ContentTagged.Inner;

            for (int count = 0; count < sa.Certificates.ChildCount(); count++)
            {
                CertificateEntry certInfo = new CertificateEntry();
                certInfo.Certificate = (CertificateChoice)sa.Certificates.GetChild(count);
                // PKCS#7 carries no key ids, so the subject string serves as each entry's
                // LocalKeyId.
                certInfo.LocalKeyId = CertificateStore2.GetSubject(certInfo.Certificate);
                certificates.Add(certInfo);
            }

            // Ordering runs after every certificate is added, because it relinks across the whole
            // list.
            OrderChain(certificates);
        }

        /// <summary>
        /// Builds the chain in a scratch list, starting from the first entry. The first loop
        /// prepends each certificate whose subject matches the current front's issuer, walking
        /// toward the root. The second loop appends certificates whose issuer matches the current
        /// tail's subject, walking toward leaves. Entries that link to neither stay in their
        /// original order at the end. Each found entry is taken out of list, so no certificate is
        /// placed twice. Lists of zero or one entries are left as they are.
        /// </summary>
        private void OrderChain(ObjectList list)        // Rearrange certificates to form certificate chain
        {
            if (list.Y() <= 1) return;

            ObjectList delivery = new ObjectList();
            CertificateEntry cert1 = (CertificateEntry)list.e(0);
            list.t(0);
            delivery.Add(cert1);
            while (true)
            {
                CertificateEntry cert2 = FindLinkedCertificate(cert1, list, true);
                if (cert2 != null)
                {
                    cert1 = cert2;
                    delivery.v(cert1, 0);
                }
                else
                {
                    break;
                }
            }

            // The second walk starts from the last placed entry, which after the first loop is
            // still the original first certificate.
            cert1 = (CertificateEntry)delivery.e(delivery.Y() - 1);
            while (true)
            {
                CertificateEntry cert2 = FindLinkedCertificate(cert1, list, false);
                if (cert2 != null)
                {
                    cert1 = cert2;
                    delivery.Add(cert1);
                }
                else
                {
                    break;
                }
            }

            for (int count = 0; count < list.Y(); count++)
            {
                delivery.Add(list.e(count));
            }

            // Copies the result back into the same list object, so the caller's reference (the
            // inherited certificates list) sees the new order.
            list.Clear();
            for (int count = 0; count < delivery.Y(); count++)
            {
                list.Add(delivery.e(count));
            }
        }

        /// <summary>
        /// With reverse set, returns the first entry whose subject equals entry's issuer DN (its
        /// issuer). Otherwise returns the first entry whose issuer DN equals entry's subject (a
        /// certificate it issued). The match is removed from list before it is returned, and null
        /// means no link. Despite their names, v1 holds the subject and subjectDN holds the issuer.
        /// </summary>
        private CertificateEntry FindLinkedCertificate(CertificateEntry entry, ObjectList list, bool reverse)
        {
            string v1 = CertificateStore2.GetSubject(entry.Certificate);
            string subjectDN = GetIssuerDn(entry.Certificate);

            if (reverse)
            {
                for (int count = 0; count < list.Y(); count++)
                {
                    CertificateEntry c = (CertificateEntry)list.e(count);
                    string v2 = CertificateStore2.GetSubject(c.Certificate);
                    if (subjectDN.Equals(v2))
                    {
                        list.t(count);
                        return c;
                    }
                }
            }
            else
            {
                for (int count = 0; count < list.Y(); count++)
                {
                    CertificateEntry c = (CertificateEntry)list.e(count);
                    string subjectDN2 = GetIssuerDn(c.Certificate);
                    if (v1.Equals(subjectDN2))
                    {
                        list.t(count);
                        return c;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every certificate, and later matches can replace earlier picks. "*" selects each
        /// entry in turn, so the last entry wins. A TextUtil.W match on the raw or normalised DN
        /// also replaces the pick. A case-insensitive substring match, on the raw or normalised DN,
        /// only fills the pick when nothing has been chosen yet. A what check that passes overrides
        /// all of these for that entry.
        /// </summary>
        public override CertificateData FindBySubjectAndCertificate(string where, byte[] what)
        {
            CertificateEntry cert = null;
            for (int count = 0; count < certificates.Y(); count++)
            {
                CertificateEntry a = (CertificateEntry)certificates.e(count);
                string v = CertificateStore2.GetSubject(a.Certificate);
                if (where.Equals("*"))
                {
                    cert = a;
                }
                else if (TextUtil.W(v, where) || TextUtil.W(AsnKeyEncoder.NormalizeDistinguishedName(v), AsnKeyEncoder.NormalizeDistinguishedName(where)))
                {
                    cert = a;
                }
                else if (cert == null)
                {
                    // Lower-casing uses the invariant culture so that the comparison does not vary
                    // with the machine locale; ordinal IndexOf then compares characters exactly.
                    if ((v.ToLower(CultureInfo.InvariantCulture)
                        .IndexOf(where.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1 ||
                         AsnKeyEncoder.NormalizeDistinguishedName(v)
                             .ToLower(CultureInfo.InvariantCulture)
                             .IndexOf(
                                 AsnKeyEncoder.NormalizeDistinguishedName(where.ToLower(CultureInfo.InvariantCulture))
                                 , StringComparison.Ordinal) > -1))
                    {
                        cert = a;
                    }
                }

                if (TextUtil.O(what, GetEncodedCertificate(a.Certificate)))
                {
                    cert = a;
                }
            }

            CertificateData certificate = new CertificateData();

            if (cert != null)
            {
                // alias is inherited state; Encode and GetStream later use it to resolve "*" to
                // this same subject.
                alias = CertificateStore2.GetSubject(cert.Certificate);
                byte[] data = GetEncodedCertificate(cert.Certificate);
                certificate.t(data);
                certificate.J(GetNotBefore(cert.Certificate));
                certificate.c(GetNotAfter(cert.Certificate));
                certificate.b(GetExtensions(cert.Certificate));
                certificate.I(GetIssuerDn(cert.Certificate));
                certificate.o(GetIssuerDnReversed(cert.Certificate));
                certificate.Y(cert.LocalKeyId);
                certificate.V(GetSignatureAlgorithm(cert.Certificate));
                certificate.a(GetSerialSize(cert.Certificate));
                certificate.F(GetThumbprintHex(cert.Certificate));
                certificate.s(GetSerialString(cert.Certificate));
                certificate.R(alias);
                certificate.q(CertificateStore2.GetSubjectFormatted(cert.Certificate));
                // The MD5, SHA-1 and SHA-256 fingerprints are computed here over the DER bytes;
                // the cached fields of CertificateEntry are not used.
                certificate.oq(AsnKeyEncoder.ComputeDigest("MD5", data));
                certificate.oo(AsnKeyEncoder.ComputeDigest("SHA1", data));
                certificate.oE(AsnKeyEncoder.ComputeDigest("SHA256", data));
                certificate.oJ(GetVersionName(cert.Certificate));
                certificate.ot(cert.FriendlyName);
            }
            else
            {
                // No entry matched, and there is no fallback to the first certificate.
                throw new ErrorCodeException(272, "Cannot find specified certificate.");
            }

            // Sets inherited publicKeyInfo from the filled-in result, so it reflects the last
            // successful lookup only.
            publicKeyInfo = certificate.F();
            return certificate;
        }
    }

    /// <summary>
    /// One certificate plus its PKCS#12 attributes; the hash fields act as lazy caches, where an
    /// empty string means not yet computed.
    /// </summary>
    internal sealed class CertificateEntry          // keeps relevant info about a certificate
    {
        /// <summary>
        /// Computes once and then returns the cached value; with no certificate it returns the
        /// cached string, which is "" unless set elsewhere.
        /// </summary>
        public string ComputeMd5Hash()
        {
            if ((Certificate != null) && (Md5Hash.Length == 0)) Md5Hash = AsnKeyEncoder.ComputeDigest("MD5", Certificate.GetEncoded2());
            return Md5Hash;
        }

        public string ComputeSha1Hash()
        {
            if ((Certificate != null) && (Sha1Hash.Length == 0)) Sha1Hash = AsnKeyEncoder.ComputeDigest("SHA1", Certificate.GetEncoded2());
            return Sha1Hash;
        }

        public string ComputeSha256Hash()
        {
            if ((Certificate != null) && (Sha256Hash.Length == 0)) Sha256Hash = AsnKeyEncoder.ComputeDigest("SHA256", Certificate.GetEncoded2());
            return Sha256Hash;
        }

        internal string LocalKeyId = "";
        internal string FriendlyName = "";
        internal string Md5Hash = "";            // fingerprint md5
        internal string Sha1Hash = "";            // fingerprint sha-1
        internal string Sha256Hash = "";            // fingerprint sha-256
        internal CertificateChoice Certificate = null;
        /// <summary>
        /// Set by no code in this document; PfxStore.AddRecipient checks for key presence with
        /// HasItem instead.
        /// </summary>
        internal bool HasPrivateKey = false;

        public CertificateEntry()
        {
            LocalKeyId = "";
            FriendlyName = "";
            Md5Hash = "";
            Sha1Hash = "";
            Sha256Hash = "";
            Certificate = null;
            HasPrivateKey = false;
        }
    }

    /// <summary>
    /// PKCS#12 store. Certificates go in the inherited list and key bags in keys, both matched by
    /// localKeyId. keyAlgorithmOid is overwritten by each key operation as a side result.
    /// </summary>
    internal sealed class PfxStore : CertificateStore2
    {
        private string keyAlgorithmOid = "";
        private ObjectList keys = new ObjectList();
        /// <summary>
        /// When set, a failed alias lookup falls back to the first key bag, which helps files whose
        /// key and certificate ids do not match.
        /// </summary>
        public bool AllowFirstKey = false;

        protected internal PfxStore() : base()
        {
        }

        protected internal PfxStore(bool allowFirstKey) : base()
        {
            AllowFirstKey = allowFirstKey;
        }

        /// <summary>
        /// Records passphrase, rawData and storeType before any parsing, so CreateCertificate can
        /// later find the original input. For type 2 the bytes name a file, and an unreadable or
        /// empty file leaves the store empty without an error, as does an empty buffer.
        /// </summary>
        public override void WriteItem(int type, byte[] bytes, string password)
        {
            this.passphrase = password;
            rawData = TextUtil.J(bytes);
            storeType = type;

            if (type == 2)
            {
                byte[] holder = AsnKeyEncoder.ReadFileBytes(TextUtil.kU(bytes));
                if ((holder == null) || (holder.Length == 0)) return; // file not read or is empty
                bytes = holder;
            }
            else if (bytes.Length == 0) return; // 0 length buffer...

            if (!TextUtil.kS(bytes))              // sanity check for p12, check if first byte in stream is a sequence, if not kill first byte
            {
                bytes = TextUtil.Y(1, bytes);
            }

            try
            {
                ParseAuthenticatedSafe(bytes);
            }
            catch (ErrorCodeException e)
            {
                // Only ErrorCodeException is wrapped with the format-or-password message; other
                // exception types escape unchanged.
                throw new ErrorCodeException(e, "Cannot open certificate store: Invalid format or the specified password is not correct.");
            }
        }

        /// <summary>
        /// The outer PFX must hold its AuthenticatedSafe as an octet string. Otherwise
        /// authenticatedData stays empty and no bags are loaded, without an error. Each inner
        /// ContentInfo is either plain data parsed directly, or encrypted data decrypted with the
        /// algorithm and parameters found in it first.
        /// </summary>
        private void ParseAuthenticatedSafe(byte[] bytes)
        {
            SignedDataHeader2 expay = new SignedDataHeader2();
            expay.DecodeFully(bytes);
            ContentInfos authenticatedData = new ContentInfos();

            if (expay.ContentInfo.ContentTagged.Inner is StreamingOctetString)
            {
                authenticatedData.DecodeFully(((StreamingOctetString)expay.ContentInfo.ContentTagged.Inner).Contents);
            }

            for (int i = 0; i < authenticatedData.ChildCount(); ++i)
            {
                ContentInfoChoice content2 = (ContentInfoChoice)authenticatedData.GetChild(i);
                if (content2.ContentTagged.Inner is StreamingOctetString)
                {
                    ParseSafeContents(((StreamingOctetString)content2.ContentTagged.Inner).Contents);
                }
                else if (content2.ContentTagged.Inner is EncapsulatedContentInfo)
                {
                    EncapsulatedContentInfo encryptedData = (EncapsulatedContentInfo)content2.ContentTagged.Inner;
                    // The field named HashAlgorithm holds the content-encryption algorithm here;
                    // its OID and parameters drive DecryptBag.
                    string oid = encryptedData.Content.HashAlgorithm.Algorithm.ObjectId;
                    Asn1Object param = encryptedData.Content.HashAlgorithm.Parameters;
                    byte[] span = DecryptWithPasswordFallback(encryptedData.Content.ContextTag.Contents, oid, param);
                    ParseSafeContents(span);
                }
            }
        }

        /// <summary>
        /// Sorts each SafeBag by its decoded payload type. Certificate bags of type x509Certificate
        /// are decoded and stored; other certificate types are skipped. DataParams bags are kept
        /// encrypted and are decrypted only when a key is requested. EncryptedDataParams bags are
        /// stored in CertificateBag and used later without decryption. Any other bag type is
        /// ignored.
        /// </summary>
        private void ParseSafeContents(byte[] bytes)
        {
            SafeContents content = new SafeContents();
            content.DecodeFully(bytes);
            for (int count = 0; count < content.ChildCount(); count++)
            {
                EncryptedContentInfo sb = (EncryptedContentInfo)content.GetChild(count);
                if (sb.contentData.Inner is EnvelopedDataInfo)
                {
                    EnvelopedDataInfo asn = (EnvelopedDataInfo)sb.contentData.Inner;
                    if (asn.contentOid.ObjectId.Equals("1.2.840.113549.1.9.22.1"))
                    {
                        CertificateChoice cert = new CertificateChoice();
                        cert.DecodeFully(((RecipientInfoItem)asn.parameters.Inner).Contents);
                        CertificateEntry certInfo = new CertificateEntry();
                        // localKeyId links this certificate to the key bag with the same id (see
                        // FindKey and AddRecipient); friendlyName is kept for display.
                        certInfo.LocalKeyId = GetAttributeValue(sb.attributes.Children, "1.2.840.113549.1.9.21");
                        certInfo.FriendlyName = GetAttributeValue(sb.attributes.Children, "1.2.840.113549.1.9.20");
                        certInfo.Certificate = cert;
                        certificates.Add(certInfo);
                    }
                }
                else if (sb.contentData.Inner is DataParams)
                {
                    KeyEntry key = new KeyEntry();
                    key.LocalKeyId = GetAttributeValue(sb.attributes.Children, "1.2.840.113549.1.9.21");
                    key.FriendlyName = GetAttributeValue(sb.attributes.Children, "1.2.840.113549.1.9.20");
                    key.PrivateKeyInfo = (DataParams)sb.contentData.Inner;
                    keys.Add(key);
                }
                else if (sb.contentData.Inner is EncryptedDataParams)
                {
                    KeyEntry key = new KeyEntry();
                    key.LocalKeyId = GetAttributeValue(sb.attributes.Children, "1.2.840.113549.1.9.21");
                    key.FriendlyName = GetAttributeValue(sb.attributes.Children, "1.2.840.113549.1.9.20");
                    key.CertificateBag = (EncryptedDataParams)sb.contentData.Inner;
                    keys.Add(key);
                }
            }
        }

        /// <summary>
        /// Returns the first usable value of the named attribute. localKeyId must be an OCTET
        /// STRING (tag 4) and friendlyName a BMPString (tag 30). A matching attribute with another
        /// tag is skipped and the search continues. Only the first value in the attribute's set is
        /// read, and a missing attribute gives "".
        /// </summary>
        private string GetAttributeValue(ObjectList seq, string oid)
        {
            for (int count = 0; count < seq.Y(); count++)
            {
                AttributeItem attr = (AttributeItem)seq.e(count);
                if (attr.Version.ObjectId.Equals(oid))
                { // attr type
                    Asn1Object val = attr.Attributes.GetChild(0);
                    byte[] data = val.Contents;
                    if (oid.Equals("1.2.840.113549.1.9.21") && val.Tag == 4)
                    { // Octet
                        return "" + TextUtil.x(data, 0, data.Length);
                    }
                    else if (oid.Equals("1.2.840.113549.1.9.20") && val.Tag == 30)
                    { // BMPString
                        String name2 = TextUtil.nn(data, "UTF-16BE");
                        // Removes trailing NUL characters that some writers append to the UTF-16
                        // name; for example, "Key\0" becomes "Key".
                        while (name2.Length > 0 && name2[name2.Length - 1] == 0)
                        {
                            name2 = name2.Substring(0, name2.Length - 1);
                        }

                        return name2;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the serial number of the matching certificate, or "" when none matches. "*"
        /// first becomes the alias from the last FindBySubjectAndCertificate call, if there was
        /// one. The subject test is a case-sensitive substring test on normalised DNs, the last
        /// matching entry wins, and a passing what check overrides for its entry.
        /// </summary>
        public override string Encode(string where, byte[] what)
        {
            if (where.Equals("*") && alias.Length > 0) where = alias;
            CertificateEntry cert = null;

            for (int i = 0; i < certificates.Y(); i++)
            {
                CertificateEntry a = (CertificateEntry)certificates.e(i);
                if (where.Equals("*"))
                {
                    cert = a;
                }
                else if (AsnKeyEncoder.NormalizeDistinguishedName(CertificateStore2.GetSubject(a.Certificate)).IndexOf(AsnKeyEncoder.NormalizeDistinguishedName(where), StringComparison.Ordinal) > -1)
                {
                    cert = a;
                }

                if (TextUtil.O(what, GetEncodedCertificate(a.Certificate)))
                {
                    cert = a;
                }
            }

            return cert == null ? "" : CertificateStore2.GetSerialNumber(cert.Certificate);
        }

        /// <summary>
        /// A non-empty password gets one attempt, and its failure is rethrown at once. For "" or
        /// "\0", a failure or an output that is not valid BER triggers one retry with the other
        /// form. The retry result is kept only if it is valid BER, and the passphrase is restored
        /// whatever happens.
        /// </summary>
        private byte[] DecryptWithPasswordFallback(byte[] content, string oid, Asn1Object param)
        {
            // If password is empty, we may have generated an incorrect key.  Try
            // again with a single zero-valued byte, as per PKCS#12 v1.0 & v1.1
            // spec & implementation notes.
            byte[] resulting_data = null;
            Exception firstError = null;
            try
            {
                resulting_data = this.DecryptBag(content, oid, param);
            }
            catch (Exception e)
            {
                if (!(this.passphrase.Equals("") || this.passphrase.Equals("\0"))) throw;
                firstError = e;
            }
            if ((this.passphrase.Equals("") || this.passphrase.Equals("\0")) && (firstError != null || !BerStream.IsValidEncoding(resulting_data)))
            {
                String origPW = this.passphrase;
                try
                {
                    this.passphrase = this.passphrase.Equals("") ? "\0" : "";
                    byte[] temp = this.DecryptBag(content, oid, param);
                    if (BerStream.IsValidEncoding(temp))
                        resulting_data = temp;
                }
                catch (Exception)
                {
                }
                finally
                {
                    this.passphrase = origPW;
                }
            }

            // If the first try threw and the retry gave nothing usable, the first error is
            // reported. If the first try succeeded with invalid output and the retry failed, that
            // first output is returned.
            if (firstError != null && resulting_data == null) throw firstError;
            return resulting_data;
        }

        /// <summary>
        /// Decrypts one blob using either PBES2 (its parameters read from param) or one of the six
        /// PKCS#12 PBE OIDs. An unknown non-PBES2 OID results in an empty array rather than an
        /// error.
        /// </summary>
        private byte[] DecryptBag(byte[] content, string oid, Asn1Object param)
        {
            if (oid.Equals("1.2.840.113549.1.5.13") == true)   // PBES2
            {
                BerStream root = new BerStream(param.Contents);
                // param holds a SEQUENCE of keyDerivationFunc and encryptionScheme; element 1 of
                // the first is the PBKDF2-params sequence of salt, iteration count and PRF.
                BerStream juice = root.ReadNestedAt(0).ReadNestedAt(1); // PBKDF2-params
                byte[] S = juice.ReadContent();
                int count = juice.ReadInteger();
                String hashOid = juice.ReadNested().ReadOidText();
                BerStream juice2 = root.ReadNestedAt(1); // encryptionScheme
                String cryptoOid = juice2.ReadOidText();
                byte[] IV = juice2.ReadContent();
                // Only hmacWithSHA256 is accepted as the PRF. This error and the cipher error
                // below are thrown outside any wrapper, so they keep their own messages.
                if (hashOid.Equals("1.2.840.113549.2.9"))
                {
                    hashOid = "hmacsha256";
                }
                else
                    throw new ErrorCodeException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashOid);
                if (cryptoOid.Equals("2.16.840.1.101.3.4.1.42"))
                {
                    cryptoOid = "AES-256-CBC";
                }
                else if (cryptoOid.Equals("2.16.840.1.101.3.4.1.2"))
                {
                    cryptoOid = "AES-128-CBC";
                }
                else if (cryptoOid.Equals("1.2.840.113549.3.7"))
                {
                    cryptoOid = "DES-EDE3-CBC";
                }
                else
                    throw new ErrorCodeException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cryptoOid);

                /* PBES2, supported algorithms: aes256, aes128, 3des */
                return AsnKeyEncoder.DecryptPemPayload(content, this.passphrase, cryptoOid, S, false, hashOid, count, IV);
            }

            // Key lengths for the PKCS#12 PBE OIDs: .1 128-bit RC4, .2 40-bit RC4, .3 three-key
            // 3DES (192), .4 two-key 3DES (128), .5 128-bit RC2, .6 40-bit RC2. An unknown OID
            // leaves 0 and falls through to the empty result.
            int keyBits = 0;
            if (oid.Equals("1.2.840.113549.1.12.1.1"))
            {
                keyBits = 128;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.2"))
            {
                keyBits = 40;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.3"))
            {
                keyBits = 192;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.4"))
            {
                keyBits = 128;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.5"))
            {
                keyBits = 128;
            }
            else if (oid.Equals("1.2.840.113549.1.12.1.6"))
            {
                keyBits = 40;
            }

            byte[] baked_parms = param.GetEncoded();
            AlgorithmInfo asInput = new AlgorithmInfo();
            // Re-decodes the encoded parameters as AlgorithmInfo to get the values passed to the
            // deriver.
            asInput.DecodeFully(baked_parms);

            PbkdfDeriver pbe = new PbkdfDeriver();
            pbe.V(asInput.version.Contents);
            pbe.M("SHA1");
            pbe.u(this.passphrase);
            try
            {
                // Derive key and IV
                byte[] key = pbe.w(asInput.content.Value, keyBits / 8);
                // The IV is always 8 bytes, the block size of both 3DES and RC2. The key length is
                // keyBits/8, for example 192/8 = 24 bytes for OID .3 and 40/8 = 5 bytes for OID
                // .6.
                byte[] IV = pbe.U(asInput.content.Value, 64 / 8);

                ICryptoTransform transform = null;
                // Decrypt the bag
                if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2"))
                {
                    // Both RC4 OIDs are refused when FIPS mode is on; that exception is caught
                    // below and reported as a wrong password.
                    if (SecurityProviderBase.UseFipsCompliantApi)
                        throw new CryptographicException("Error decrypting. RC4 is not supported in FIPS compliance mode.");
                    return Rc4Unsupported.Decrypt(content, key);
                }

                if (oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4"))
                {
                    SymmetricAlgorithm tdes = CryptoUtil.CreateSymmetricAlgorithm("3des");
                    CryptoUtil.SetPaddingMode(tdes, PaddingMode.PKCS7);
                    CryptoUtil.SetCipherMode(tdes, CipherMode.CBC);
                    transform = tdes.CreateDecryptor(key, IV);
                    return transform.TransformFinalBlock(content, 0, content.Length);
                }
                if (oid.Equals("1.2.840.113549.1.12.1.5") || oid.Equals("1.2.840.113549.1.12.1.6"))
                {
                    SymmetricAlgorithm rc2 = CryptoUtil.CreateSymmetricAlgorithm("rc2");
                    CryptoUtil.SetPaddingMode(rc2, PaddingMode.PKCS7);
                    CryptoUtil.SetCipherMode(rc2, CipherMode.CBC);
                    // RC2 needs an explicit effective key size, because 40-bit and 128-bit
                    // variants share the same cipher.
                    CryptoUtil.SetKeySize(rc2, keyBits);
                    transform = rc2.CreateDecryptor(key, IV);
                    return transform.TransformFinalBlock(content, 0, content.Length);
                }

                return SecurityProviderBase.EmptyBytes;
            }
            catch (Exception e)
            {
                // Any failure inside the try, including padding errors from a wrong key, becomes
                // error 271. DecryptWithPasswordFallback relies on this throw to decide whether to
                // retry.
                ErrorCodeException exception = new ErrorCodeException(e, 271, "Cannot open certificate store: The specified password is not correct.");
                throw exception;
            }
        }

        /// <summary>
        /// This store does not support the operation; every call throws error 702.
        /// </summary>
        public override void RemoveRecipient(string path)
        {
            ErrorCodeException e = new ErrorCodeException(702, "Not implemented.");
            throw e;
        }

        /// <summary>
        /// Exact, case-sensitive localKeyId match first. Only if none matches does AllowFirstKey
        /// return keys[0], and then the alias is ignored.
        /// </summary>
        private KeyEntry FindKey(string alias)
        {
            for (int count = 0; count < keys.Y(); count++)
            {
                KeyEntry key = (KeyEntry)keys.e(count);
                if (key.LocalKeyId.Equals(alias))
                {
                    return key;
                }
            }

            if (AllowFirstKey && (keys.Y() > 0)) return (KeyEntry)keys.e(0);                                             // return first key if available ignore alias
            return null;
        }

        public override string GetText(string alias)
        {
            KeyEntry key = FindKey(alias);              // private key
            if (key == null)
            {
                ErrorCodeException exception = new ErrorCodeException(289, "Unable to parse private key");
                throw exception;
            }
            try
            {
                byte[] pki;       // asn1 encoded private key info 
                if (key.PrivateKeyInfo == null && key.CertificateBag != null)
                {
                    keyAlgorithmOid = key.CertificateBag.ContentType.Algorithm.ObjectId;
                    pki = TextUtil.J(key.CertificateBag.GetEncoded());
                }
                else pki = BuildPrivateKeyInfo(key.PrivateKeyInfo);
                if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") ||
                    keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
                {
                    byte[] ba = TextUtil.P(pki, "PRIVATE KEY");
                    return TextUtil.kc(ba);
                }

                return "";
            }
            catch (Exception)
            {
                ErrorCodeException exception = new ErrorCodeException(289, "Unable to parse private key");
                throw exception;
            }
        }

        /// <summary>
        /// Decrypts the key bag and re-encodes the PKCS#8 structure per algorithm. RSA gets a fresh
        /// algorithm identifier with only the OID. DSA and EC keep the original identifier,
        /// including domain parameters. Version 0 is used for all three. Unrecognised algorithms
        /// return null.
        /// </summary>
        private byte[] BuildPrivateKeyInfo(DataParams asOpt)
        {
            byte[] privateKeyInfo = null;
            if (asOpt != null)
            {
                // encrypted private key
                String oid = asOpt.SignatureAlgorithm.Algorithm.ObjectId;
                Asn1Object param = asOpt.SignatureAlgorithm.Parameters;
                privateKeyInfo = DecryptWithPasswordFallback(asOpt.Digest.Contents, oid, param);
            }

            EncryptedContentInfo2 asInput = new EncryptedContentInfo2();
            EncryptedContentInfo2 asOutput;
            asInput.DecodeFully(privateKeyInfo);
            keyAlgorithmOid = asInput.ContentType.Algorithm.ObjectId;

            if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) // RSA 
            {
                byte[] value = TextUtil.J(asInput.EncryptedContent.Contents);
                asOutput = new EncryptedContentInfo2();
                asOutput.Version.Value = 0;
                asOutput.ContentType.Algorithm.ObjectId = keyAlgorithmOid;
                asOutput.EncryptedContent.Contents = value;
                return TextUtil.J(asOutput.GetEncoded());
            }

            if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))  // DSA
            {
                byte[] value = TextUtil.J(asInput.EncryptedContent.Contents);
                EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
                keyInfo.Version.Value = 0;
                keyInfo.ContentType = asInput.ContentType;
                keyInfo.EncryptedContent.Contents = value;
                return TextUtil.J(keyInfo.GetEncoded());
            }

            if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) // EC
            {
                byte[] value = TextUtil.J(asInput.EncryptedContent.Contents);
                EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
                keyInfo.Version.Value = 0;
                keyInfo.ContentType = asInput.ContentType;
                keyInfo.EncryptedContent.Contents = value;
                return TextUtil.J(keyInfo.GetEncoded());
            }

            // Ed keys use version 1, whose structure can carry a public key in the [1] field.
            if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
            {
                // Ed25519: the pkcs8 private key octet
                // string is not in an asn1 object - so we need to do
                // some post processing to make sure that no encoding
                // problems occur.

                byte[] value = TextUtil.J(asInput.EncryptedContent.Contents);
                EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
                keyInfo.Version.Value = 1;
                keyInfo.ContentType = asInput.ContentType;
                keyInfo.EncryptedContent.Contents = value;

                // When the file has no public key, it is derived from the private key and written
                // under context tag 0x81, so the rebuilt structure always includes it.
                if (asInput.RawContent == null || asInput.RawContent.Length == 0)
                {
                    CurveKeyPair edCurvePrivateKey = new CurveKeyPair();
                    edCurvePrivateKey.SetAlgorithmOid(asInput.ContentType.Algorithm.ObjectId);
                    BerStream derParser = new BerStream(value);
                    // The private key octets are themselves an OCTET STRING wrapping the raw key,
                    // so one more content read unwraps it.
                    edCurvePrivateKey.PrivateKey = derParser.ReadContent();
                    edCurvePrivateKey.DerivePublicKey();
                    BerStream derize = new BerStream();
                    derize.WriteBytesWithTagAlias(edCurvePrivateKey.PublicKey, 0x81);
                    asInput.RawContent = derize.GetEncoded();
                }

                keyInfo.RawContent = asInput.RawContent;
                return TextUtil.J(keyInfo.GetEncoded());
            }

            return null;
        }

        public override bool HasItem(string alias)
        {
            KeyEntry key = FindKey(alias);
            return key != null;
        }

        public override string GetName(string alias)
        {
            KeyEntry key = FindKey(alias);
            return key == null ? "" : key.FriendlyName;
        }

        /// <summary>
        /// Reports the algorithm family of the first key bag only, decrypting it if needed: 1 RSA,
        /// 2 DSA, 3 EC, 4 Ed25519/Ed448. It returns -1 when there are no keys or the OID is
        /// unrecognised, and it sets keyAlgorithmOid as a side effect.
        /// </summary>
        public override int GetTotal()
        {
            if (keys.Y() > 0)
            {
                KeyEntry key = (KeyEntry)keys.e(0);
                DataParams asOpt = key.PrivateKeyInfo;
                byte[] privateKeyInfo = null;
                EncryptedContentInfo2 asInput = key.CertificateBag;
                if (asOpt != null)
                {
                    String oid = asOpt.SignatureAlgorithm.Algorithm.ObjectId;
                    Asn1Object param = asOpt.SignatureAlgorithm.Parameters;
                    privateKeyInfo = DecryptWithPasswordFallback(asOpt.Digest.Contents, oid, param);

                    asInput = new EncryptedContentInfo2();
                    asInput.DecodeFully(privateKeyInfo);
                }
                keyAlgorithmOid = asInput.ContentType.Algorithm.ObjectId;

                if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) // RSA 
                {
                    return 1;
                }
                if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))  // DSA
                {
                    return 2;
                }
                if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) // EC
                {
                    return 3;
                }

                if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
                {
                    return 4;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a usable private key object for the alias. Encrypted bags are decrypted first,
        /// and unencrypted bags are used as stored. Any failure in the try becomes error 289, and
        /// an unrecognised algorithm returns null.
        /// </summary>
        public override IPrivateKey GetPart(string alias)
        {
            KeyEntry key = FindKey(alias);
            if (key == null)
            {
                ErrorCodeException exception = new ErrorCodeException(289, "Unable to parse private key");
                throw exception;
            }
            try
            {
                byte[] privateKeyInfo = null;
                EncryptedContentInfo2 asInput = null;
                if (key.PrivateKeyInfo != null)
                {  // encrypted private key
                    String oid = key.PrivateKeyInfo.SignatureAlgorithm.Algorithm.ObjectId;
                    Asn1Object param = key.PrivateKeyInfo.SignatureAlgorithm.Parameters;
                    privateKeyInfo = DecryptWithPasswordFallback(key.PrivateKeyInfo.Digest.Contents, oid, param);
                }
                else if (key.CertificateBag != null)
                {
                    asInput = key.CertificateBag;
                }

                if (asInput == null)
                {
                    asInput = new EncryptedContentInfo2();
                    asInput.DecodeFully(privateKeyInfo);
                }

                keyAlgorithmOid = asInput.ContentType.Algorithm.ObjectId;

                if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) // RSA 
                {
                    RsaPrivateKey pk = new RsaPrivateKey();
                    pk.DecodeFully(asInput.EncryptedContent.Contents);
                    // Builds the RSA CRT key from the eight integers of the RSAPrivateKey held in
                    // the PKCS#8 key octets.
                    BigNumber n = new BigNumber(1, pk.Modulus.Contents);
                    BigNumber e = new BigNumber(1, pk.PublicExponent.Contents);
                    BigNumber d = new BigNumber(1, pk.PrivateExponent.Contents);
                    BigNumber p = new BigNumber(1, pk.Prime1.Contents);
                    BigNumber q = new BigNumber(1, pk.Prime2.Contents);
                    BigNumber dP = new BigNumber(1, pk.Exponent1.Contents);
                    BigNumber dq = new BigNumber(1, pk.Exponent2.Contents);
                    BigNumber qInv = new BigNumber(1, pk.Coefficient.Contents);
                    RsaPrivateCrtKeySpec param = new RsaPrivateCrtKeySpec(n, e, d, p, q, dP, dq, qInv);
                    AlgorithmKeyFactory s = AsnKeyEncoder.CreateCryptoProvider("RSA");
                    return s.CreatePrivateKey(param);
                }

                if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) // DSA
                {
                    DsaParameters pub = new DsaParameters();
                    // DSA p, q and g come from the algorithm identifier's parameters, not from the
                    // key octets, which hold only the private integer x.
                    pub.DecodeFully(asInput.ContentType.Parameters.GetEncoded());
                    DerIntegerValue pk = new DerIntegerValue();
                    pk.DecodeFully(asInput.EncryptedContent.Contents);
                    BigNumber p = new BigNumber(1, pub.Prime.Contents);
                    BigNumber q = new BigNumber(1, pub.SubPrime.Contents);
                    BigNumber g = new BigNumber(1, pub.Generator.Contents);
                    BigNumber x = new BigNumber(1, pk.Contents);
                    DsaPrivateKeySpec param = new DsaPrivateKeySpec(x, p, q, g);
                    AlgorithmKeyFactory s = AsnKeyEncoder.CreateCryptoProvider("DSA");
                    return s.CreatePrivateKey(param);
                }

                if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) // EC
                {
                    KeyStoreContainer container = new KeyStoreContainer();
                    // EC and Ed keys are handed over as whole decrypted PKCS#8 bytes, with
                    // selector 3 or 4, and use the inherited keyPassword.
                    AsnKeyEncoder.ImportPrivateKeyBytes(container, 3, privateKeyInfo);
                    return AsnKeyEncoder.BuildKeyData(container, keyPassword).GetPrivateKey();
                }

                if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
                {
                    KeyStoreContainer container = new KeyStoreContainer();
                    AsnKeyEncoder.ImportPrivateKeyBytes(container, 4, privateKeyInfo);
                    return AsnKeyEncoder.BuildKeyData(container, keyPassword).GetPrivateKey();
                }

                return null;
            }
            catch (Exception)
            {
                ErrorCodeException exception = new ErrorCodeException(289, "Unable to parse private key");
                throw exception;
            }
        }

        /// <summary>
        /// Reports every certificate to certs along with a flag saying whether a key bag is found
        /// for its localKeyId, which is also true for any certificate when AllowFirstKey is set and
        /// keys exist.
        /// </summary>
        public override void AddRecipient(CertificateManager certs)
        {
            for (int i = 0; i < certificates.Y(); i++)
            {
                CertificateChoice cert = ((CertificateEntry)certificates.e(i)).Certificate;
                certs.WriteCertificateSummary(TextUtil.P(GetEncodedCertificate(cert), "CERTIFICATE"), CertificateStore2.GetSubject(cert), GetIssuerDn(cert), GetThumbprintHex(cert), HasItem(((CertificateEntry)certificates.e(i)).LocalKeyId));
            }
        }

        /// <summary>
        /// Same selection rules as Encode, except that the subject test is a raw, case-sensitive
        /// substring test without normalisation, and entries are reordered by
        /// AsnKeyEncoder.OrderEntries first. It returns null instead of throwing when nothing
        /// matches.
        /// </summary>
        public override IPublicKey GetStream(string where, byte[] what)
        {
            if (where.Equals("*") && alias.Length > 0) where = alias;
            CertificateEntry cert = null;
            AsnKeyEncoder.OrderEntries(certificates);
            for (int count = 0; count < certificates.Y(); count++)
            {
                CertificateEntry a = (CertificateEntry)certificates.e(count);
                if (where.Equals("*"))
                {
                    cert = a;
                }
                else if (CertificateStore2.GetSubject(a.Certificate).IndexOf(where, StringComparison.Ordinal) > -1)
                {
                    cert = a;
                }

                if (TextUtil.O(what, GetEncodedCertificate(a.Certificate)))
                {
                    cert = a;
                }
            }

            if (cert == null)
            {
                return null;
            }

            return GetKeyFromCertificate(cert.Certificate);
        }
        /// <summary>
        /// Generates a new key blob protected by the current passphrase. For a file-backed store
        /// (type 2), the bytes are written to the path held in rawData, which WriteItem set from
        /// its input. Otherwise rawData is replaced in memory. Any failure becomes error 291 with
        /// the full message chain.
        /// </summary>
        public override void CreateCertificate(string subjectDN, int keyBits, int keyUsage, int keyUsageBits, CertificateRecord extendedKeyUsage, CertificateData issuingCert, ObjectList alt, string algorithm, int cdpTypes, string cdpName, string cdpReason)
        {
            try
            {
                byte[] bytes = AsnKeyEncoder.ExportKeyBlob(subjectDN, keyBits, this.passphrase, keyUsage, keyUsageBits, extendedKeyUsage, issuingCert, alt, cdpTypes, cdpName, cdpReason);
                if (storeType == 2)
                {
                    FileWriteStream vfs = new FileWriteStream(TextUtil.kU(rawData));
                    vfs.rr(bytes);
                    vfs.u();
                }
                else rawData = TextUtil.J(bytes);
            }
            catch (Exception e)
            {
                throw new ErrorCodeException(291, ErrorCodeException.GetFullMessage(e));
            }
        }
    }

    /// <summary>
    /// One key bag. Exactly one of PrivateKeyInfo (encrypted form) or CertificateBag (unencrypted
    /// form) is set by ParseSafeContents.
    /// </summary>
    internal sealed class KeyEntry                // retains private key info
    {
        internal string LocalKeyId = "";        // alias name
        internal string FriendlyName = "";        // friendlyName
        internal DataParams PrivateKeyInfo = null;
        internal EncryptedDataParams CertificateBag = null;
        public KeyEntry()
        {
            LocalKeyId = "";
            FriendlyName = "";
            PrivateKeyInfo = null;
            CertificateBag = null;
        }
    }

    internal sealed class HashHelper
    {
        /// <summary>
        /// Never throws; any failure, including the FIPS rejection, yields an empty array.
        /// </summary>
        public static byte[] ComputeSha1(byte[] data)
        {
            byte[] b = new byte[0];
            try
            {
                b = ComputeHash("sha1", data);
            }
            catch (Exception)
            {
            }
            return b;
        }
        /// <summary>
        /// Returns null for a null or empty algorithm name. Names are upper-cased first, so FIPS
        /// mode rejects "md5" as "MD5", and any other name starting with MD as well.
        /// </summary>
        public static byte[] ComputeHash(string algorithm, byte[] data)
        {
            if ((algorithm == null) || (algorithm.Length <= 0)) return null;
            algorithm = algorithm.ToUpper(CultureInfo.InvariantCulture);

            if (SecurityProviderBase.UseFipsCompliantApi)
            {
                if (algorithm.StartsWith("MD", StringComparison.Ordinal))
                {
                    throw new CryptographicException("Hash algorithm \"" + algorithm + "\" is not supported in FIPS compliance mode.");
                }
            }

            return CryptoUtil.ComputeHashOf(algorithm, data);
        }
    }

    internal sealed class DefaultVersion : Asn1ObjectIdentifier
    {
        public DefaultVersion() : base()
        {
        }
    }

    /// <summary>
    /// A SEQUENCE (0x30) of an object identifier followed by any single element; tag checking is
    /// off on Payload, so any tag is accepted there.
    /// </summary>
    internal sealed class VersionedSequence : Asn1Object
    {
        internal DefaultVersion Version = new DefaultVersion();
        internal Asn1Object Payload = new Asn1Object();
        public VersionedSequence()
        {
            Tag = 0x30;
            Payload.SetCheckTagFlag(false);
        }

        public override void Encode(BerStream node)
        {
            BerStream child = new BerStream();
            Version.Encode(child);
            Payload.Encode(child);
            child.UseSequenceTag();
            node.WriteRawEncoding(child.BuildEncoding());
        }

        protected internal override int DecodeContent(byte[] bytes, int offset)
        {
            // Each step returns early with the current offset if an element is not complete yet,
            // so decoding can stop on partial input without reading past it.
            offset = Version.Decode(bytes, offset);
            if (!Version.Complete)
            {
                return offset;
            }

            offset = Payload.Decode(bytes, offset);
            if (!Payload.Complete)
            {
                return offset;
            }
            Payload.UseReadTag();

            offset = this.DecodeEndOfContents(bytes, offset);
            return offset;
        }
    }

    /// <summary>
    /// A SET (tag 49, 0x31) of arbitrary ASN.1 values; CreateChild makes a generic Asn1Object, so
    /// children of any type decode.
    /// </summary>
    internal sealed class AttributeSet2 : Asn1Constructed
    {
        public AttributeSet2()
        {
            Tag = 49;
        }

        public override void Encode(BerStream node)
        {
            BerStream child = new BerStream();
            for (int i = 0; i < Children.Y(); i++)
            {
                // Every child must be an Asn1Object to be encoded; anything else aborts with error
                // 222.
                if (!(Children.e(i) is Asn1Object asn1Node))
                {
                    ErrorCodeException exception = new ErrorCodeException(222, "Type validation error in SetOfAttributeValues.");
                    throw exception;
                }

                asn1Node.Encode(child);
            }

            child.SetContextTag(Tag);
            node.WriteRawEncoding(child.BuildEncoding());
        }

        protected internal override Asn1Object CreateChild()
        {
            return new Asn1Object();
        }
    }

    /// <summary>
    /// A SEQUENCE (tag 48) of an object identifier followed by a SET of values, the same shape as
    /// an attribute type with its values.
    /// </summary>
    internal class VersionedSequenceBase : Asn1Object
    {
        internal DefaultVersion Version = new DefaultVersion();
        internal AttributeSet2 Attributes = new AttributeSet2();

        public VersionedSequenceBase() : base()
        {
            Tag = 48;
        }

        public override void Encode(BerStream node)
        {
            BerStream child = new BerStream();
            Version.Encode(child);
            Attributes.Encode(child);
            child.UseSequenceTag();
            node.WriteRawEncoding(child.BuildEncoding());
        }

        /// <summary>
        /// Decodes the OID and then the value set, with the same early return on incomplete input
        /// as VersionedSequence.
        /// </summary>
        protected internal override int DecodeContent(byte[] bytes, int offset)
        {
            offset = Version.Decode(bytes, offset);
            if (!Version.Complete)
            {
                return offset;
            }

            offset = Attributes.Decode(bytes, offset);
            if (!Attributes.Complete)
            {
                return offset;
            }

            offset = this.DecodeEndOfContents(bytes, offset);
            return offset;
        }
    }
}
