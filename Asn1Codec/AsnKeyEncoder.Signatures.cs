/*
 * Builds, signs and checks X.509 certificates, and packs a private key with its certificates into
 * a password-protected PKCS#12 blob. CreatePfx wraps the key and encrypts it with PbeEncrypt under
 * a triple-DES scheme, then encrypts the certificate bags under a 40-bit RC2 scheme, and seals
 * both with ComputeMac. CreateSignedCertificate fills the to-be-signed record and picks a
 * signature OID from the signer's key type. It then signs with the issuer's private key, or
 * self-signs with the given key; VerifySignature undoes that encoding for each key type. The
 * remaining helpers map signature OIDs to hash names and back, and parse, normalise and compare
 * distinguished-name strings.
 */
namespace Asn1Codec {
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System;

    internal sealed partial class AsnKeyEncoder {
        /// <summary>
        /// Returns the DER bytes of a PFX whose authenticated safe holds two content infos in this
        /// order: plain data carrying the shrouded key bag, then encrypted data carrying the
        /// certificate bags. One password feeds the key encryption, the certificate encryption and
        /// the MAC. A key that is not RSA, DSA, EC or EdDSA leaves privateKeyInfo null, so the
        /// GetEncoded call on it throws.
        /// </summary>
        public static byte[] CreatePfx(SignedDataContent certificate, string password, KeyStoreContainer key, CertificateRecord chainSource) {
            EncryptedContentInfo2 privateKeyInfo = null;
            AlgorithmInfo pbeParams;
            byte[] salt;
            DataParams shroudedKey;
            AttributeItem localKeyId;
            Asn1OctetString localKeyIdValue;
            AttributeItem friendlyNameAttribute;
            string friendlyName;
            Random random;
            int index;
            Asn1Object friendlyNameValue;
            EncryptedContentInfo keyBag;
            SafeContents keySafeContents;
            StreamingOctetString keyData;
            ContentInfoChoice keyContentInfo;
            RecipientInfoItem certValue;
            SafeContents certSafeContents;
            CertificateRecord[] chain;
            RecipientInfoItem chainCertValue;
            EncapsulatedContentInfo encryptedData;
            ContentInfoChoice certContentInfo;
            ContentInfos authSafe;
            SignedDataFlagged macData;
            SignedDataHeader2 pfx;
            // The key kind picks the encoder. EC and EdDSA share EcToPrivateKeyInfo, which is
            // given whichever parameter export matches the key.
            if (key.IsRsa()) {
                privateKeyInfo = RsaToPrivateKeyInfo(key.ExportRsaPrivateParameters());
            } else if (key.IsDsa()) {
                privateKeyInfo = DsaToPrivateKeyInfo(key.ExportDsaPrivateParameters());
            } else if (key.IsEc() || key.IsEdDsa()) {
                privateKeyInfo = EcToPrivateKeyInfo(key.IsEc() ? key.ExportEcPrivateParameters() : key.ExportEdPrivateParameters());
            }
            // pbeParams carries the salt in its version field and the iteration count, 2000, in
            // its content field. PbeEncrypt is later called with those same fields read back, so
            // the parameters written into the bag always match the ones used to encrypt.
            pbeParams = new AlgorithmInfo();
            salt = CryptoUtil.GenerateRandomBytes(8);
            CryptoUtil.FillRandomBytes(salt);
            pbeParams.version.Contents = salt;
            pbeParams.content.Value = 2000;
            shroudedKey = new DataParams();
            // 1.2.840.113549.1.12.1.3 is the PKCS#12 SHA-1 and three-key triple-DES CBC scheme.
            // PbeEncrypt maps it to a 192-bit key and the tripledes cipher.
            shroudedKey.SignatureAlgorithm.Algorithm.ObjectId = "1.2.840.113549.1.12.1.3";
            shroudedKey.SignatureAlgorithm.Parameters = pbeParams;
            // The OID passed here must be the one written just above, because PbeEncrypt picks the
            // key length and the cipher from it.
            shroudedKey.Digest.Contents = PbeEncrypt(privateKeyInfo.GetEncoded(), "1.2.840.113549.1.12.1.3", pbeParams.version.Contents, pbeParams.content.Value, password);
            localKeyId = new AttributeItem();
            // This is the PKCS#9 localKeyID attribute. The same AttributeItem is attached to the
            // key bag and to the end-entity certificate bag, which pairs the key with its
            // certificate when the file is read.
            localKeyId.Version.ObjectId = "1.2.840.113549.1.9.21";
            localKeyIdValue = new Asn1OctetString();
            localKeyIdValue.Contents = TextUtil.kQ(16777216);
            localKeyId.Attributes.AddChild(localKeyIdValue);
            friendlyNameAttribute = new AttributeItem();
            // This is the PKCS#9 friendlyName attribute. Its value is 18 digits from
            // Random.Next(0, 9); the upper bound is exclusive, so each digit is in the range 0 to
            // 8.
            friendlyNameAttribute.Version.ObjectId = "1.2.840.113549.1.9.20";
            friendlyName = "";
            random = new Random();
            for (index = 0; index < 18; index++) {
                friendlyName = (friendlyName + random.Next(0, 9));
            }
            friendlyNameValue = new Asn1Object();
            // Universal tag 30 is BMPString, so the name text is encoded as UTF-16 big-endian on
            // the next line.
            friendlyNameValue.SetTag(30);
            friendlyNameValue.Contents = TextUtil.nt(friendlyName, "UTF-16BE");
            friendlyNameAttribute.Attributes.AddChild(friendlyNameValue);
            keyBag = new EncryptedContentInfo();
            // This is the PKCS#12 pkcs8ShroudedKeyBag type. The bag holds the encrypted key
            // together with the localKeyID and friendlyName attributes.
            keyBag.contentTypeOid.ObjectId = "1.2.840.113549.1.12.10.1.2";
            keyBag.contentData.Inner = shroudedKey;
            keyBag.attributes.AddChild(localKeyId);
            keyBag.attributes.AddChild(friendlyNameAttribute);
            keySafeContents = new SafeContents();
            keySafeContents.AddChild(keyBag);
            keyData = new StreamingOctetString();
            // The key SafeContents is encoded here, which fixes its bytes, including the current
            // salt. The salt array is refilled later for the certificates, and that refill must
            // come after this encoding.
            keyData.Contents = keySafeContents.GetEncoded();
            keyContentInfo = new ContentInfoChoice();
            // The key goes into plain data content rather than encrypted data, because the key
            // inside the bag is already shrouded.
            keyContentInfo.ContentType.ObjectId = "1.2.840.113549.1.7.1";
            keyContentInfo.ContentTagged.Inner = keyData;
            certValue = new RecipientInfoItem();
            certValue.Contents = certificate.GetEncoded();
            certSafeContents = new SafeContents();
            // Only the end-entity certificate bag gets the shared localKeyID. Chain certificates
            // are added below with no attribute.
            AddCertBag(certSafeContents, localKeyId, certValue);
            // chainSource is optional. When it is given, each certificate from GetChain becomes
            // its own certificate bag, in GetChain's order, after the end-entity bag.
            if (chainSource != null) {
                chain = chainSource.GetChain();
                for (index = 0; index < chain.Length; index++) {
                    chainCertValue = new RecipientInfoItem();
                    chainCertValue.Contents = chain[index].GetRawCertificate();
                    AddCertBag(certSafeContents, null, chainCertValue);
                }
            }
            // The salt array is refilled in place for the certificate encryption. pbeParams is the
            // same object already used for the key, so this step is safe only because the key bag
            // was encoded into keyData earlier.
            CryptoUtil.FillRandomBytes(salt);
            pbeParams.version.Contents = salt;
            encryptedData = new EncapsulatedContentInfo();
            encryptedData.Version.Value = 0;
            encryptedData.Content.Identifier.ObjectId = "1.2.840.113549.1.7.1";
            // 1.2.840.113549.1.12.1.6 is the SHA-1 and 40-bit RC2-CBC scheme. PbeEncrypt gives it
            // a 40-bit key and refuses it in FIPS mode.
            encryptedData.Content.HashAlgorithm.Algorithm.ObjectId = "1.2.840.113549.1.12.1.6";
            encryptedData.Content.HashAlgorithm.Parameters = pbeParams;
            encryptedData.Content.ContextTag.Contents = PbeEncrypt(certSafeContents.GetEncoded(), "1.2.840.113549.1.12.1.6", pbeParams.version.Contents, pbeParams.content.Value, password);
            certContentInfo = new ContentInfoChoice();
            // This is the PKCS#7 encryptedData content type that wraps the encrypted certificate
            // SafeContents.
            certContentInfo.ContentType.ObjectId = "1.2.840.113549.1.7.6";
            certContentInfo.ContentTagged.Inner = encryptedData;
            // Order matters: the key content is added first and the certificate content second,
            // and the MAC below covers exactly this encoding.
            authSafe = new ContentInfos();
            authSafe.AddChild(keyContentInfo);
            authSafe.AddChild(certContentInfo);
            macData = new SignedDataFlagged();
            // SHA-1 (1.3.14.3.2.26) is written with its parameters field switched off; it names
            // the digest behind ComputeMac's HMAC-SHA1.
            macData.DigestInfo.DigestAlgorithm.Algorithm.ObjectId = "1.3.14.3.2.26";
            macData.DigestInfo.DigestAlgorithm.Parameters.SetEnabled(false);
            // The MAC gets a new 20-byte salt array. pbeParams still points to the earlier array,
            // so the certificate encryption parameters are unchanged.
            salt = new byte[20];
            CryptoUtil.FillRandomBytes(salt);
            macData.Payload.Contents = salt;
            // authSafe is encoded once for the MAC and again for the PFX content. Both encodings
            // must be identical byte for byte, or readers will reject the MAC.
            macData.DigestInfo.Digest.Contents = ComputeMac(authSafe.GetEncoded(), salt, password);
            macData.Flag.SetEnabled(false);
            pfx = new SignedDataHeader2();
            // Version 3 is the PFX version. The authSafe bytes sit in a data content info, and
            // macData fills the slot named UnprotectedAttributes.
            pfx.Version.Value = 3;
            pfx.ContentInfo.ContentType.ObjectId = "1.2.840.113549.1.7.1";
            pfx.ContentInfo.ContentTagged.Inner = new Asn1OctetString(authSafe.GetEncoded());
            pfx.UnprotectedAttributes = macData;
            return pfx.GetEncoded();
        }

