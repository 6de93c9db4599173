/*
 * Loads PKCS#12 files, PKCS#7 certificate bundles and BCFKS key stores from bytes, and reports the
 * certificate and key of a selected entry. Pkcs12Store.LoadWithPassword passes the input and the
 * store itself to AsnKeyEncoder.ParseInput, and AddEntry and AddKey append StoreEntry records.
 * SafeBagLoader and BcfksKeyStore decode the ASN.1 layout, decrypt the password-protected parts,
 * store private keys as PEM text and take the first certificate as PrimaryCertificate.
 * SelectEntryBySubject then picks an entry, or a certificate inside a single bag, for the getters
 * to report. When no valid entry has been chosen, GetSelectedEntry falls back to the first entry.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Asn1Codec {
  partial class AsnKeyEncoder {
    /// <summary>
    /// Finds a candidate that chains to the certificate, comparing formatted distinguished names.
    /// With searchIssued set it looks for a certificate this one issued, where the candidate's
    /// issuer equals this subject. Otherwise it looks for this certificate's issuer, where the
    /// candidate's subject equals this issuer. The first match is removed from candidates, so
    /// repeated calls never return the same certificate twice. Null means no match.
    /// </summary>
    private static CertificateChoice FindMatchingEntry(CertificateChoice certificate, ObjectList candidates, bool searchIssued) {
      string issuer = FormatDistinguishedName(certificate.SignedDataChoice.CertificateInfo.IssuerName.Elements);
      string subject = FormatDistinguishedName(certificate.SignedDataChoice.CertificateInfo.SubjectName.Elements);
      int index;
      if (searchIssued) {
        for (index = 0; index < candidates.GetCount(); index++) {
          CertificateChoice candidate = (CertificateChoice)candidates.GetAt(index); 
          string candidateIssuer = FormatDistinguishedName(candidate.SignedDataChoice.CertificateInfo.IssuerName.Elements);
          if (subject.Equals(candidateIssuer)) {
            // Deleting and then returning at once keeps the loop from running over the shifted
            // list.
            candidates.DeleteAt(index); return candidate;
          }
        }
      }
      else {
        for (index = 0; index < candidates.GetCount(); index++) {
          CertificateChoice candidate = (CertificateChoice)candidates.GetAt(index); 
          string candidateSubject = FormatDistinguishedName(candidate.SignedDataChoice.CertificateInfo.SubjectName.Elements);
          if (issuer.Equals(candidateSubject)) {
            candidates.DeleteAt(index); return candidate;
          }
        }
      }
      return null;
    }
  }
  /// <summary>
  /// Holds the entries loaded from one input, together with the raw bytes, the source file name and
  /// the chosen entry index. An index of -1 means the first entry is used.
  /// </summary>
  class Pkcs12Store {
    ObjectList entries = new ObjectList();
    string selectedSubject = "";
    byte[] storeData = SecurityProviderBase.EmptyBytes;
    string fileName = "";
    DistinguishedNameReader nameReader = new DistinguishedNameReader();
    int selectedIndex = -1;
    /// <summary>
    /// Stays -1 until LoadWithPassword copies the count reported by ParseInput.
    /// </summary>
    int iterationCount = -1;
    private StoreEntry GetSelectedEntry() {
      // Any index outside 0..count-1 falls back to entry 0, and an empty store gives null. For
      // example, selectedIndex -1 with three entries returns entry 0, and selectedIndex 5 with
      // three entries also returns entry 0.
      return ((selectedIndex < 0) || (selectedIndex >= entries.GetCount())) ? (entries.GetCount() > 0 ? (StoreEntry)entries.GetAt(0) : null) : (StoreEntry)entries.GetAt(selectedIndex);
    }
    /// <summary>
    /// The fields are checked in a fixed order. For a bag, the result is the bag's
    /// PrimaryCertificate, which SelectEntryBySubject can change.
    /// </summary>
    public CertificateWrapper GetCertificate() {
      StoreEntry entry = GetSelectedEntry();
      if (entry == null)
        return null;
      if (entry.SafeBag != null)
        return entry.SafeBag.PrimaryCertificate;
      if (entry.EnvelopeBag != null)
        return entry.EnvelopeBag.PrimaryCertificate;
      if (entry.SecretKey != null)
        return entry.SecretKey.Certificate;
      if (entry.BcfksBag != null)
        return entry.BcfksBag.PrimaryCertificate;
      return entry.Certificate;
    }
    /// <summary>
    /// The index is reset before the early return, so a null, empty or "*" subject, or an empty
    /// store, leaves the first entry selected.
    /// </summary>
    public void SelectEntryBySubject(string subject) {
      selectedIndex = -1;
      selectedSubject = subject;
      if ((subject == null) || (subject.Length == 0) || subject.Equals("*") || (entries.GetCount() == 0))
        return;
      // With a single entry, selection happens inside that entry's bag. The bag's
      // PrimaryCertificate is swapped and selectedIndex stays -1.
      if (entries.GetCount() == 1) {
        if (((StoreEntry)entries.GetAt(0)).SafeBag != null) {
          SafeBagLoader bag = ((StoreEntry)entries.GetAt(0)).SafeBag;
          // A negative index from the lookup is treated as no match.
          int index = AsnKeyEncoder.FindMatchingEntry(bag.certificates, subject);
          if (index >= 0) {
            bag.PrimaryCertificate = new CertificateWrapper((CertificateChoice)bag.certificates.GetAt(index));
            // localKeyIds runs in step with certificates, and GetMappedValue turns the
            // certificate's local key ID into the matching private key text, if there is one.
            if(!TextUtil.IsEmpty((string)bag.localKeyIds.GetAt(index)))
              AsnKeyEncoder.ImportKeyText(bag.PrimaryKey, bag.GetMappedValue((string)bag.localKeyIds.GetAt(index)));
          }
          else
            throw new ErrorCodeException(271, "No certificate in the store matches the given subject.");
        }
        // A PKCS#7 bundle has no private keys, so only the certificate is replaced.
        if (((StoreEntry)entries.GetAt(0)).EnvelopeBag != null) {
          Pkcs7Bag envelope = ((StoreEntry)entries.GetAt(0)).EnvelopeBag;
          int index = AsnKeyEncoder.FindMatchingEntry(envelope.certificates, subject);
          if (index >= 0)
            envelope.PrimaryCertificate = new CertificateWrapper((CertificateChoice)envelope.certificates.GetAt(index));
          else
            throw new ErrorCodeException(271, "No certificate in the store matches the given subject.");
        }
        // certificateKeys runs in step with certificates. Unlike the two branches above, a miss
        // here leaves the bag unchanged and raises no exception.
        if (((StoreEntry)entries.GetAt(0)).BcfksBag != null) {
          BcfksKeyStore bcfks = ((StoreEntry)entries.GetAt(0)).BcfksBag;
          int index = AsnKeyEncoder.FindMatchingEntry(bcfks.certificates, subject);
          if (index >= 0) {
            bcfks.PrimaryCertificate = new CertificateWrapper((CertificateChoice)bcfks.certificates.GetAt(index));
            if (!TextUtil.IsEmpty((string)bcfks.certificateKeys.GetAt(index)))
              AsnKeyEncoder.ImportKeyText(bcfks.PrimaryKey, (string)bcfks.certificateKeys.GetAt(index));
          }
        }
      }
      else {
        // Collects one certificate structure per entry so the index found can be used as
        // selectedIndex. This assumes each entry fills only one of the fields checked below.
        ObjectList structures = new ObjectList();
        int i;
        for (i = 0; i < entries.GetCount(); i++) {
          StoreEntry entry = (StoreEntry)entries.GetAt(i);
          if (entry.SafeBag != null)
            structures.Add(entry.SafeBag.PrimaryCertificate.CertificateStructure);
          if (entry.EnvelopeBag != null)
            structures.Add(entry.EnvelopeBag.PrimaryCertificate.CertificateStructure);
          if (entry.Certificate != null)
            structures.Add(entry.Certificate.CertificateStructure);
          // Entries that hold only a key add null, so they still take a slot and the later
          // positions stay aligned.
          if (entry.Key != null)
            structures.Add(null);
          if (entry.SecretKey != null)
            structures.Add(entry.SecretKey.Certificate == null ? null : entry.SecretKey.Certificate.CertificateStructure);
          if (entry.BcfksBag != null)
            structures.Add(entry.BcfksBag.PrimaryCertificate.CertificateStructure);
        }
        selectedIndex = AsnKeyEncoder.FindMatchingEntry(structures, subject);
        if (selectedIndex < 0)
          throw new ErrorCodeException(271, "No certificate in the store matches the given subject.");
      }
    }
    /// <summary>
    /// Returns -1 until a load has run.
    /// </summary>
    public int GetIterationCount() {
      return this.iterationCount;
    }
    public bool HasBagEntry() {
      return (GetSelectedEntry() != null) && (GetSelectedEntry().SafeBag != null);
    }
    public bool HasEnvelopeEntry() {
      return (GetSelectedEntry() != null) && (GetSelectedEntry().EnvelopeBag != null);
    }
    public bool HasCertificate() {
      return (GetSelectedEntry() != null) && (GetSelectedEntry().Certificate != null);
    }
    public bool HasKey() {
      return (GetSelectedEntry() != null) && (GetSelectedEntry().Key != null);
    }
    public bool HasSecretKeyEntry() {
      return (GetSelectedEntry() != null) && (GetSelectedEntry().SecretKey != null);
    }
    public bool HasBcfksEntry() {
      return (GetSelectedEntry() != null) && (GetSelectedEntry().BcfksBag != null);
    }
    public bool HasRsaKey() {
      return (GetCurrentKey() != null) && GetCurrentKey().IsRsa();
    }
    public bool HasDsaKey() {
      return (GetCurrentKey() != null) && GetCurrentKey().IsDsa();
    }
    public bool HasEcKey() {
      return (GetCurrentKey() != null) && GetCurrentKey().HasKeyData();
    }
    public System.Security.Cryptography.RSAParameters ExportRsaParameters() {
      if (!HasRsaKey())
        throw new ErrorCodeException(288, "Cannot export RSA key.");
      return GetCurrentKey().ExportRsaPrivateParameters();
    }
    public System.Security.Cryptography.DSAParameters ExportDsaParameters() {
      if (!HasDsaKey())
        throw new ErrorCodeException(288, "Cannot export DSA key.");
      return GetCurrentKey().ExportDsaPrivateParameters();
    }
    /// <summary>
    /// Lookup order: a standalone key, then the bag's private key, then the public key of a bundle
    /// or certificate, then a secret-key entry's container, then the BCFKS private key. It is null
    /// when none of these applies.
    /// </summary>
    public KeyStoreContainer GetCurrentKey() {
      if (this.HasKey())
        return GetSelectedEntry().Key;
      if (HasBagEntry())
        return GetSelectedEntry().SafeBag.PrimaryKey;
      if (this.HasEnvelopeEntry())
        return GetSelectedEntry().EnvelopeBag.PrimaryCertificate.PublicKeyHolder;
      if (this.HasCertificate())
        return GetSelectedEntry().Certificate.PublicKeyHolder;
      if (HasSecretKeyEntry())
        return GetSelectedEntry().SecretKey.KeyContainer;
      if (HasBcfksEntry())
        return GetSelectedEntry().BcfksBag.PrimaryKey;
      return null;
    }
    /// <summary>
    /// iterationCount is not cleared here.
    /// </summary>
    public void Reset() {
      entries.Clear();
      selectedSubject = "";
      storeData = SecurityProviderBase.EmptyBytes;
      fileName = "";
      nameReader.Clear();
      selectedIndex = -1;
    }
    public void LoadFromText(string text) {
      LoadFromBytes(TextUtil.GetBytes(text));
    }
    public void LoadFromBytes(byte[] data) {
      LoadWithPassword(data, "");
    }
    /// <summary>
    /// The single-element arrays act as out parameters. ParseInput writes the iteration count into
    /// counts[0] and sets flags[0] when the input names a file.
    /// </summary>
    public void LoadWithPassword(byte[] data, string password) {
      int[] counts;
      bool[] flags;
      int[] countBuffer = new int[1];
      counts = countBuffer;
      bool[] flagBuffer = new bool[1];
      flags = flagBuffer;
      AsnKeyEncoder.ParseInput(this, data, password, nameReader, flags, counts);
      this.iterationCount = counts[0];
      // When the input was a file name, the file's bytes are kept as storeData in place of the
      // name.
      if (flags[0]) {
        fileName = TextUtil.GetString(data);
        storeData = AsnKeyEncoder.ReadFileBytes(fileName);
      }
      else {
        storeData = data;
      }
    }
    public void AddEntry(StoreEntry entry) {
      entries.Add(entry);
    }
    public void AddKey(KeyStoreContainer key) {
      StoreEntry entry = new StoreEntry();
      entry.Key = key;
      entries.Add(entry);
    }
    /// <summary>
    /// Only the first entry holding a key with this name is removed. Entries without a key are
    /// skipped.
    /// </summary>
    public void RemoveEntry(string name) {
      for (int i = 0; i < entries.GetCount(); i++) {
        StoreEntry entry = (StoreEntry)entries.GetAt(i);
        if ((entry.Key != null) && entry.Key.GetKeyName().Equals(name)) {
          entries.DeleteAt(i);
          return;
        }
      }
    }
    public KeyStoreContainer GetKeyByAlias(string name) {
      for (int i = 0; i < entries.GetCount(); i++) {
        StoreEntry entry = (StoreEntry)entries.GetAt(i);
        if ((entry.Key != null) && entry.Key.GetKeyName().Equals(name))
          return entry.Key;
      }
      return null;
    }
    /// <summary>
    /// Each entry contributes through the first branch that applies, in this order: all bag
    /// certificates, a single certificate, or a secret-key certificate. Key-only entries contribute
    /// nothing. New wrappers are built on each call, so the public key is imported again from the
    /// certificate.
    /// </summary>
    public ObjectList GetAllCertificates() {
      ObjectList result = new ObjectList();
      for (int i = 0; i < entries.GetCount(); i++) {
        StoreEntry entry = (StoreEntry)entries.GetAt(i);
        int j;
        if (entry.SafeBag != null) {
          for (j = 0; j < entry.SafeBag.certificates.GetCount(); j++) {
            result.Add(new CertificateWrapper((CertificateChoice)entry.SafeBag.certificates.GetAt(j)));
          }
        }
        else if (entry.EnvelopeBag != null) {
          for (j = 0; j < entry.EnvelopeBag.certificates.GetCount(); j++) {
            result.Add(new CertificateWrapper((CertificateChoice)entry.EnvelopeBag.certificates.GetAt(j)));
          }
        }
        else if (entry.Certificate != null)
          result.Add(entry.Certificate);
        else if (entry.SecretKey != null && entry.SecretKey.Certificate != null)
          result.Add(entry.SecretKey.Certificate);
        else if (entry.BcfksBag != null) {
          for (j = 0; j < entry.BcfksBag.certificates.GetCount(); j++) {
            result.Add(new CertificateWrapper((CertificateChoice)entry.BcfksBag.certificates.GetAt(j)));
          }
        }
      }
      return result;
    }
    /// <summary>
    /// Used when no certificate local key ID matched a key during loading. The bag then takes its
    /// first private key.
    /// </summary>
    public void FinalizeCurrentBag() {
      if (HasBagEntry())
        GetSelectedEntry().SafeBag.EnsureKeyHolder();
    }
  }
  /// <summary>
  /// One loaded item. The store reads these fields in a fixed order, so normally only one of them
  /// is filled.
  /// </summary>
  class StoreEntry {
    public KeyStoreContainer Key = null;
    public CertificateWrapper Certificate = null;
    public SafeBagLoader SafeBag = null;
    public Pkcs7Bag EnvelopeBag = null;
    public Pkcs11CertificateStore SecretKey = null;
    public BcfksKeyStore BcfksBag = null;
    public byte[] EncodedData = SecurityProviderBase.EmptyBytes;
  }
  class SafeBagLoader {
    /// <summary>
    /// certificates, localKeyIds and friendlyNames are filled together and share indexes.
    /// privateKeys, keyLocalIds and keyFriendlyNames do the same for keys.
    /// </summary>
    public ObjectList certificates = new ObjectList();
    public ObjectList localKeyIds = new ObjectList();
    public ObjectList friendlyNames = new ObjectList();
    public ObjectList privateKeys = new ObjectList();
    public ObjectList keyLocalIds = new ObjectList();
    public ObjectList keyFriendlyNames = new ObjectList();
    public byte[] rawData = SecurityProviderBase.EmptyBytes;
    public CertificateWrapper PrimaryCertificate = null;
    public KeyStoreContainer PrimaryKey = null;
    private string password = "";
    private string keyAlgorithmOid = "";
    /// <summary>
    /// Decodes the outer PKCS#12 structure, whose content octet string holds a list of content
    /// infos. Plain entries are parsed directly, and encrypted entries are decrypted first. The
    /// first certificate becomes PrimaryCertificate, and an exception is thrown if there is none.
    /// PrimaryKey comes from the first certificate, in list order, whose local key ID maps to a
    /// key.
    /// </summary>
    public void LoadContents(byte[] data, string password) {
      if ((data == null) || (data.Length == 0))
        return;
      // Non-binary input is converted to bytes before ASN.1 decoding.
      if (!TextUtil.IsBinary(data))
        data = TextUtil.DecodeText(1, data);
      // Stored for DecryptContent, which reads the field rather than taking a parameter.
      this.password = password;
      SignedDataHeader2 header = new SignedDataHeader2();
      header.DecodeFully(data);
      ContentInfos contentInfos = new ContentInfos();
      if (header.ContentInfo.ContentTagged.Inner is StreamingOctetString)
        contentInfos.DecodeFully(((StreamingOctetString)header.ContentInfo.ContentTagged.Inner).Contents);
      int i;
      for (i = 0; i < contentInfos.ChildCount(); i++) {
        ContentInfoChoice info = (ContentInfoChoice)contentInfos.GetChild(i);
        if (info.ContentTagged.Inner is StreamingOctetString)
          ParseSafeContents(((StreamingOctetString)info.ContentTagged.Inner).Contents);
        else if (info.ContentTagged.Inner is EncapsulatedContentInfo) {
          EncapsulatedContentInfo encrypted = (EncapsulatedContentInfo)info.ContentTagged.Inner;
          // The algorithm identifier of the encrypted content sits in the field named
          // HashAlgorithm.
          string algorithmOid = encrypted.Content.HashAlgorithm.Algorithm.ObjectId;
          Asn1Object parameters = encrypted.Content.HashAlgorithm.Parameters;
          byte[] contents = this.DecryptWithFallback(encrypted.Content.ContextTag.Contents, algorithmOid, parameters);
          ParseSafeContents(contents);
        }
      }
      rawData = data;
      PrimaryCertificate = (certificates.GetCount() == 0) ? null : new CertificateWrapper((CertificateChoice)certificates.GetAt(0));
      if (PrimaryCertificate == null)
        throw new ErrorCodeException("error");
      for (i = 0; i < this.localKeyIds.GetCount(); i++) {
        if (!TextUtil.IsEmpty(this.GetMappedValue((string)this.localKeyIds.GetAt(i)))) {
          PrimaryKey = new KeyStoreContainer();
          AsnKeyEncoder.ImportKeyText(PrimaryKey, this.GetMappedValue((string)this.localKeyIds.GetAt(i)));
          break;
        }
      }
    }
    public void EnsureKeyHolder() {
      if ((PrimaryKey == null) && (privateKeys.GetCount() > 0)) {
        PrimaryKey = new KeyStoreContainer();
        AsnKeyEncoder.ImportKeyText(PrimaryKey, (string)privateKeys.GetAt(0));
      }
    }
    /// <summary>
    /// Each safe bag is either a certificate bag or a shrouded key bag. Attribute values are added
    /// in the same step as the item itself so the index pairs stay aligned.
    /// </summary>
    private void ParseSafeContents(byte[] data) {
      SafeContents contents = new SafeContents();
      contents.DecodeFully(data);
      int i;
      for (i = 0; i < contents.ChildCount(); i++) {
        EncryptedContentInfo bag = (EncryptedContentInfo)contents.GetChild(i);
        if (bag.contentData.Inner is EnvelopedDataInfo) {
          EnvelopedDataInfo certBag = (EnvelopedDataInfo)bag.contentData.Inner;
          // Only certificate bags with this certificate-type OID are kept. Other bag types are
          // ignored.
          if (certBag.contentOid.ObjectId.Equals("1.2.840.113549.1.9.22.1")) {
            CertificateChoice certificate = new CertificateChoice();
            certificate.DecodeFully(((RecipientInfoItem)certBag.parameters.Inner).Contents);
            localKeyIds.Add(this.GetAttributeValue(bag.attributes.Children, "1.2.840.113549.1.9.21"));
            friendlyNames.Add(this.GetAttributeValue(bag.attributes.Children, "1.2.840.113549.1.9.20"));
            certificates.Add(certificate);
          }
        }
        else if (bag.contentData.Inner is DataParams) {
          keyLocalIds.Add(this.GetAttributeValue(bag.attributes.Children, "1.2.840.113549.1.9.21"));
          keyFriendlyNames.Add(this.GetAttributeValue(bag.attributes.Children, "1.2.840.113549.1.9.20"));
          // The decrypted PKCS#8 key is stored as PEM text under the label PRIVATE KEY.
          privateKeys.Add(TextUtil.PemToString(TextUtil.WrapPem(this.ExtractPrivateKey((DataParams)bag.contentData.Inner), "PRIVATE KEY")));
        }
      }
    }
    /// <summary>
    /// Returns the first value of the named attribute. An OCTET STRING (tag 4) local key ID becomes
    /// hex. A BMPString (tag 30) friendly name is decoded as UTF-16BE. Any other case gives "".
    /// </summary>
    private string GetAttributeValue(ObjectList attributes, string oid) {
      int i;
      for (i = 0; i < attributes.GetCount(); i++) {
        AttributeItem attribute = (AttributeItem)attributes.GetAt(i);
        if (attribute.Version.ObjectId.Equals(oid)) {
          Asn1Object value = attribute.Attributes.GetChild(0);
          byte[] bytes = value.Contents;
          if (oid.Equals("1.2.840.113549.1.9.21") && (value.Tag == 4))
            return "" + TextUtil.ToHex(bytes, 0, bytes.Length);
          if (oid.Equals("1.2.840.113549.1.9.20") && (value.Tag == 30)) {
            string name = TextUtil.DecodeWithEncoding(bytes, "UTF-16BE");
            // Trailing NUL characters are dropped. For example, bytes 00 41 00 00 decode to "A\0"
            // and become "A".
            while ((name.Length > 0) && (name[name.Length - 1] == 0x0))
              name = TextUtil.Substring(name, 0, name.Length - 1);
            return name;
          }
        }
      }
      return "";
    }
    /// <summary>
    /// An empty password can be encoded either as "" or as "\0". When the password is one of these
    /// and the first result is not valid BER, one retry is made with the other form. Errors in the
    /// retry are swallowed, so the first result is returned. An exception from the first attempt
    /// still propagates.
    /// </summary>
    private byte[] DecryptWithFallback(byte[] data, string algorithmOid, Asn1Object parameters) {
      byte[] result = DecryptContent(data, algorithmOid, parameters);
      if (!(password.Equals("") || password.Equals("\0")) || BerStream.IsValidEncoding(result)) {
        return result;
      }
      string savedPassword = password;
      try {
        password = password.Equals("") ? "\0" : "";
        byte[] retry = DecryptContent(data, algorithmOid, parameters);
        if (BerStream.IsValidEncoding(retry))
          result = retry;
      }
      catch (System.Exception) {
      }
      finally {
        // The password field is restored, so later bags are decrypted with the caller's password.
        password = savedPassword;
      }
      return result;
    }
    /// <summary>
    /// Handles PBES2 and the PKCS#12 PBE schemes. For PBES2, the KDF salt, iteration count and PRF
    /// are read from the first child, and the cipher OID and IV from the second. Only the
    /// HMAC-SHA256 PRF and the three listed ciphers are accepted.
    /// </summary>
    private byte[] DecryptContent(byte[] data, string algorithmOid, Asn1Object parameters) {
      if (algorithmOid.Equals("1.2.840.113549.1.5.13")) {
        BerStream schemeParams = new BerStream(parameters.Contents);
        BerStream kdfParams = schemeParams.ReadNestedAt(0).ReadNestedAt(1);
        byte[] salt = kdfParams.ReadContent();
        int iterations = kdfParams.ReadInteger();
        string hashOid = kdfParams.ReadNested().ReadOidText();
        BerStream cipherParams = schemeParams.ReadNestedAt(1);
        string cipherOid = cipherParams.ReadOidText();
        byte[] iv = cipherParams.ReadContent();
        if (hashOid.Equals("1.2.840.113549.2.9"))
          hashOid = "hmacsha256";
        else
          throw new ErrorCodeException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashOid);
        if (cipherOid.Equals("2.16.840.1.101.3.4.1.42"))
          cipherOid = "AES-256-CBC";
        else if (cipherOid.Equals("2.16.840.1.101.3.4.1.2"))
          cipherOid = "AES-128-CBC";
        else if (cipherOid.Equals("1.2.840.113549.3.7"))
          cipherOid = "DES-EDE3-CBC";
        else
          throw new ErrorCodeException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherOid);
        return AsnKeyEncoder.DecryptPemPayload(data, password, cipherOid, salt, false, hashOid, iterations, iv);
      }
      else {
        // Key size in bits for each PBE OID. An unlisted OID leaves 0, which gives a zero-length
        // key and falls through to the empty result below.
        int keyBits = 0;
        if (algorithmOid.Equals("1.2.840.113549.1.12.1.1"))
          keyBits = 128;
        else if (algorithmOid.Equals("1.2.840.113549.1.12.1.2"))
          keyBits = 40;
        else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3"))
          keyBits = 192;
        else if (algorithmOid.Equals("1.2.840.113549.1.12.1.4"))
          keyBits = 128;
        else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5"))
          keyBits = 128;
        else if (algorithmOid.Equals("1.2.840.113549.1.12.1.6"))
          keyBits = 40;
        // The PBE parameters hold a salt and an iteration count. The key and an 8-byte IV are
        // derived from them with SHA-1.
        byte[] encoded = parameters.GetEncoded();
        AlgorithmInfo pbeParams = new AlgorithmInfo();
        pbeParams.DecodeFully(encoded);
        PbkdfDeriver deriver = new PbkdfDeriver();
        deriver.SetSalt(pbeParams.version.Contents);
        deriver.SetHashAlgorithm("SHA1");
        deriver.SetPassword(password);
        try {
          byte[] key = deriver.DeriveKey(pbeParams.content.Value, keyBits / 8);
          byte[] initVector = deriver.DeriveIV(pbeParams.content.Value, 8);
          ICryptoTransform transform = null;
          if (algorithmOid.Equals("1.2.840.113549.1.12.1.1") || algorithmOid.Equals("1.2.840.113549.1.12.1.2")) {
            return Rc4Unsupported.Decrypt(data, key);
          }
          else if (algorithmOid.Equals("1.2.840.113549.1.12.1.3") || algorithmOid.Equals("1.2.840.113549.1.12.1.4")) {
            SymmetricAlgorithm algorithm = CryptoUtil.CreateSymmetricAlgorithm("3des");
            CryptoUtil.SetPaddingMode(algorithm, PaddingMode.PKCS7);
            CryptoUtil.SetCipherMode(algorithm, CipherMode.CBC);
            transform = algorithm.CreateDecryptor(key, initVector);
            return transform.TransformFinalBlock(data, 0, data.Length);
          }
          else if (algorithmOid.Equals("1.2.840.113549.1.12.1.5") || algorithmOid.Equals("1.2.840.113549.1.12.1.6")) {
            SymmetricAlgorithm algorithm = CryptoUtil.CreateSymmetricAlgorithm("rc2");
            CryptoUtil.SetPaddingMode(algorithm, PaddingMode.PKCS7);
            CryptoUtil.SetCipherMode(algorithm, CipherMode.CBC);
            CryptoUtil.SetKeySize(algorithm, keyBits);
            transform = algorithm.CreateDecryptor(key, initVector);
            return transform.TransformFinalBlock(data, 0, data.Length);
          }
          else {
            return SecurityProviderBase.EmptyBytes;
          }
        }
        catch (System.Exception ex) {
          // Any failure during derivation or decryption is reported as a wrong password. Bad
          // padding is the usual symptom.
          throw new ErrorCodeException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
        }
      }
    }
    public string GetMappedValue(string localKeyId) {
      for (int i = 0; i < keyLocalIds.GetCount(); i++) {
        string id = (string)keyLocalIds.GetAt(i);
        if (id.Equals(localKeyId))
          return (string)privateKeys.GetAt(i);
      }
      return "";
    }
    /// <summary>
    /// Decrypts the shrouded key and re-encodes its PrivateKeyInfo from scratch. RSA, DSA and EC
    /// keys use version 0, and the two Edwards-curve OIDs use version 1. Null is returned for other
    /// algorithms.
    /// </summary>
    private byte[] ExtractPrivateKey(DataParams keyBag) {
      byte[] decrypted = null;
      if (keyBag != null) {
        string algorithmOid = keyBag.SignatureAlgorithm.Algorithm.ObjectId;
        Asn1Object parameters = keyBag.SignatureAlgorithm.Parameters;
        decrypted = this.DecryptWithFallback(keyBag.Digest.Contents, algorithmOid, parameters);
      }
      EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
      try {
        keyInfo.DecodeFully(decrypted);
      } catch (System.Exception) {
        throw new ErrorCodeException(500, "Private key could not be parsed.");
      }
      keyAlgorithmOid = keyInfo.ContentType.Algorithm.ObjectId;
      if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) {
        byte[] keyData = TextUtil.CopyBytes(keyInfo.EncryptedContent.Contents);
        keyInfo = new EncryptedContentInfo2();
        keyInfo.Version.Value = 0;
        // For RSA only the OID is carried over into the new structure. The DSA and EC branches
        // copy the whole algorithm identifier, so their domain parameters are kept.
        keyInfo.ContentType.Algorithm.ObjectId = keyAlgorithmOid;
        keyInfo.EncryptedContent.Contents = keyData;
        return TextUtil.CopyBytes(keyInfo.GetEncoded());
      }
      else if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) {
        byte[] keyData = TextUtil.CopyBytes(keyInfo.EncryptedContent.Contents);
        EncryptedContentInfo2 dsaKey = new EncryptedContentInfo2();
        dsaKey.Version.Value = 0;
        dsaKey.ContentType = keyInfo.ContentType;
        dsaKey.EncryptedContent.Contents = keyData;
        return TextUtil.CopyBytes(dsaKey.GetEncoded());
      }
      else if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
        byte[] keyData = TextUtil.CopyBytes(keyInfo.EncryptedContent.Contents);
        EncryptedContentInfo2 rebuilt = new EncryptedContentInfo2();
        rebuilt.Version.Value = 0;
        rebuilt.ContentType = keyInfo.ContentType;
        rebuilt.EncryptedContent.Contents = keyData;
        return TextUtil.CopyBytes(rebuilt.GetEncoded());
      }
      else if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {
        byte[] keyData = TextUtil.CopyBytes(keyInfo.EncryptedContent.Contents);
        EncryptedContentInfo2 rebuilt = new EncryptedContentInfo2();
        rebuilt.Version.Value = 1;
        rebuilt.ContentType = keyInfo.ContentType;
        rebuilt.EncryptedContent.Contents = keyData;
        // When the key carries no public key, it is derived from the private key and attached with
        // tag alias 0x81.
        if ((keyInfo.RawContent == null) || (keyInfo.RawContent.Length == 0)) {
          CurveKeyPair curveKey = new CurveKeyPair();
          curveKey.SetAlgorithmOid(keyInfo.ContentType.Algorithm.ObjectId);
          BerStream keyReader = new BerStream(keyData);
          curveKey.PrivateKey = keyReader.ReadContent();
          curveKey.DerivePublicKey();
          BerStream publicKeyWriter = new BerStream();
          publicKeyWriter.WriteBytesWithTagAlias(curveKey.PublicKey, 0x81);
          keyInfo.RawContent = publicKeyWriter.GetEncoded();
        }
        rebuilt.RawContent = keyInfo.RawContent;
        return TextUtil.CopyBytes(rebuilt.GetEncoded());
      }
      else
        return null;
    }
  }
  /// <summary>
  /// Reads a BCFKS store. Its integrity MAC is checked first, and then the contents are decrypted
  /// with AES-CCM using PBKDF2-derived keys. Each use gets its own key because the password is
  /// joined with a different purpose label.
  /// </summary>
  class BcfksKeyStore {
    public ObjectList certificates = new ObjectList();
    public ObjectList certificateKeys = new ObjectList();
    public ObjectList privateKeys = new ObjectList();
    public byte[] rawStoreData = SecurityProviderBase.EmptyBytes;
    public CertificateWrapper PrimaryCertificate = null;
    public KeyStoreContainer PrimaryKey = null;
    private string password = "";
    private string keyAlgorithmOid = "";
    /// <summary>
    /// Outer layout: a pair of the protection algorithm and the encrypted content, then a triple of
    /// the MAC algorithm, the MAC KDF and the MAC value. A wrong count of children is reported as
    /// "No more data."
    /// </summary>
    public void LoadStore(byte[] data, string password) {
      if ((data == null) || (data.Length == 0))
        return;
      this.password = password;
      BerStream reader = new BerStream(data);
      reader.ParseChildren();
      if (reader.GetChildCount() < 2)
        throw new ErrorCodeException(447, "No more data.");
      reader.GetChild(0).ParseChildren();
      if (reader.GetChild(0).GetChildCount() != 2)
        throw new ErrorCodeException(447, "No more data.");
      ParameterizedAlgorithmIdentifier protection = new ParameterizedAlgorithmIdentifier();
      protection.DecodeFully(reader.GetChild(0).GetChild(0).GetBuffer());
      string protectionOid = protection.Algorithm.ObjectId;
      if (!protectionOid.Equals("1.2.840.113549.1.5.13"))
        throw new ErrorCodeException("BCFKS KeyStore cannot recognize protection algorithm.");
      reader.GetChild(0).GetChild(1).ParseChildren();
      byte[] encryptedContent = reader.GetChild(0).GetChild(1).ReadContent();
      reader.GetChild(1).ParseChildren();
      if (reader.GetChild(1).GetChildCount() != 3)
        throw new ErrorCodeException(447, "No more data.");
      ParameterizedAlgorithmIdentifier macAlgorithm = new ParameterizedAlgorithmIdentifier();
      macAlgorithm.DecodeFully(reader.GetChild(1).GetChild(0).GetBuffer());
      string macOid = macAlgorithm.Algorithm.ObjectId;
      macAlgorithm = new ParameterizedAlgorithmIdentifier();
      macAlgorithm.DecodeFully(reader.GetChild(1).GetChild(1).GetBuffer());
      reader.GetChild(1).GetChild(2).ParseChildren();
      byte[] storedMac = reader.GetChild(1).GetChild(2).ReadContent();
      // The MAC covers the encoding of the first child and is checked before decryption, so a
      // wrong password shows up as a MAC error.
      byte[] computedMac = this.ComputeMac(reader.GetChild(0).Buffer, macOid, macAlgorithm);
      if (!TextUtil.BytesEqual(storedMac, computedMac)) {
        throw new ErrorCodeException("BCFKS KeyStore corrupted: MAC calculation failed.");
      }
      byte[] content = DecryptData(encryptedContent, "STORE_ENCRYPTION", protection.Parameters);
      if (content == null) {
        throw new ErrorCodeException("Decrypted failed.");
      }
      reader = new BerStream(content);
      reader.ParseChildren();
      int storeVersion = reader.GetChild(0).ReadInteger();
      string creationDate = TextUtil.GetAsciiString(reader.GetChild(2).ReadContent());
      string lastModifiedDate = TextUtil.GetAsciiString(reader.GetChild(3).ReadContent());
      reader.GetChild(4).ParseChildren();
      int i;
      // Child 4 of the decrypted content holds one object record per stored item.
      for (i = 0; i < reader.GetChild(4).GetChildCount(); i++) {
        reader.GetChild(4).GetChild(i).ParseChildren();
        this.ParseObjectData(reader.GetChild(4).GetChild(i));
      }
      rawStoreData = data;
      PrimaryCertificate = (certificates.GetCount() == 0) ? null : new CertificateWrapper((CertificateChoice)certificates.GetAt(0));
      if (PrimaryCertificate == null)
        throw new ErrorCodeException("error");
      // The key comes from the first private key found in the store.
      PrimaryKey = new KeyStoreContainer();
      AsnKeyEncoder.ImportKeyText(PrimaryKey, (string)privateKeys.GetAt(0));
    }
    /// <summary>
    /// Record fields: type, identifier, two dates, object data and an optional sixth comment. Types
    /// 1 and 3 hold a private key with its certificate chain, and types 2 and 4 hold a secret key.
    /// </summary>
    private void ParseObjectData(BerStream item) {
      int type = item.GetChild(0).ReadInteger();
      string identifier = TextUtil.GetString(item.GetChild(1).ReadContent());
      string creationDate = TextUtil.GetAsciiString(item.GetChild(2).ReadContent());
      string lastModifiedDate = TextUtil.GetAsciiString(item.GetChild(3).ReadContent());
      byte[] objectData = item.GetChild(4).ReadContent();
      string comment = "";
      if (item.GetChildCount() == 6) {
        comment = TextUtil.GetString(item.GetChild(5).ReadContent());
      }
      if (type == 1 || type == 3) {
        BerStream keyData = new BerStream(objectData);
        keyData.ParseChildren();
        keyData.GetChild(0).ParseChildren();
        ParsePrivateKey(keyData.GetChild(0));
        keyData.GetChild(1).ParseChildren();
        int i;
        for (i = 0; i < keyData.GetChild(1).GetChildCount(); i++) {
          CertificateChoice certificate = new CertificateChoice();
          certificate.DecodeFully(keyData.GetChild(1).GetChild(i).GetBuffer());
          certificates.Add(certificate);
          // Only the first certificate in the chain is paired with the private key just added. The
          // others get "".
          certificateKeys.Add(i == 0 ? (string)privateKeys.GetAt(privateKeys.GetCount() - 1) : "");
        }
      }
      else if (type == 2 || type == 4) {
        BerStream secretData = new BerStream(objectData);
        secretData.ParseChildren();
        this.ParseSecretKey(secretData);
      }
      else {
        throw new ErrorCodeException("BCFKS KeyStore unable to recover secret key: type not recognized");
      }
    }
    private void ParseSecretKey(BerStream item) {
      ParameterizedAlgorithmIdentifier protection = new ParameterizedAlgorithmIdentifier();
      protection.DecodeFully(item.GetChild(0).GetBuffer());
      string protectionOid = protection.Algorithm.ObjectId;
      if (!protectionOid.Equals("1.2.840.113549.1.5.13"))
        throw new ErrorCodeException("BCFKS KeyStore cannot recognize protection algorithm.");
      byte[] encrypted = item.GetChild(1).ReadContent();
      byte[] decrypted = DecryptData(encrypted, "SECRET_KEY_ENCRYPTION", protection.Parameters);
      BerStream keyReader = new BerStream(decrypted);
      keyReader.ParseTree();
      string keyOid = keyReader.GetChild(0).ReadOidText();
      byte[] keyBytes = keyReader.GetChild(1).ReadContent();
    }
    /// <summary>
    /// The key must be protected with PBES2. It is decrypted under the PRIVATE_KEY_ENCRYPTION label
    /// and stored as PEM text, like the PKCS#12 keys.
    /// </summary>
    private void ParsePrivateKey(BerStream item) {
      ParameterizedAlgorithmIdentifier protection = new ParameterizedAlgorithmIdentifier();
      protection.DecodeFully(item.GetChild(0).GetBuffer());
      string protectionOid = protection.Algorithm.ObjectId;
      if (!protectionOid.Equals("1.2.840.113549.1.5.13"))
        throw new ErrorCodeException("BCFKS KeyStore cannot recognize protection algorithm.");
      byte[] encrypted = item.GetChild(1).ReadContent();
      byte[] decrypted = DecryptData(encrypted, "PRIVATE_KEY_ENCRYPTION", protection.Parameters);
      EncryptedContentInfo2 keyInfo = new EncryptedContentInfo2();
      keyInfo.DecodeFully(decrypted);
      keyAlgorithmOid = keyInfo.ContentType.Algorithm.ObjectId;
      privateKeys.Add(TextUtil.PemToString(TextUtil.WrapPem(keyInfo.GetEncoded(), "PRIVATE KEY")));
    }
    /// <summary>
    /// The KDF must be PBKDF2. Its parameters are salt, iterations, an optional key length and the
    /// PRF. With three children, keyLength stays 0. Only an HMAC-SHA512 MAC is accepted, keyed
    /// under the INTEGRITY_CHECK label. Any failure returns null.
    /// </summary>
    private byte[] ComputeMac(byte[] data, string macOid, ParameterizedAlgorithmIdentifier kdf) {
      byte[] salt = null;
      int iterations = 0;
      int keyLength = 0;
      ParameterizedAlgorithmIdentifier prf = new ParameterizedAlgorithmIdentifier();
      if (!kdf.Algorithm.ObjectId.Equals("1.2.840.113549.1.5.12"))
        throw new ErrorCodeException("BCFKS KeyStore: unrecognized MAC PBKD.");
      BerStream reader = new BerStream(kdf.Parameters.GetEncoded());
      reader.ParseTree();
      salt = reader.GetChild(0).ReadContent();
      iterations = reader.GetChild(1).ReadInteger();
      if (reader.GetChildCount() == 3) {
        prf.DecodeFully(reader.GetChild(2).GetBuffer());
      }
      else if (reader.GetChildCount() == 4) {
        keyLength = reader.GetChild(2).ReadInteger();
        prf.DecodeFully(reader.GetChild(3).GetBuffer());
      }
      try {
        if (!macOid.Equals("1.2.840.113549.2.11")) {
          throw new ErrorCodeException("HMAC algorithm \"" + macOid + "\" is not supported.");
        }
        KeyedHashAlgorithm mac = CryptoUtil.CreateKeyedHashAlgorithm("HMACSHA512");
        CryptoUtil.SetHmacKey(mac, DeriveKey("INTEGRITY_CHECK", salt, iterations, keyLength, prf.Algorithm.ObjectId));
        return mac.ComputeHash(data);
      }
      catch (System.Exception) {
      }
      return null;
    }
    /// <summary>
    /// Reads the PBKDF2 parameters and the AES-CCM nonce and tag length. The defaults are a 32-byte
    /// key and a 12-byte tag when those fields are absent.
    /// </summary>
    private byte[] DecryptData(byte[] data, string purpose, Asn1Object parameters) {
      byte[] salt = null;
      int iterations = 0;
      int keyLength = 32;
      ParameterizedAlgorithmIdentifier prf = new ParameterizedAlgorithmIdentifier();
      byte[] nonce = null;
      int tagLength = 12;
      BerStream reader = new BerStream(parameters.GetEncoded());
      reader.ParseTree();
      if (reader.GetChild(0).GetChild(0).ReadOidText().Equals("1.2.840.113549.1.5.12")) {
        salt = reader.GetChild(0).GetChild(1).GetChild(0).ReadContent();
        iterations = reader.GetChild(0).GetChild(1).GetChild(1).ReadInteger();
        if (reader.GetChild(0).GetChild(1).GetChildCount() == 3) {
          prf.DecodeFully(reader.GetChild(0).GetChild(1).GetChild(2).GetBuffer());
        }
        else if (reader.GetChild(0).GetChild(1).GetChildCount() == 4) {
          keyLength = reader.GetChild(0).GetChild(1).GetChild(2).ReadInteger();
          prf.DecodeFully(reader.GetChild(0).GetChild(1).GetChild(3).GetBuffer());
        }
      }
      if (reader.GetChild(1).GetChild(0).ReadOidText().Equals("2.16.840.1.101.3.4.1.47")) {
        nonce = reader.GetChild(1).GetChild(1).GetChild(0).ReadContent();
        tagLength = reader.GetChild(1).GetChild(1).GetChild(1).ReadInteger();
      }
      byte[] key = DeriveKey(purpose, salt, iterations, keyLength, prf.Algorithm.ObjectId);
      try {
        AeadCipher cipher = (AeadCipher)CryptoUtil.CreateSymmetricAlgorithm("AES-CCM");
        cipher.SetTagLength(8 * tagLength);
        byte[] tag = new byte[tagLength];
        // The tag is the last tagLength bytes. For example, 100 bytes of data with a 12-byte tag
        // gives 88 bytes of ciphertext and a tag taken from bytes 88 to 99.
        ArrayCopier.Copy(data, data.Length - tagLength, tag, 0, tag.Length);
        IDigestTransform transform = cipher.CreateDecryptorInternal(key, nonce, null, tag);
        byte[] plain = transform.TransformFinalBlock(data, 0, data.Length - tagLength);
        return plain;
      }
      catch (System.Exception) {
      }
      return null;
    }
    /// <summary>
    /// The KDF input is the UTF-16BE password followed by the UTF-16BE purpose. For example, "pw"
    /// and "X" give 6 + 4 = 10 bytes. An unsupported PRF or a failed derivation returns null.
    /// </summary>
    private byte[] DeriveKey(string purpose, byte[] salt, int iterations, int keyLength, string prfOid) {
      byte[] passwordBytes = ToBigEndianUnicode(password);
      byte[] purposeBytes = ToBigEndianUnicode(purpose);
      byte[] input = new byte[passwordBytes.Length + purposeBytes.Length];
      ArrayCopier.Copy(passwordBytes, 0, input, 0, passwordBytes.Length);
      ArrayCopier.Copy(purposeBytes, 0, input, passwordBytes.Length, purposeBytes.Length);
      if (prfOid.Equals("1.2.840.113549.2.11")) {
        try {
          byte[] key = CryptoUtil.DeriveKey(iterations, "HMACSHA512", input, salt, keyLength);
          return key;
        } catch (System.Exception) {
        }
      }
      else if (prfOid.Equals("2.16.840.1.101.3.4.2.16")) {
        try {
          byte[] key = CryptoUtil.DeriveKey(iterations, "HMACSHA3_512", input, salt, keyLength);
          return key;
        } catch (System.Exception) {
        }
      }
      return null;
    }
    /// <summary>
    /// Each character becomes two bytes, high byte first, followed by two zero bytes. For example,
    /// "ab" becomes 00 61 00 62 00 00. An empty string gives an empty array with no terminator.
    /// </summary>
    public static byte[] ToBigEndianUnicode(string text) {
      if (text.Length > 0) {
        byte[] result = new byte[(text.Length + 1) * 2];
        int i;
        for (i = 0; i != text.Length; i++) {
          result[i * 2] = (byte)(text[i] >> 8);
          result[i * 2 + 1] = (byte)text[i];
        }
        return result;
      }
      else
        return new byte[0];
    }
  }
  class Pkcs7Bag {
    public ObjectList certificates = new ObjectList();
    public byte[] rawData = SecurityProviderBase.EmptyBytes;
    public CertificateWrapper PrimaryCertificate = null;
    /// <summary>
    /// The input must be a ContentInfo wrapping SignedData, otherwise error 271 is thrown. Unlike
    /// the other loaders, an empty certificate set leaves PrimaryCertificate null instead of
    /// throwing.
    /// </summary>
    public void ParseSignedData(byte[] data) {
      ContentInfoChoice info = new ContentInfoChoice();
      info.DecodeFully(data);
      if (!(info.ContentTagged.Inner is SignedData)) throw new ErrorCodeException(271, "Blob is not a correct PKCS7 structure.");
      SignedData signedData = (SignedData)info.ContentTagged.Inner;
      int i;
      for (i = 0; i < signedData.Certificates.ChildCount(); i++) {
        certificates.Add(signedData.Certificates.GetChild(i));
      }
      // PrimaryCertificate is taken from the list after NormalizeChain has run.
      AsnKeyEncoder.NormalizeChain(certificates);
      rawData = data;
      PrimaryCertificate = (certificates.GetCount() == 0) ? null : new CertificateWrapper((CertificateChoice)certificates.GetAt(0));
    }
  }
  /// <summary>
  /// Pairs a certificate structure with a key container filled from its subject public key info
  /// when the wrapper is constructed.
  /// </summary>
  class CertificateWrapper {
    public CertificateChoice CertificateStructure = null;
    public KeyStoreContainer PublicKeyHolder = null;
    public CertificateWrapper(CertificateChoice certificate) {
      CertificateStructure = certificate;
      this.PublicKeyHolder = new KeyStoreContainer();
      AsnKeyEncoder.ImportPublicKey(this.PublicKeyHolder, CertificateStructure.SignedDataChoice.CertificateInfo.PublicKeyInfo);
    }
    public CertificateWrapper(byte[] encoded) {
      CertificateStructure = new CertificateChoice();
      this.PublicKeyHolder = new KeyStoreContainer();
      CertificateStructure.DecodeFully(encoded);
      AsnKeyEncoder.ImportPublicKey(this.PublicKeyHolder, CertificateStructure.SignedDataChoice.CertificateInfo.PublicKeyInfo);
    }
    public byte[] GetEncoded() {
      // An empty array stands for a wrapper with no structure.
      return (CertificateStructure == null) ? SecurityProviderBase.EmptyBytes : CertificateStructure.GetEncoded2();
    }
  }
}