        /// <summary>
        /// Builds an X.509 v3 certificate for key's public key. With a null issuer it is
        /// self-signed and its issuer name is parsed from subject. Otherwise it takes the issuer's
        /// subject name and is signed with the issuer's private key. notBefore is now in UTC
        /// shifted by startDays, and notAfter is validDays after that. The returned object is not
        /// yet encoded.
        /// </summary>
        public static SignedDataContent CreateSignedCertificate(KeyStoreContainer key, string subject, int serialNumber, int startDays, int validDays, CertificateRecord issuer, ObjectList extensions, string hashAlgorithm)
              {
            string signatureOid = "";
            // The signature OID follows the signer's key type: the issuer's when one is given,
            // else the key's own. Code 1 uses hashAlgorithm through SignatureOidFromName, 2 a
            // fixed DSA-with-SHA1 OID, 3 the key's curve code, and 4 the key's Ed parameters. Any
            // other code leaves the OID empty.
            int keyType = issuer == null ? key.KeyType : issuer.GetKeyAlgorithm();
            if (keyType == 1) {
                signatureOid = SignatureOidFromName(hashAlgorithm);
            } else if (keyType == 2) {
                signatureOid = "1.2.840.10040.4.3";
            } else if (keyType == 3) {
                signatureOid = EcdsaOidFromCode(key.EcParameters.AlgorithmId);
            } else if (keyType == 4) {
                signatureOid = key.EdParameters.GetAlgorithmOid();
            }
            VersionInteger version = new VersionInteger();
            // Version value 2 means X.509 v3, since versions are counted from 0. v3 is what allows
            // the extensions that may follow.
            version.Value = 2;
            SignedDataContent certificate = new SignedDataContent();
            certificate.CertificateInfo.Version.Inner = version;
            certificate.CertificateInfo.RawSerial.Contents = new BigNumber(1, TextUtil.kQ(serialNumber)).F();
            // For an issued certificate, the issuer name is copied as the raw encoded subject from
            // the issuer's decoded certificate. That keeps the bytes identical to the issuer's own
            // subject, so name matching along the chain works.
            if (issuer == null) {
                certificate.CertificateInfo.IssuerName.Elements = ParseDistinguishedName(subject);
            } else {
                SignedDataContent issuerCertificate = new SignedDataContent();
                issuerCertificate.DecodeFully(issuer.GetRawCertificate());
                certificate.CertificateInfo.IssuerName.RawContent = issuerCertificate.CertificateInfo.SubjectName.RawContent;
            }
            // FormatAsn1Time returns the time text and writes the ASN.1 time tag it chose into
            // this one-element array, which acts as an out parameter. The array is reused for
            // notAfter, so each Tag must be copied right after its own call.
            int[] timeTag = new int[1];
            certificate.CertificateInfo.ValidityPeriod.NameComponent.Text = FormatAsn1Time(DateTime.UtcNow.AddDays(startDays), timeTag);
            certificate.CertificateInfo.ValidityPeriod.NameComponent.Tag = timeTag[0];
            // notAfter equals now plus startDays plus validDays. For example, startDays -1 and
            // validDays 365 give a period from yesterday until 364 days from now.
            certificate.CertificateInfo.ValidityPeriod.ValueComponent.Text = FormatAsn1Time(DateTime.UtcNow.AddDays(startDays).AddDays(validDays),
                  timeTag);
            certificate.CertificateInfo.ValidityPeriod.ValueComponent.Tag = timeTag[0];
            // The subject is parsed again from the same string. A self-signed certificate
            // therefore gets identical issuer and subject names.
            certificate.CertificateInfo.SubjectName.Elements = ParseDistinguishedName(subject);
            byte[] signature = null;
            // The public key always comes from key, even when an issuer signs. The OID set on the
            // next line is the inner copy; each signing branch sets the outer copy to the same
            // value.
            certificate.CertificateInfo.PublicKeyInfo = CreatePublicKey(key);
            certificate.CertificateInfo.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
            // Each attachment supplies one extension: its name is the extension OID and its data
            // is the extnValue. IsInline marks it critical with BOOLEAN TRUE (0xFF). Non-critical
            // entries leave the field out entirely, as DER requires for a DEFAULT FALSE value.
            if (extensions != null && extensions.Y() > 0) {
                certificate.CertificateInfo.Extensions.Enabled = true;
                Extensions extensionList = new Extensions();
                for (int index = 0; index < extensions.Y(); index++) {
                    Attachment attachment = (Attachment)extensions.e(index);
                    string extensionOid = attachment.GetName();
                    Extension extension = new Extension();
                    extension.ExtnId.ObjectId = extensionOid;
                    extension.ExtnValue.Contents = attachment.GetData();
                    if (attachment.IsInline()) {
                        extension.Critical.Enabled = true;
                        extension.Critical.Contents = new byte[] { (byte)255 };
                    } else {
                        extension.Critical.Enabled = false;
                    }
                    extensionList.AddChild(extension);
                }
                certificate.CertificateInfo.Extensions.Contents = extensionList.GetEncoded();
            }
            // Signing has to come after every CertificateInfo field is set, because the signature
            // covers the encoding taken at that moment.
            if (issuer != null) {
                if (issuer.GetKeyAlgorithm() == 1) {
                    certificate.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
                    RSAParameters rsaParameters = (RSAParameters)ExtractRsaKey(issuer);
                    signature = CryptoUtil.SignData((object)rsaParameters, certificate.CertificateInfo.GetEncoded(), HashAlgorithmFromOid(signatureOid));
                } else if (issuer.GetKeyAlgorithm() == 2) {
                    certificate.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
                    DSAParameters dsaParameters = (DSAParameters)ExtractDsaKey(issuer);
                    // DSA signs with SHA-1 and returns r followed by s. Here each half is taken as
                    // exactly 20 bytes, which suits a 160-bit Q. The halves go into RsaPublicKey's
                    // two INTEGER fields to form a SEQUENCE of r and s. A zero byte is added in
                    // front of a half whose top bit is set, so it stays positive.
                    byte[] dsaSignatureBytes = CryptoUtil.SignData((object)dsaParameters, certificate.CertificateInfo.GetEncoded(), "SHA1");
                    RsaPublicKey dsaSignature = new RsaPublicKey();
                    dsaSignature.Modulus.Contents = PrependZeroIfNegative(TextUtil.Y(dsaSignatureBytes, 0, 20));
                    dsaSignature.PublicExponent.Contents = PrependZeroIfNegative(TextUtil.Y(dsaSignatureBytes, 20, 20));
                    signature = dsaSignature.GetEncoded();
                } else if (issuer.GetKeyAlgorithm() == 3) {
                    // Only RSA and DSA issuers can sign here; ECDSA and EdDSA issuers are rejected
                    // with an error.
                    throw new ErrorCodeException("ECDSA issuing certificates are not supported.");
                } else if (issuer.GetKeyAlgorithm() == 4) {
                    throw new ErrorCodeException("EdDSA issuing certificates are not supported.");
                }
            } else if (key.IsRsa()) {
                certificate.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
                signature = CryptoUtil.SignData((object)key.ExportRsaPrivateParameters(), certificate.CertificateInfo.GetEncoded(), HashAlgorithmFromOid(signatureOid));
            } else if (key.IsDsa()) {
                certificate.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
                byte[] dsaSignatureBytes = CryptoUtil.SignData((object)key.ExportDsaPrivateParameters(), certificate.CertificateInfo.GetEncoded(), "SHA1");
                RsaPublicKey dsaSignature = new RsaPublicKey();
                // Here the halves are sized from the signature length instead of a fixed 20. A
                // 40-byte output splits 20 and 20; a 64-byte output splits 32 and 32.
                dsaSignature.Modulus.Contents = PrependZeroIfNegative(TextUtil.Y(dsaSignatureBytes, 0, dsaSignatureBytes.Length / 2));
                dsaSignature.PublicExponent.Contents = PrependZeroIfNegative(TextUtil.Y(dsaSignatureBytes, dsaSignatureBytes.Length / 2, dsaSignatureBytes.Length / 2));
                signature = dsaSignature.GetEncoded();
            } else if (key.IsEc()) {
                certificate.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
                byte[] ecSignatureBytes = CryptoUtil.SignData((object)key.ExportEcPrivateParameters(), certificate.CertificateInfo.GetEncoded(), EcdsaHashFromOid(signatureOid));
                EcdsaSignatureValue ecSignature = new EcdsaSignatureValue();
                // The ECDSA output is r followed by s in equal halves. Each half is normalised for
                // an INTEGER field of the SEQUENCE of r and s that is encoded below.
                ecSignature.SignatureR.Contents = CryptoUtil.NormalizeDerInteger(TextUtil.Y(ecSignatureBytes, 0, ecSignatureBytes.Length / 2));
                ecSignature.SignatureS.Contents = CryptoUtil.NormalizeDerInteger(TextUtil.Y(ecSignatureBytes, ecSignatureBytes.Length / 2, ecSignatureBytes.Length / 2));
                signature = ecSignature.GetEncoded();
            } else if (key.IsEdDsa()) {
                certificate.SignatureAlgorithm.Algorithm.ObjectId = signatureOid;
                // EdDSA algorithm identifiers carry no parameters. Both the outer and inner copies
                // drop them before the inner part is encoded and signed, and the raw signature is
                // used without a hash name.
                certificate.SignatureAlgorithm.Parameters.SetEnabled(false);
                certificate.CertificateInfo.SignatureAlgorithm.Parameters.SetEnabled(false);
                signature = CryptoUtil.SignData((object)key.ExportEdPrivateParameters(), certificate.CertificateInfo.GetEncoded(), null);
            }
            // The signature is stored as BIT STRING contents. The first byte is the unused-bits
            // count, left at 0. For example, a 256-byte RSA signature becomes 257 content bytes.
            byte[] signatureBits = new byte[signature.Length + 1];
            ArrayCopier.Y(signature, 0, signatureBits, 1, signature.Length);
            certificate.SignatureValue.Contents = signatureBits;
            return certificate;
        }

        /// <summary>
        /// Decodes a DER certificate, wraps issuerData in a CertificateRecord, and checks the
        /// certificate's signature against that issuer's public key.
        /// </summary>
        public static bool VerifyCertificateBytes(byte[] certificateData, byte[] issuerData) {
            CertificateChoice certificate = new CertificateChoice();
            certificate.DecodeFully(certificateData);
            return VerifySignedCertificate(certificate.SignedDataChoice, new CertificateRecord(issuerData));
        }

        /// <summary>
        /// Verification runs over CertificateInfo as re-encoded here. It can succeed only if that
        /// encoding reproduces the bytes that were signed.
        /// </summary>
        public static bool VerifySignedCertificate(SignedDataContent certificate, CertificateRecord issuer) {
            return VerifySignature(certificate.SignatureValue.Contents, certificate.CertificateInfo.GetEncoded(), certificate.SignatureAlgorithm.Algorithm.ObjectId, issuer);
        }

        /// <summary>
        /// signature is the BIT STRING contents, so every branch skips its leading unused-bits
        /// byte. The key comes from certificate, chosen by its key algorithm code from 1 to 4; any
        /// other code returns false.
        /// </summary>
        public static bool VerifySignature(byte[] signature, byte[] data, string signatureOid, CertificateRecord certificate) {
            RSAParameters rsaParameters;
            DSAParameters dsaParameters;
            RsaPublicKey dsaSignature;
            byte[] dsaSignatureBytes;
            CurveKeyPair curveKey;
            ByteBuffer signatureBytes;
            if (certificate.GetKeyAlgorithm() == 1) {
                rsaParameters = (RSAParameters)ExtractRsaKey(certificate);
                // RSA takes the bytes after the unused-bits byte, signature.Length - 1 of them
                // starting at offset 1, and gets the hash from the OID.
                return CryptoUtil.VerifyData((object)rsaParameters, new ByteBuffer(signature, 1, signature.Length - 1).U(), data, HashAlgorithmFromOid(signatureOid));
            } else if (certificate.GetKeyAlgorithm() == 2) {
                dsaParameters = (DSAParameters)ExtractDsaKey(certificate);
                dsaSignature = new RsaPublicKey();
                // DSA decodes the SEQUENCE of r and s from offset 1 into RsaPublicKey's two
                // integers. Each is then padded or trimmed to Q's length to rebuild the fixed
                // r-then-s layout. With a 20-byte Q the buffer is 40 bytes. As in signing, the
                // hash is SHA-1.
                dsaSignature.Decode(signature, 1);
                dsaSignatureBytes = new byte[dsaParameters.Q.Length * 2];
                ArrayCopier.Y(ToFixedLength(dsaSignature.Modulus.Contents, dsaParameters.Q.Length), 0, dsaSignatureBytes, 0, dsaParameters.Q.Length);
                ArrayCopier.Y(ToFixedLength(dsaSignature.PublicExponent.Contents, dsaParameters.Q.Length), 0, dsaSignatureBytes, dsaParameters.Q.Length, dsaParameters.Q.Length);
                return CryptoUtil.VerifyData((object)dsaParameters, dsaSignatureBytes, data, "SHA1");
            } else if (certificate.GetKeyAlgorithm() == 3) {
                curveKey = (CurveKeyPair)ExtractEcdsaKey(certificate);
                signatureBytes = new ByteBuffer(signature, 1, signature.Length - 1);
                // For ECDSA the bytes after the unused-bits byte are handed over unchanged, with
                // the hash taken from the ECDSA signature OID.
                return CryptoUtil.VerifyData((object)curveKey, signatureBytes.U(), data, EcdsaHashFromOid(signatureOid));
            } else if (certificate.GetKeyAlgorithm() == 4) {
                curveKey = (CurveKeyPair)ExtractEdKey(certificate);
                signatureBytes = new ByteBuffer(signature, 1, signature.Length - 1);
                // For EdDSA no hash name is passed, matching the signing side.
                return CryptoUtil.VerifyData((object)curveKey, signatureBytes.U(), data, null);
            }
            return false;
        }

        /// <summary>
        /// Maps RSA signature OIDs, plus 1.3.14.3.2.29, to hash names for CryptoUtil. For the RSA
        /// OIDs it is the inverse of SignatureOidFromName. Any other OID, ECDSA ones included,
        /// throws CryptographicException.
        /// </summary>
        private static string HashAlgorithmFromOid(string oid) {
            if (oid.Equals("1.2.840.113549.1.1.2")) {
                return "MD2";
            }
            if (oid.Equals("1.2.840.113549.1.1.4")) {
                return "MD5";
            }
            if (oid.Equals("1.2.840.113549.1.1.5")
                      || oid.Equals("1.3.14.3.2.29")) {
                return "SHA1";
            }
            if (oid.Equals("1.2.840.113549.1.1.11")) {
                return "SHA256";
            }
            if (oid.Equals("1.2.840.113549.1.1.12")) {
                return "SHA384";
            }
            if (oid.Equals("1.2.840.113549.1.1.13")) {
                return "SHA512";
            }
            if (oid.Equals("1.2.840.113549.1.1.14")) {
                return "SHA224";
            }
            throw new CryptographicException("Unsupported hash.");
        }

        /// <summary>
        /// Maps the ecdsa-with-SHA1 and ecdsa-with-SHA2 OIDs to hash names; any other OID throws.
        /// </summary>
        private static string EcdsaHashFromOid(string oid) {
            if (oid.Equals("1.2.840.10045.4.1")) {
                return "SHA1";
            }
            if (oid.Equals("1.2.840.10045.4.3.2")) {
                return "SHA256";
            }
            if (oid.Equals("1.2.840.10045.4.3.3")) {
                return "SHA384";
            }
            if (oid.Equals("1.2.840.10045.4.3.4")) {
                return "SHA512";
            }
            if (oid.Equals("1.2.840.10045.4.3.1")) {
                return "SHA224";
            }
            throw new CryptographicException("Unsupported hash.");
        }

        /// <summary>
        /// Curve codes 0, 7, 8, 9 and 10 select ecdsa-with-SHA256, 1 selects SHA384 and 2 selects
        /// SHA512. Any other code throws, so CreateSignedCertificate fails before it builds
        /// anything.
        /// </summary>
        private static string EcdsaOidFromCode(int curveCode) {
            if (curveCode == 0 || curveCode == 10 || curveCode == 9 || curveCode == 8 || curveCode == 7)
                  {
                return "1.2.840.10045.4.3.2";
            }
            if (curveCode == 1) {
                return "1.2.840.10045.4.3.3";
            }
            if (curveCode == 2) {
                return "1.2.840.10045.4.3.4";
            }
            throw new CryptographicException("Unsupported algorithm.");
        }

        /// <summary>
        /// Matches substrings after invariant upper-casing, in a fixed order where the first hit
        /// wins. For example, "rsa-sha-256" gives 1.2.840.113549.1.1.11. A null or empty name gives
        /// SHA1-with-RSA. A name with no match is returned unchanged and treated as an OID, so an
        /// unknown name like "SHA3" later makes HashAlgorithmFromOid throw.
        /// </summary>
        public static string SignatureOidFromName(string name) {
            if (name == null || name.Length <= 0) {
                return "1.2.840.113549.1.1.5";
            }
            string upperName = name.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            if (upperName.IndexOf("MD2", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.2";
            }
            if (upperName.IndexOf("MD5", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.4";
            }
            if (upperName.IndexOf("SHA1", System.StringComparison.Ordinal) >= 0 ||
                  upperName.IndexOf("SHA-1", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.5";
            }
            if (upperName.IndexOf("SHA256", System.StringComparison.Ordinal) >= 0 ||
                  upperName.IndexOf("SHA-256", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.11";
            }
            if (upperName.IndexOf("SHA384", System.StringComparison.Ordinal) >= 0 ||
                  upperName.IndexOf("SHA-384", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.12";
            }
            if (upperName.IndexOf("SHA512", System.StringComparison.Ordinal) >= 0 ||
                  upperName.IndexOf("SHA-512", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.13";
            }
            if (upperName.IndexOf("SHA224", System.StringComparison.Ordinal) >= 0 ||
                  upperName.IndexOf("SHA-224", System.StringComparison.Ordinal) >= 0) {
                return "1.2.840.113549.1.1.14";
            }
            return name;
        }

        /// <summary>
        /// Encrypts under the PKCS#12 password scheme named by algorithmOid, which sets the key
        /// size and the cipher. The values are 128 or 40 bits for the RC4 schemes, 192 or 128 for
        /// triple-DES, and 128 or 40 for RC2. The deriver gets the salt, "SHA1" and the password.
        /// Then keyBits / 8 key bytes and 8 IV bytes are requested with the same iteration count.
        /// An unknown OID returns the empty-bytes constant.
        /// </summary>
        private static byte[] PbeEncrypt(byte[] data, string algorithmOid, byte[] salt, int iterations, string password) {
            int keyBits = 40;
            if (algorithmOid.Equals("1.2.840.113549.1.12.1.1")) {
                keyBits = 128;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.2")) {
                keyBits = 40;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3")) {
                keyBits = 192;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.4")) {
                keyBits = 128;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5")) {
                keyBits = 128;
            } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.6")) {
                keyBits = 40;
            }
            PbkdfDeriver deriver = new PbkdfDeriver();
            deriver.V(salt);
            deriver.M("SHA1");
            deriver.u(password);
            try {
                byte[] key, iv;
                System.Security.Cryptography.SymmetricAlgorithm cipher;
                System.Security.Cryptography.ICryptoTransform transform;
                key = deriver.w(iterations, keyBits / 8);
                iv = deriver.U(iterations, 8);
                // The RC4 schemes use no IV. In FIPS mode RC4, and RC2 further down, are refused
                // before anything is encrypted.
                if (algorithmOid.Equals("1.2.840.113549.1.12.1.1")
                      || algorithmOid.Equals("1.2.840.113549.1.12.1.2")) {
                    if (SecurityProviderBase.UseFipsCompliantApi)
                        throw new ErrorCodeException(271, "Cannot open certificate store: RC4 is not supported in FIPS compliance mode.");
                    return Rc4Unsupported.Encrypt(data, key);
                } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3")
                      || algorithmOid.Equals("1.2.840.113549.1.12.1.4")) {
                    cipher = CryptoUtil.CreateSymmetricAlgorithm("tripledes");
                    CryptoUtil.SetCipherMode(cipher, CipherMode.CBC);
                    CryptoUtil.SetPaddingMode(cipher, PaddingMode.PKCS7);
                    transform = cipher.CreateEncryptor(key, iv);
                    // CBC with PKCS7 padding always adds 1 to 8 bytes, up to the next 8-byte
                    // block. For example, 100 bytes become 104, and 96 bytes also become 104.
                    return transform.TransformFinalBlock(data, 0, data.Length);
                } else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5")
                      || algorithmOid.Equals("1.2.840.113549.1.12.1.6")) {
                    if (SecurityProviderBase.UseFipsCompliantApi)
                        throw new ErrorCodeException(271, "Cannot open certificate store: RC2 is not supported in FIPS compliance mode.");
                    // RC2 also receives the effective key bits, which is 40 for the certificate
                    // scheme CreatePfx uses.
                    return Rc2Encryptor.Encrypt(data, key, iv, keyBits);
                }
                return SecurityProviderBase.EmptyBytes;
            } catch (ErrorCodeException error) {
                throw new ErrorCodeException(271, error.GetDescription());
            } catch (System.Exception) {
                throw new ErrorCodeException(271, "Cannot open certificate store: The specified password is not correct.");
            }
        }

        /// <summary>
        /// Fits a big-endian unsigned integer into exactly length bytes. Leading zeros are skipped
        /// first; if the value is still too long, only its last length bytes are kept, and if short
        /// it is left-padded with zeros. For example, 00 8F 12 with length 4 gives 00 00 8F 12, and
        /// with length 1 gives 12.
        /// </summary>
        private static byte[] ToFixedLength(byte[] value, int length) {
            int start = 0;
            while (start < value.Length && value[start] == 0) start++;
            int count = value.Length - start;
            if (count > length) {
                start = value.Length - length;
                count = length;
            }
            byte[] result = new byte[length];
            ArrayCopier.Y(value, start, result, length - count, count);
            return result;
        }

        /// <summary>
        /// A leading byte of 0x80 or more would make a DER INTEGER negative, so one zero byte is
        /// added in front. For example, 9A 01 becomes 00 9A 01, while 7F 01 is returned as is. An
        /// empty array throws on value[0].
        /// </summary>
        private static byte[] PrependZeroIfNegative(byte[] value) {
            if (value[0] >= 128) {
                byte[] padded = new byte[value.Length + 1];
                ArrayCopier.Y(value, 0, padded, 1, value.Length);
                return padded;
            } else {
                return value;
            }
        }

        /// <summary>
        /// Wraps DER certificate bytes as an x509Certificate certBag inside a SafeBag of the
        /// certBag type, then appends it to bags. attribute is attached only when it is not null.
        /// </summary>
        private static void AddCertBag(SafeContents bags, AttributeItem attribute, RecipientInfoItem certificateValue) {
            EnvelopedDataInfo certBag = new EnvelopedDataInfo();
            certBag.contentOid.ObjectId = "1.2.840.113549.1.9.22.1";
            certBag.parameters.Inner = certificateValue;
            EncryptedContentInfo safeBag = new EncryptedContentInfo();
            safeBag.contentTypeOid.ObjectId = "1.2.840.113549.1.12.10.1.3";
            safeBag.contentData.Inner = certBag;
            if (attribute != null) {
                safeBag.attributes.AddChild(attribute);
            }
            bags.AddChild(safeBag);
        }

        /// <summary>
        /// Computes HMAC-SHA1 over data with a key from a deriver given salt, "SHA1" and password.
        /// Any failure becomes ErrorCodeException 222, which differs from PbeEncrypt's code 271.
        /// </summary>
        private static byte[] ComputeMac(byte[] data, byte[] salt, string password) {
            PbkdfDeriver deriver = new PbkdfDeriver();
            deriver.V(salt);
            deriver.M("SHA1");
            deriver.u(password);
            try {
                byte[] macKey = deriver.t(1, 20);
                System.Security.Cryptography.KeyedHashAlgorithm hmac = CryptoUtil.CreateKeyedHashAlgorithm("HMACSHA1");
                CryptoUtil.SetHmacKey(hmac, macKey);
                return hmac.ComputeHash(data);
            } catch (System.Exception) {
                throw new ErrorCodeException(222, "The specified password is not correct.");
            }
        }

        /// <summary>
        /// Reads one name token and moves reader past it. A lone '=' or ',' is its own token. A
        /// double-quoted value runs through its closing quote, quotes kept. Otherwise the token
        /// runs up to, but not including, the next unescaped ',' or '=', or to the end. A backslash
        /// skips the next character, so a\,b stays one token. It returns null at the end of input
        /// or on an unclosed quote.
        /// </summary>
        private static string ReadDistinguishedNameValue(DistinguishedNameReader reader) {
            DistinguishedNameReader token = new DistinguishedNameReader();
            int index;
            reader.u();
            if (reader.X() == 0) return null;
            if (reader.NX(0) == '=' || reader.NX(0) == ',') {
                token.o(reader);
                token.L(0, 1);
                reader.U(1);
                return token.G();
            } else if (reader.NX(0) == '"') {
                for (index = 1; index < reader.X(); index++) {
                    if (reader.NX(index) == '\\') {
                        index++;
                    } else if (reader.NX(index) == '"') {
                        token.o(reader);
                        token.L(0, index + 1);
                        reader.U(index + 1);
                        return token.G();
                    }
                }
                return null;
            } else {
                for (index = 0; index < reader.X(); index++) {
                    if (reader.NX(index) == '\\') {
                        index++;
                    } else if (reader.NX(index) == ',' || reader.NX(index) == '=') {
                        token.o(reader);
                        token.L(0, index);
                        reader.U(index);
                        return token.G();
                    }
                }
                token.o(reader);
                reader.L();
                return token.G();
            }
        }

        /// <summary>
        /// Rewrites a name so that different spellings compare equal. Types are upper-cased, "OID."
        /// prefixes and known OIDs are swapped for map names, and S, EMAIL, EMAILADDRESS and TITLE
        /// become ST, E, E and T. Values starting with '#' are decoded. The pairs are then
        /// reordered and joined as TYPE=value with ','. Malformed input or any exception returns
        /// the input unchanged.
        /// </summary>
        public static string NormalizeDistinguishedName(string name) {
            string result = "";
            try {
                ObjectList types = new ObjectList();
                ObjectList values = new ObjectList();
                DistinguishedNameReader reader = new DistinguishedNameReader();
                reader.W(name);
                while (reader.X() > 0) {
                    string type = ReadDistinguishedNameValue(reader);
                    string value = ReadDistinguishedNameValue(reader);
                    // Each pair must read type, '=', value; a missing '=' returns the original
                    // name untouched.
                    if (value == null || !value.Equals("="))
                        return name;
                    value = ReadDistinguishedNameValue(reader);
                    // A type such as OID.1.2.3 loses its prefix only when the remainder passes
                    // IsValidOid.
                    if (type.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith(
                        "OID.", System.StringComparison.Ordinal) &&
                        IsValidOid(TextUtil.X(type, 4))) {
                        type = TextUtil.X(type, 4);
                    }
                    if (IsValidOid(type) && OidNameMap.ContainsKey(type)) {
                        type = LookupOidName(type);
                    }
                    types.Add(type.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
                    values.Add(value);
                    // After a value only the end of input or ',' may follow; any other token
                    // returns the original name.
                    string separator = ReadDistinguishedNameValue(reader);
                    if (separator == null && reader.X() == 0) break;
                    if (!separator.Equals(",")) {
                        return name;
                    }
                }
                int index;
                for (index = 0; index < types.Y(); index++) {
                    if (((string)types.e(index)).Equals("S")) {
                        types.i("ST", index);
                    }
                    if (((string)types.e(index)).Equals("EMAIL")) {
                        types.i("E", index);
                    }
                    if (((string)types.e(index)).Equals("EMAILADDRESS")) {
                        types.i("E", index);
                    }
                    if (((string)types.e(index)).Equals("TITLE")) {
                        types.i("T", index);
                    }
                    // A value starting with '#' is decoded as one DER element with tag checking
                    // turned off, and DecodeAttributeValue converts it to text.
                    if (((string)values.e(index)).StartsWith("#", System.StringComparison.Ordinal)) {
                        string value = TextUtil.X((string)values.e(index), 1);
                        Asn1Object encodedValue = new Asn1Object();
                        encodedValue.SetCheckTagFlag(false);
                        encodedValue.DecodeFully(TextUtil.kr(value));
                        value = DecodeAttributeValue(encodedValue);
                        values.i(value, index);
                    }
                }
                // The nested loops work as a bubble pass from the end toward index. Neighbours are
                // swapped on their types, or on their values when the types tie. Types and values
                // swap together, so each value stays with its type and repeated types are kept.
                for (index = 0; index < types.Y(); index++) {
                    for (int inner = types.Y() - 1; inner > index; inner--) {
                        string previousType = (string)types.e(inner - 1);
                        string currentType = (string)types.e(inner);
                        string previousValue = (string)values.e(inner - 1);
                        string currentValue = (string)values.e(inner);
                        if (TextUtil.Z(previousType, currentType) > 0 || (TextUtil.Z(previousType, currentType) == 0 && TextUtil.Z(previousValue, currentValue) > 0)) {
                            types.i(currentType, inner - 1);
                            values.i(currentValue, inner - 1);
                            types.i(previousType, inner);
                            values.i(previousValue, inner);
                        }
                    }
                }
                // The output has no spaces around ',' or '='. Inputs that differ only in pair
                // order or type case therefore give the same string.
                for (index = 0; index < types.Y(); index++) {
                    if (result.Length > 0) result += ",";
                    result += types.e(index) + "=" + values.e(index);
                }
            } catch (System.Exception) {
                result = name;
            }
            return result;
        }

        /// <summary>
        /// A plain ordinal substring hit returns true without normalising. Otherwise both strings
        /// are normalised and checked again. After reordering, name's pairs must appear as one
        /// contiguous run within target's.
        /// </summary>
        public static bool ContainsDistinguishedName(string name, string target) {
            if (target.IndexOf(name, System.StringComparison.Ordinal) >= 0) {
                return true;
            }
            name = NormalizeDistinguishedName(name);
            target = NormalizeDistinguishedName(target);
            return target.IndexOf(name, System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Accepts only runs of digits separated by single dots, with at least one dot. For
        /// example, "1.2.3" passes, while "1", "1.", ".1", "1..2" and "1.a" fail. A null text
        /// throws.
        /// </summary>
        public static bool IsValidOid(string text) {
            int digits = 0;
            int dots = 0;
            for (int index = 0; index < text.Length; index++) {
                char ch = text[index];
                if (ch >= '0' && ch <= '9') {
                    digits++;
                } else if (ch == '.') {
                    if (digits == 0) return false;
                    digits = 0;
                    dots++;
                } else {
                    return false;
                }
            }
            return dots > 0 && digits > 0;
        }

        /// <summary>
        /// Maps known signature OIDs to display names, with both Ed OIDs giving "EdDSA". Any other
        /// OID falls through to OidToName.
        /// </summary>
        public static string OidToSignatureName(string oid) {
            if (oid.Equals("1.3.14.3.2.29"))
                return "sha1RSA";
            if (oid.Equals("1.2.840.113549.1.1.5"))
                return "RSA_SHA1RSA";
            if (oid.Equals("1.2.840.10040.4.3"))
                return "DATA_STRUCTURE";
            if (oid.Equals("1.2.840.113549.1.1.4"))
                return "RSA_MD5";
            if (oid.Equals("1.2.840.10045.4.1"))
                return "ECDSA_SHA1";
            if (oid.Equals("1.2.840.10045.4.3.1"))
                return "ECDSA_SHA224";
            if (oid.Equals("1.2.840.10045.4.3.2"))
                return "ECDSA_SHA256";
            if (oid.Equals("1.2.840.10045.4.3.3"))
                return "ECDSA_SHA384";
            if (oid.Equals("1.2.840.10045.4.3.4"))
                return "ECDSA_SHA512";
            if (oid.Equals("1.3.101.112")
                     || oid.Equals("1.3.101.113")) {
                return "EdDSA";
            }
            if (oid.Equals("1.2.840.113549.1.1.10")) {
                return "RSASSA_PSS";
            }
            return OidToName(oid);
        }
    }
}
