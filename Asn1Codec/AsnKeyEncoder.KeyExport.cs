/*
 * Converts keys between in-memory key containers, provider key objects and DER/PEM encodings, and
 * also parses and formats several certificate-request fields. The export methods use BerStream to
 * build PKCS#8 private keys or SubjectPublicKeyInfo public keys, then wrap the DER in PEM.
 * ExportEncryptedPkcs8 can further encrypt the private key under a PBES2 password scheme. The
 * import methods fill a KeyStoreContainer from PEM, PPK or JWK input. BuildKeyData and
 * ImportKeyData copy fields between that container and KeyDataBase objects, switching on KeyType:
 * 1 is RSA, 2 is DSA, 3 is EC and 4 is EdDSA/OKP. The remaining helpers turn subject alternative
 * names, extended key usage and purpose flags to and from comma-separated text.
 */
using System;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

namespace Asn1Codec {
    internal sealed partial class AsnKeyEncoder {
        /// <summary>
        /// Builds an EC key PEM for curve AlgorithmId 0, 1, 2, 7, 8, 9 or 10; any other id yields
        /// an empty string. When d is true, or SecretKey is empty, the output is a
        /// SubjectPublicKeyInfo ("PUBLIC KEY"). Otherwise it is a PKCS#8 PrivateKeyInfo ("PRIVATE
        /// KEY") that wraps an ECPrivateKey. SignatureR and SignatureS hold the point's X and Y
        /// coordinates, as BuildKeyData also treats them.
        /// </summary>
        public static String ExportEcPem(CurveKeyPair b, Boolean d) {
            if ((b.AlgorithmId != 0)
                        && (b.AlgorithmId != 1)
                        && (b.AlgorithmId != 2)
                        && (b.AlgorithmId != 10)
                        && (b.AlgorithmId != 9)
                        && (b.AlgorithmId != 8) && (b.AlgorithmId != 7))
                return "";

            // i selects the private form: the caller must not force public output, and a non-empty
            // secret scalar must be present.
            Boolean i = (d == false) && ((b.SecretKey != null)
                        && (b.SecretKey.Length > 0));

            BerStream r = new BerStream();
            // u is the byte length of one coordinate; the curve branch below overwrites it. It
            // pads X and Y so the point has a fixed size, e.g. for P-256 it is 1 + 32 + 32 = 65
            // bytes.
            int u = 32;

            r.BeginSequence();
            // Only PrivateKeyInfo starts with a version INTEGER 0; SubjectPublicKeyInfo starts
            // directly with the algorithm SEQUENCE.
            if (i) r.WriteInteger(0);

            // The AlgorithmIdentifier is SEQUENCE { id-ecPublicKey, named-curve OID }, with the
            // curve given as the parameters.
            r.BeginSequence();
            r.WriteObjectIdentifier(EcKeyAlgorithm.OidEcPublicKey);

            if (b.AlgorithmId == 0) {
                r.WriteObjectIdentifier(CurveKeyPair.OidPrime256v1);
                u = 32;
            } else if (b.AlgorithmId == 1) {
                r.WriteObjectIdentifier(CurveKeyPair.OidSecp384r1);
                u = 48;
            } else if (b.AlgorithmId == 2) {
                r.WriteObjectIdentifier(CurveKeyPair.OidSecp521r1);
                u = 66;
            } else if (b.AlgorithmId == 10) {
                r.WriteObjectIdentifier(CurveKeyPair.OidSecp256k1);
                u = 32;
            } else if (b.AlgorithmId == 9) {
                r.WriteObjectIdentifier(CurveKeyPair.OidCurve32);
                u = 28;
            } else if (b.AlgorithmId == 8) {
                r.WriteObjectIdentifier(CurveKeyPair.OidCurve31);
                u = 24;
            } else if (b.AlgorithmId == 7) {
                r.WriteObjectIdentifier(CurveKeyPair.OidCurve9);
                u = 20;
            }

            // Closes the AlgorithmIdentifier before the key body, because both output forms share
            // this prefix.
            r.EndSequence();

            if (i) {
                // The ECPrivateKey SEQUENCE is nested inside the privateKey field opened here:
                // version 1, the scalar as an OCTET STRING, and an optional public point.
                r.BeginConstructed(4);
                r.BeginSequence();
                r.WriteInteger(1);
                r.WriteBytesWithTag(b.SecretKey, 4);

                // The public point is added only when both coordinates are present, so a key
                // holding just a scalar still exports.
                if ((b.SignatureR != null)
                            && (b.SignatureR.Length > 0)
                            && (b.SignatureS != null)
                            && (b.SignatureS.Length > 0)) {

                    ByteBuffer y = new ByteBuffer();

                    // 4 is the uncompressed-point prefix, followed by X and Y, each normalized to
                    // u bytes.
                    y.AppendByte(4);
                    y.Append(CurveKeyPair.NormalizeLength(b.SignatureR, u));
                    y.Append(CurveKeyPair.NormalizeLength(b.SignatureS, u));

                    // Tag 161 (0xA1) is the context-specific [1] explicit wrapper that
                    // ECPrivateKey uses for its publicKey BIT STRING.
                    r.BeginConstructed(161);
                    r.WriteBitStringWithTag(y.ToArray(), 3);
                    r.EndConstructed();
                }

                r.EndSequence();
                r.EndConstructed();
            } else {
                // Public form: the uncompressed point becomes the subjectPublicKey BIT STRING
                // directly after the AlgorithmIdentifier.
                ByteBuffer y2 = new ByteBuffer();

                y2.AppendByte(4);
                y2.Append(CurveKeyPair.NormalizeLength(b.SignatureR, u));
                y2.Append(CurveKeyPair.NormalizeLength(b.SignatureS, u));

                r.WriteBitStringWithTag(y2.ToArray(), 3);
            }

            r.EndSequence();
            // The PEM label follows the chosen structure, so callers can tell which form was
            // produced from the header alone.
            return TextUtil.FormatPem(TextUtil.ToPem(r.GetEncoded(), i ? "PRIVATE KEY" : "PUBLIC KEY"));
        }


        /// <summary>
        /// Builds a PEM for Curve25519- or Curve448-family keys and returns an empty string for any
        /// other family. The private form is a OneAsymmetricKey whose version is 1 when a public
        /// key is also present and 0 otherwise. The public form is a SubjectPublicKeyInfo whose BIT
        /// STRING carries the raw public key. d=true forces public output.
        /// </summary>
        public static String ExportOkpPem(CurveKeyPair b, Boolean d) {
            if ((b.IsCurve25519Family() == false) && (b.IsCurve448Family() == false))
                return "";

            Boolean i = (d == false) && ((b.PrivateKey != null)
                        && (b.PrivateKey.Length > 0));

            Boolean r = (b.PublicKey != null) && ((b.PublicKey.Length > 0) == true);

            BerStream u = new BerStream();

            u.BeginSequence();
            if (i) u.WriteInteger(r ? 1 : 0);

            u.BeginSequence();
            // The AlgorithmIdentifier has only an OID, with no parameters, since the OID alone
            // names the curve and its use.
            u.WriteObjectIdentifier(b.GetAlgorithmOid());
            u.EndSequence();

            if (i) {
                // The raw private key is an OCTET STRING nested inside the privateKey OCTET
                // STRING, so it is written inside this constructed wrapper.
                u.BeginConstructed(4);
                u.WriteBytesWithTag(b.PrivateKey, 4);
                u.EndConstructed();
                // Tag 129 (0x81) is the implicit context-specific [1] publicKey field; version 1
                // above is written only in this case.
                if (r) u.WriteBytesWithTag(b.PublicKey, 129);
            } else {
                u.WriteBitStringWithTag(b.PublicKey, 3);
            }

            u.EndSequence();
            return TextUtil.FormatPem(TextUtil.ToPem(u.GetEncoded(), i ? "PRIVATE KEY" : "PUBLIC KEY"));
        }

        public static GeneralNames ParseSubjectAltNames(String b) {
            GeneralNames d = new GeneralNames();
            string[] i = TextUtil.Split(b, ",");

            for (int r = 0; r < i.Length; r++) {
                string u = i[r];
                int y = u.IndexOf(':');

                if ((y > 0) && (y < u.Length)) {
                    // The key is lower-cased with the invariant culture and then matched by
                    // prefix, so "DNS", "dnsName" and "dns" all map to the same choice.
                    String aa = TextUtil.Substring(u, 0, y).ToLower(CultureInfo.InvariantCulture);
                    String ab = TextUtil.SubstringFrom(u, (y + 1));
                    int ac = 0;

                    GeneralName ae = new GeneralName();
                    ae.TextValue = ab;

                    // The choice numbers follow the GeneralName CHOICE: rfc822Name 1, dNSName 2,
                    // URI 6, iPAddress 7, registeredID 8. dirname, othername and any unknown key
                    // all throw.
                    if (aa.StartsWith("email", StringComparison.Ordinal))
                        ac = 1;
                    else if (aa.StartsWith("uri", StringComparison.Ordinal))
                        ac = 6;
                    else if (aa.StartsWith("dns", StringComparison.Ordinal))
                        ac = 2;
                    else if (aa.StartsWith("rid", StringComparison.Ordinal))
                        ac = 8;
                    else if (aa.StartsWith("ip", StringComparison.Ordinal))
                        ac = 7;
                    else if (aa.StartsWith("dirname", StringComparison.Ordinal))
                        throw new ErrorCodeException((aa + " not supported."));
                    else if (aa.StartsWith("othername", StringComparison.Ordinal))
                        throw new ErrorCodeException((aa + " not supported."));
                    else
                        throw new ErrorCodeException((aa + " not supported."));

                    // OR-ing 128 turns the choice number into a context-specific tag, e.g. dns
                    // gives 2 | 128 = 130 (0x82).
                    ae.SetTag(ac | 128);
                    d.AddChild(ae);
                } else {
                    throw new ErrorCodeException("Bad format in SubjectAltNames");
                }
            }

            return d;
        }
        /// <summary>
        /// Inverse of ParseSubjectAltNames: it decodes DER GeneralNames and joins "prefix:value"
        /// entries with commas. Entries whose TextValue is null are skipped without adding a
        /// separator. Choice 0 is written as the bare value, and choice 4 gets "dirname:" even
        /// though the parser rejects that key. Any other unlisted choice throws.
        /// </summary>
        public static String FormatSubjectAltNames(byte[] b) {
            GeneralNames d = new GeneralNames();
            d.DecodeFully(b);

            String i = "";

            for (int r = 0; r < d.ChildCount(); r++) {
                GeneralName u = (GeneralName)(d.GetChild(r));

                if (u.TextValue != null) {
                    if (i.Length > 0) {
                        i += ",";
                    }

                    switch (u.ChoiceTag) {
                    case 0:
                        break;
                    case 1:
                        i += "email:";
                        break;
                    case 2:
                        i += "dns:";
                        break;
                    case 4:
                        i += "dirname:";
                        break;
                    case 6:
                        i += "uri:";
                        break;
                    case 7:
                        i += "ip:";
                        break;
                    case 8:
                        i += "rid:";
                        break;
                    default:
                        throw new ErrorCodeException("SubjectAltName type is not supported.");
                    }

                    i += u.TextValue;
                }
            }

            return i;
        }

        /// <summary>
        /// Rounds the bit length of the byte array's numeric value up to a whole number of octets,
        /// in bits. For example, 2047 gives 2048, 2048 stays 2048, and a zero value gives 0.
        /// </summary>
        public static int RoundUpToOctets(byte[] b) {
            int d = new BigNumber(b).BitLength();
            return ((d + 7) / 8) * 8;
        }
        /// <summary>
        /// Estimates key size in bits from the public key material. RSA uses the modulus, and a
        /// bare INTEGER (the DSA public value) uses its own length. For id-ecPublicKey, the length
        /// comes from the point encoding. Any other material type yields 0.
        /// </summary>
        public static int GetKeyBitLength(SubjectPublicKeyInfo b) {
            Asn1Object d = b.PublicKeyMaterial;

            if (d is RsaPublicKeyStructure) {
                return RoundUpToOctets(((RsaPublicKeyStructure) d).Modulus.Contents);
            } else if (d is Asn1RawInteger) {
                return RoundUpToOctets(((Asn1RawInteger) d).Contents);
            } else if (d is Asn1BitString) {
                byte[] point = ((Asn1BitString) d).Contents;
                // For an EC point, an uncompressed encoding (first byte 4) has two coordinates
                // after the prefix: 65 bytes gives (65-1)/2*8 = 256. Any other prefix is taken as
                // one coordinate: 33 bytes gives 32*8 = 256. Points of one byte or less, and
                // non-EC bit strings, fall through to RoundUpToOctets.
                if (b.Algorithm.Algorithm.ObjectId.Equals("1.2.840.10045.2.1") && point.Length > 1) return (point[0] == 4 ? (point.Length - 1) / 2 : point.Length - 1) * 8;
                return RoundUpToOctets(point);
            }

            return 0;
        }

        /// <summary>
        /// Maps the SubjectPublicKeyInfo algorithm OID to a short name: rsaEncryption, DSA,
        /// id-ecPublicKey, or Ed25519/Ed448 (both reported as "EdDSA"). Any other OID yields an
        /// empty string.
        /// </summary>
        public static string GetAlgorithmName(SubjectPublicKeyInfo b) {
            String d = b.Algorithm.Algorithm.ObjectId;

            if (d.Equals("1.2.840.113549.1.1.1")) {
                return "RSA_RSA";
            } else if (d.Equals("1.2.840.10040.4.1")) {
                return "X957_DSA";
            } else if (d.Equals("1.2.840.10045.2.1")) {
                return "IdEcPublicKey";
            } else if (d.Equals("1.3.101.112") || d.Equals("1.3.101.113")) {
                return "EdDSA";
            }

            return "";
        }

        /// <summary>
        /// Gets a key factory for the named algorithm, asking for the "BCFIPS" provider when FIPS
        /// mode is active. Any failure is rethrown as a CryptographicException that carries only
        /// the original message.
        /// </summary>
        public static AlgorithmKeyFactory CreateCryptoProvider(String b) {
            try {
                if (CryptoProvider.IsFipsProvider()) return AlgorithmKeyFactory.ForAlgorithmAndParam(b, "BCFIPS");
                return AlgorithmKeyFactory.ForAlgorithm(b);
            } catch (Exception e) {
                throw new CryptographicException(e.Message);
            }
        }
        /// <summary>
        /// Turns a SubjectPublicKeyInfo into a provider public key, choosing the branch by the
        /// decoded material type: RSA structure, bare INTEGER (DSA) or BIT STRING (EC/EdDSA). Any
        /// failure inside a branch becomes error 280, and an unknown material type also raises 280.
        /// </summary>
        public static IPublicKey ValidateKeyData(SubjectPublicKeyInfo b) {
            IPublicKey d = null;
            Asn1Object i = b.PublicKeyMaterial;

            if (i is RsaPublicKeyStructure) {
                try {
                    AlgorithmKeyFactory r = CreateCryptoProvider("RSA");

                    // The leading 1 makes each BigNumber positive whatever the top bit of the DER
                    // contents, so a modulus with its high bit set is not read as negative.
                    BigNumber u = new BigNumber(1, ((RsaPublicKeyStructure) i).Modulus.Contents);
                    BigNumber y = new BigNumber(1, ((RsaPublicKeyStructure) i).Exponent.Contents);

                    d = r.CreatePublicKey(new RsaPublicKeySpec(u, y));
                } catch (Exception e) {
                    String s = "Could not validate key data.";
                    throw new ErrorCodeException(280, s);
                }
            } else if (i is Asn1RawInteger) {
                try {
                    DsaParameters aa = new DsaParameters();
                    // DSA domain parameters p, q and g are not in the key material; they come from
                    // the AlgorithmIdentifier parameters, which must be present and decode as
                    // DsaParameters.
                    aa.DecodeFully(b.Algorithm.Parameters.GetEncoded());

                    BigNumber ab = new BigNumber(1, ((Asn1RawInteger) i).Contents);
                    BigNumber ac = new BigNumber(1, aa.Prime.Contents);
                    BigNumber ae = new BigNumber(1, aa.SubPrime.Contents);
                    BigNumber af = new BigNumber(1, aa.Generator.Contents);

                    DsaParameterSet ag = new DsaPublicKeySpec(ab, ac, ae, af);

                    AlgorithmKeyFactory r = CreateCryptoProvider("DSA");
                    d = r.CreatePublicKey(ag);
                } catch (Exception e) {
                    String s = "Could not validate key data.";
                    throw new ErrorCodeException(280, s);
                }
            } else if (i is Asn1BitString) {
                try {
                    String ai = "";

                    // For EC keys the parameters hold the named-curve OID. Ed25519/Ed448 keys
                    // carry no parameters, so the algorithm OID itself identifies the curve.
                    Asn1Object aj = b.Algorithm.Parameters;
                    if (aj.Enabled)
                        ai = ((Asn1ObjectIdentifier) aj).ObjectId;

                    if (aj.Enabled == false) {
                        aj = b.Algorithm.Algorithm;
                        ai = ((Asn1ObjectIdentifier) aj).ObjectId;
                    }

                    int ak = CurveKeyPair.AlgorithmIdFromOid(ai);

                    if (ai.Equals(CurveKeyPair.OidEd25519) || ai.Equals(CurveKeyPair.OidEd448)) {
                        EdDsaAlgorithm am = new EdDsaAlgorithm(ak);
                        d = new EdDsaPublicKey(((Asn1BitString) i).Contents, am);
                    } else {
                        EcDomainParameters an = EcKeyData.GetCurve(ak);

                        // After any leading zero is stripped, the point is split by
                        // ImportSignature into SignatureR/SignatureS, which are used below as X
                        // and Y.
                        byte[] ao = CryptoUtil.StripLeadingZero(((Asn1BitString) i).Contents);
                        CurveKeyPair ap = new CurveKeyPair();

                        ap.SetAlgorithmOid(ai);
                        ap.ImportSignature(ao);

                        d = new EcPublicKeyData(new BigNumber(1, ap.SignatureR), new BigNumber(1, ap.SignatureS), an, ai);
                    }
                } catch (Exception e) {
                    String s = "Could not validate key data.";
                    throw new ErrorCodeException(280, s);
                }
            } else {
                throw new ErrorCodeException(280, "Unrecognized public key format.");
            }

            return d;
        }
        public static string ExportPublicPem(SubjectPublicKeyInfo b) {
            return TextUtil.FormatPem(TextUtil.ToPem(b.GetEncoded(), "PUBLIC KEY"));
        }


        /// <summary>
        /// Collects the extensions found in PKCS#9 extensionRequest attributes of a request; every
        /// other attribute type is skipped. Only the first value of each matching attribute is
        /// read. Each extension is marked non-critical, whatever the input says.
        /// </summary>
        public static Extensions ParseExtensionRequests(SetOfAttributeValues d) {
            Extensions i = new Extensions();

            for (int r = 0; r < d.ChildCount(); r++) {
                VersionedSequenceBase u = (VersionedSequenceBase) d.GetChild(r);
                String y = u.Version.ObjectId;

                if (!y.Equals("1.2.840.113549.1.9.14")) continue;

                Asn1Object aa = u.Attributes.GetChild(0);
                BerStream ab = new BerStream(aa.Contents);

                int ac = 0;
                BerStream ae = null;

                // The extension SEQUENCEs are read by index until ReadNestedAt throws; that
                // exception is the only way the loop ends.
                while (true) {
                    try {
                        ae = ab.ReadNestedAt(ac);
                    } catch (Exception) {
                        break;
                    }

                    // Element 0 of each extension is its OID and element 1 its value; only the
                    // value's buffer is kept as the extension contents.
                    String af = ae.ReadOidStringAt(0);
                    BerStream ag = ae.ReadNestedAt(1);

                    Extension ah = new Extension();

                    ah.ExtnId.ObjectId = af;

                    ah.ExtnValue.Contents = ag.Buffer;

                    ah.Critical.Enabled = false;
                    i.AddChild(ah);

                    ac++;
                }
            }

            return i;
        }

        /// <summary>
        /// Converts Extensions into Attachment entries of (OID, value bytes, critical).
        /// </summary>
        public static ObjectList ToExtensionList(Extensions d) {
            ObjectList i = new ObjectList();

            for (int r = 0; r < d.ChildCount(); r++) {
                Extension u = (Extension)(d.GetChild(r));

                // An extension counts as critical only when its BOOLEAN is present and its first
                // content byte is non-zero; DER TRUE is 0xFF, and an absent field means false.
                i.Add(new Attachment(u.ExtnId.ObjectId, u.ExtnValue.Contents, (u.Critical.IsEnabled() && (u.Critical.Contents[0] != 0))));
            }

            return i;
        }

        /// <summary>
        /// Decodes a DER ExtendedKeyUsage and returns its purpose OIDs joined by ", ". Null or
        /// empty input gives an empty string.
        /// </summary>
        public static String ExtendedKeyUsageText(byte[] b) {
            if ((b == null) || (b.Length == 0)) return "";

            String d = "";

            ExtKeyUsage r = new ExtKeyUsage();
            r.DecodeFully(b);

            for (int u = 0; u < r.ChildCount(); u++) {
                d = d + (d.Length > 0 ? ", " : "")
                            + ((Asn1ObjectIdentifier) r.GetChild(u)).ObjectId;
            }

            return d;
        }

        /// <summary>
        /// Inverse of ExtendedKeyUsageText: each comma-separated entry is trimmed and stored as an
        /// OID, and the list is returned DER-encoded.
        /// </summary>
        public static byte[] ParseExtendedKeyUsage(String b) {
            ExtKeyUsage d = new ExtKeyUsage();
            String[] i = TextUtil.Split(b, ",");

            for (int r = 0; r < i.Length; r++) {
                String u = i[r].Trim();
                Asn1ObjectIdentifier y = new Asn1ObjectIdentifier();

                y.ObjectId = u;
                d.AddChild(y);
            }

            return d.GetEncoded();
        }

        /// <summary>
        /// Decodes a DER BIT STRING and returns only the lowest 8 bits of the integer
        /// TextUtil.ReadInteger reads from its contents. Null or empty input gives 0.
        /// </summary>
        public static int GetFirstByte(byte[] b) {
            if ((b == null) || (b.Length == 0)) return 0;

            Asn1BitString d = new Asn1BitString();
            d.DecodeFully(b);

            int i = TextUtil.ReadInteger(d.Contents, 0, d.Contents.Length);

            return (i & 0xFF);
        }

        /// <summary>
        /// ORs together the flag from Counters for every entry that matches a KeyUsageNames entry
        /// at the same index, ignoring case. Names that match nothing add no bits, so unknown names
        /// are silently dropped and an empty string yields 0.
        /// </summary>
        public static int ParsePurposeFlags(String b) {
            int d = 0;
            string[] i = TextUtil.Split(b, ",");

            for (int r = 0; r < i.Length; r++) {
                String u = i[r].Trim();

                for (int y = 0; y < KeyUsageNames.Length; y++) {
                    if (TextUtil.EqualsIgnoreCase(u, KeyUsageNames[y])) {
                        d |= Counters[y];
                    }
                }
            }

            return d;
        }

        /// <summary>
        /// Inverse of ParsePurposeFlags. A name is listed when every bit of its Counters entry is
        /// set. Bits left over after all entries are shown once, in hex, as "Other Purposes".
        /// </summary>
        public static string FormatPurposeFlags(int b) {
            if (b == 0) return "";

            string d = "";

            for (int i = 0; i < Counters.Length; i++) {
                if ((b & Counters[i]) == Counters[i]) {
                    if (d.Length > 0) d += ", ";
                    d += KeyUsageNames[i];
                }

                // An entry's bits are cleared whether or not all of them were set. A partial
                // multi-bit match therefore disappears without being named, and only bits outside
                // every entry reach the "Other Purposes" branch.
                b &= ~Counters[i];
            }

            if (b != 0) {
                if (d.Length > 0) d += ", ";
                d += "Other Purposes: " + TextUtil.ToHex(b, 4);
            }

            return d;
        }

        /// <summary>
        /// Reads a whole file into memory in 64 KiB chunks. A missing file returns
        /// SecurityProviderBase.EmptyBytes instead of throwing. Any read failure becomes error 305
        /// with the path in the message.
        /// </summary>
        public static byte[] ReadFileBytes(String b) {
            FileHandle d = new FileHandle(b);

            if (d.Exists() == false)
                return SecurityProviderBase.EmptyBytes;

            ByteBuffer i = new ByteBuffer();
            byte[] r = new byte[65536];
            int u = 0;

            FileReadStream y = null;

            try {
                y = new FileReadStream(d);

                while ((u = y.Read(r)) > 0) {
                    i.Append(r, 0, u);
                }

                y.Close();
            } catch (Exception) {
                throw new ErrorCodeException(305, "Could not read file (" + d.GetPath() + ").");
            } finally {
                // Close runs again here, so a failed read still releases the stream. Errors from
                // this second close are swallowed, so they cannot hide the 305 error or the
                // result.
                if (y != null) {
                    try {
                        y.Close();
                    } catch (Exception) {}
                }
            }

            return i.ToArray();
        }

        /// <summary>
        /// Wraps DER private-key bytes d in a PKCS#8 EncryptedPrivateKeyInfo protected by password
        /// b. It uses PBES2 with PBKDF2 (8-byte random salt, 2048 iterations) and DES-EDE3-CBC with
        /// an 8-byte random IV. The same salt, iteration count and IV are passed to
        /// EncryptPemPayload, so the header always matches the ciphertext.
        /// </summary>
        public static byte[] EncryptPkcs8Key(String b, byte[] d) {
            int i = 2048;
            String r = "1.2.840.113549.1.5.13";
            String u = "1.2.840.113549.1.5.12";
            String y = "1.2.840.113549.3.7";
            byte[] aa = CryptoUtil.GenerateRandomBytes(8);
            byte[] ab = CryptoUtil.GenerateRandomBytes(8);

            // PBKDF2-params holds just the salt and the iteration count. The PRF is left out
            // because hmacSHA1, which EncryptPemPayload is given, is the default, and keyLength is
            // optional.
            BerStream ac = new BerStream();
            ac.WriteOctetString(aa);
            ac.WriteInteger(i);
            ac.UseSequenceTag();

            BerStream ae = new BerStream();
            ae.WriteObjectIdentifier(u);
            ae.WriteEncodedStream(ac);
            ae.UseSequenceTag();

            // The streams are reused from the inside out. This one starts the PBES2-params
            // SEQUENCE: the key-derivation function first, then the encryption scheme with its IV.
            ac = new BerStream();
            ac.WriteEncodedStream(ae);

            ae = new BerStream();
            ae.WriteObjectIdentifier(y);
            ae.WriteOctetString(ab);
            ae.UseSequenceTag();

            ac.WriteEncodedStream(ae);
            ac.UseSequenceTag();

            // The outer AlgorithmIdentifier is SEQUENCE { PBES2 OID, PBES2-params }.
            ae = new BerStream();
            ae.WriteObjectIdentifier(r);
            ae.WriteEncodedStream(ac);
            ae.UseSequenceTag();

            ac = new BerStream();
            ac.WriteEncodedStream(ae);

            // The final structure is SEQUENCE { encryptionAlgorithm, encryptedData OCTET STRING }.
            // The ciphertext is computed last because its length is not known until then.
            byte[] af = EncryptPemPayload(d, b, "DES-EDE3-CBC", aa, false, "hmacsha1", i, ab);
            ac.WriteOctetString(af);

            ac.UseSequenceTag();
            return ac.GetEncoded();
        }
        /// <summary>
        /// Builds a SubjectPublicKeyInfo from a key container by exporting its public PEM and
        /// decoding the DER again. RSA and DSA parameters are normalized in place first, so the
        /// caller's container is changed. Unsupported key types throw error 288.
        /// </summary>
        public static SubjectPublicKeyInfo CreatePublicKey(KeyStoreContainer b) {
            SubjectPublicKeyInfo d = new SubjectPublicKeyInfo();

            if (b.IsRsa() == true) CryptoUtil.NormalizeRsaParameters(ref b.RsaParameters);
            if (b.IsDsa() == true) CryptoUtil.NormalizeDsaParameters(ref b.DsaParameters);

            byte[] i = TextUtil.FromPem(TextUtil.GetBytes(Asn1Codec.AsnKeyEncoder.ExportUnencryptedPkcs8(b)), "PUBLIC KEY");

            d.DecodeFully(i);
            return d;
        }
        /// <summary>
        /// Re-encodes the SubjectPublicKeyInfo as PEM so ImportKeyText takes its public-key path.
        /// The container is reset and then refilled from the parsed key.
        /// </summary>
        public static void ImportPublicKey(KeyStoreContainer b , SubjectPublicKeyInfo d) {
            String i = TextUtil.FormatPem(TextUtil.ToPem(d.GetEncoded(), "PUBLIC KEY"));

            Asn1Codec.AsnKeyEncoder.ImportKeyText(b, i);
        }
        /// <summary>
        /// Parses a PEM private key into a temporary container and converts it to a KeyDataBase,
        /// passing an empty string to Initialize.
        /// </summary>
        public static KeyDataBase ReadPrivateKey(String b) {
            KeyStoreContainer d = new KeyStoreContainer();
            ImportPemPrivateKey(d, b);

            return BuildKeyData(d, "");
        }
        public static KeyDataBase ReadPublicKey(String b) {
            KeyStoreContainer d = new KeyStoreContainer();
            ImportPemPublicKey(d, b);

            return BuildKeyData(d, "");
        }
        /// <summary>
        /// Copies a container's raw parameter bytes into the key object for its KeyType. Each field
        /// is set only when its array is non-empty, and each is read as an unsigned big number. A
        /// KeyType outside 1 to 4 returns null.
        /// </summary>
        public static KeyDataBase BuildKeyData(KeyStoreContainer b, string d) {
            KeyDataBase i = null;

            if (b.KeyType == 1) {
                RsaKeyData r = new RsaKeyData();

                if ((b.RsaParameters.Modulus != null)
                            && (b.RsaParameters.Modulus.Length > 0))
                    r.Modulus = new BigNumber(1, b.RsaParameters.Modulus);

                if ((b.RsaParameters.Exponent != null)
                            && (b.RsaParameters.Exponent.Length > 0))
                    r.PublicExponent = new BigNumber(1, b.RsaParameters.Exponent);

                if ((b.RsaParameters.D != null) && (b.RsaParameters.D.Length > 0))
                    r.PrivateExponent = new BigNumber(1, b.RsaParameters.D);

                if ((b.RsaParameters.P != null) && (b.RsaParameters.P.Length > 0))
                    r.PrimeP = new BigNumber(1, b.RsaParameters.P);

                if ((b.RsaParameters.Q != null) && (b.RsaParameters.Q.Length > 0))
                    r.PrimeQ = new BigNumber(1, b.RsaParameters.Q);

                if ((b.RsaParameters.DP != null) && (b.RsaParameters.DP.Length > 0))
                    r.Exponent1 = new BigNumber(1, b.RsaParameters.DP);

                if ((b.RsaParameters.DQ != null) && (b.RsaParameters.DQ.Length > 0))
                    r.Exponent2 = new BigNumber(1, b.RsaParameters.DQ);

                if ((b.RsaParameters.InverseQ != null) && (b.RsaParameters.InverseQ.Length > 0))
                    r.Coefficient = new BigNumber(1, b.RsaParameters.InverseQ);

                r.Initialize(d);
                i = r;
            }
            else if (b.KeyType == 3) {
                EcKeyData u = new EcKeyData();

                // The EC point and curve id are set only when both coordinates exist, so a
                // container holding only a scalar leaves them unset.
                if ((b.EcParameters.SignatureR != null) && (b.EcParameters.SignatureS != null)
                            && (b.EcParameters.SignatureR.Length > 0)
                            && (b.EcParameters.SignatureS.Length > 0)) {

                    u.PointX = new BigNumber(1, b.EcParameters.SignatureR);
                    u.PointY = new BigNumber(1, b.EcParameters.SignatureS);
                    u.CurveId = b.EcParameters.AlgorithmId;
                }

                if ((b.EcParameters.SecretKey != null) && (b.EcParameters.SecretKey.Length > 0))
                    u.PrivateScalar = new BigNumber(1, b.EcParameters.SecretKey);

                u.Initialize(d);
                i = u;
            }
            else if (b.KeyType == 4) {
                // An EdDSA key carries along the container's "comment" attribute, with null
                // replaced by an empty string.
                String y = (String) NetworkHelper.GetDictionaryValue(b.Attributes, "comment");

                i = new EdDsaKeyData(b.EdParameters.AlgorithmId, b.EdParameters.PublicKey, b.EdParameters.PrivateKey,
                            (y == null) ? "" : y, d);
            }
            else if (b.KeyType == 2) {
                DsaKeyData aa = new DsaKeyData();

                if ((b.DsaParameters.P != null) && (b.DsaParameters.P.Length > 0))
                    aa.P = new BigNumber(1, b.DsaParameters.P);

                if ((b.DsaParameters.Q != null) && (b.DsaParameters.Q.Length > 0))
                    aa.Q = new BigNumber(1, b.DsaParameters.Q);

                if ((b.DsaParameters.G != null) && (b.DsaParameters.G.Length > 0))
                    aa.G = new BigNumber(1, b.DsaParameters.G);

                if ((b.DsaParameters.Y != null) && (b.DsaParameters.Y.Length > 0))
                    aa.PublicKey2 = new BigNumber(1, b.DsaParameters.Y);

                if ((b.DsaParameters.X != null) && (b.DsaParameters.X.Length > 0))
                    aa.PrivateKey2 = new BigNumber(1, b.DsaParameters.X);

                aa.Initialize(d);
                i = aa;
            }

            return i;
        }

        /// <summary>
        /// A container holding private key data is exported as an unencrypted private PEM, since
        /// the password is empty. Any other container is exported as its public PEM.
        /// </summary>
        public static string ExportKeyText(KeyStoreContainer b) {
            return b.HasKeyData() ? ExportEncryptedPkcs8(b, "") : Asn1Codec.AsnKeyEncoder.ExportUnencryptedPkcs8(b);
        }

        /// <summary>
        /// Exports only the public key of each type; true makes ExportEcPem and ExportOkpPem skip
        /// the private form. KeyType values outside 1 to 4 throw error 288.
        /// </summary>
        public static string ExportUnencryptedPkcs8(KeyStoreContainer b) {
            switch (b.KeyType) {
            case 1:
                return Asn1Codec.AsnKeyEncoder.EncodeRsaPem(b.ExportRsaPublicParameters());
            case 2:
                return Asn1Codec.AsnKeyEncoder.EncodeDsaPem(b.ExportDsaPublicParameters());
            case 3:
                return Asn1Codec.AsnKeyEncoder.ExportEcPem(b.ExportEcPublicParameters(), true);
            case 4:
                return Asn1Codec.AsnKeyEncoder.ExportOkpPem(b.ExportEdPublicParameters(), true);
            }

        throw new ErrorCodeException (288, "Cannot export to PKCS8.");
        }

        /// <summary>
        /// Exports the private key PEM for the container's type. A null or empty password d returns
        /// it as is. Otherwise the PEM body is taken out, encrypted by EncryptPkcs8Key, and wrapped
        /// as "ENCRYPTED PRIVATE KEY".
        /// </summary>
        public static String ExportEncryptedPkcs8(KeyStoreContainer b, String d) {
            String i;

            switch (b.KeyType) {
            case 1:
                i = Asn1Codec.AsnKeyEncoder.EncodeRsaPem(b.ExportRsaPrivateParameters());
                break;
            case 2:
                i = Asn1Codec.AsnKeyEncoder.EncodeDsaPem(b.ExportDsaPrivateParameters());
                break;
            case 3:
                i = Asn1Codec.AsnKeyEncoder.ExportEcPem(b.ExportEcPrivateParameters(), false);
                break;
            case 4:
                i = Asn1Codec.AsnKeyEncoder.ExportOkpPem(b.ExportEdPrivateParameters(), false);
                break;
            default:
                throw new ErrorCodeException(288, "Cannot export to PKCS8.");
            }

            if (TextUtil.IsNullOrEmpty(d)) return i;

            byte[] r = TextUtil.FromPem(TextUtil.GetBytes(i), "PRIVATE KEY");
            byte[] u = EncryptPkcs8Key(d, r);

            return TextUtil.FormatEncryptedPem(TextUtil.ToPem(u, "ENCRYPTED PRIVATE KEY"));
        }
        /// <summary>
        /// Fills a container from a KeyDataBase, reset first so fields from any earlier key do not
        /// remain. Only non-null components are copied. An unrecognized key type leaves the
        /// container empty.
        /// </summary>
        public static void ImportKeyData(KeyStoreContainer b, KeyDataBase d) {
            b.Reset();
    
            if (d.GetKeyType() == 1) {
                RsaKeyData i = (RsaKeyData) d;
                b.KeyType = 1;

                if (i.PublicExponent != null) b.RsaParameters.Exponent      = i.PublicExponent.ToByteArray();
                if (i.Modulus != null) b.RsaParameters.Modulus       = i.Modulus.ToByteArray();
                if (i.PrimeP != null) b.RsaParameters.P             = i.PrimeP.ToByteArray();
                if (i.PrimeQ != null) b.RsaParameters.Q             = i.PrimeQ.ToByteArray();
                if (i.Exponent1 != null) b.RsaParameters.DP            = i.Exponent1.ToByteArray();
                if (i.Exponent2 != null) b.RsaParameters.DQ            = i.Exponent2.ToByteArray();
                if (i.Coefficient != null) b.RsaParameters.InverseQ      = i.Coefficient.ToByteArray();
                if (i.PrivateExponent != null) b.RsaParameters.D             = i.PrivateExponent.ToByteArray();
            } else if (d.GetKeyType() == 2) {
                DsaKeyData r = (DsaKeyData) d;
                b.KeyType = 2;

                if (r.P != null) b.DsaParameters.P = r.P.ToByteArray();
                if (r.Q != null) b.DsaParameters.Q = r.Q.ToByteArray();
                if (r.G != null) b.DsaParameters.G = r.G.ToByteArray();
                if (r.PublicKey2 != null) b.DsaParameters.Y = r.PublicKey2.ToByteArray();
                if (r.PrivateKey2 != null) b.DsaParameters.X = r.PrivateKey2.ToByteArray();
            } else if (d.GetKeyType() == 3) {
                EcKeyData u = (EcKeyData) d;
                b.KeyType = u.GetKeyType();

                // AlgorithmId must be set before the coordinates, because GetKeyByteLength depends
                // on the curve and fixes the padded length of X, Y and the scalar.
                b.EcParameters.AlgorithmId = u.CurveId;

                if (u.PointX != null) b.EcParameters.SignatureR =
                    CurveKeyPair.NormalizeLength(u.PointX.ToByteArray(), b.EcParameters.GetKeyByteLength());

                if (u.PointY != null) b.EcParameters.SignatureS =
                    CurveKeyPair.NormalizeLength(u.PointY.ToByteArray(), b.EcParameters.GetKeyByteLength());

                if (u.PrivateScalar != null) b.EcParameters.SecretKey =
                    CurveKeyPair.NormalizeLength(u.PrivateScalar.ToByteArray(), b.EcParameters.GetKeyByteLength());
            } else if (d.GetKeyType() == 4) {
                EdDsaKeyData y = (EdDsaKeyData) d;
                b.KeyType = y.GetKeyType();

                    b.EdParameters.AlgorithmId = y.AlgorithmId;
                    if (y.GetPublicKey() != null) b.EdParameters.PublicKey = y.PublicData;
                    if (y.GetPrivateKey() != null) b.EdParameters.PrivateKey = y.PrivateData;
            }
        }

        /// <summary>
        /// Loads a PuTTY PPK key, where d is the file text and i the passphrase.
        /// IsValidPuttyKeyFile fills r with header fields and u with the Public and Private blobs.
        /// The algorithm name read from the public blob selects how the remaining fields of both
        /// blobs are read.
        /// </summary>
        public static void LoadPpkKey(KeyStoreContainer b, string d, string i) {
            Hashtable r = new Hashtable();
            Hashtable u = new Hashtable();

            if (IsValidPuttyKeyFile(d, r, u) == false)
                throw new ErrorCodeException(271, "Cannot open certificate store: " +
                        "PPK encoding method is unknown.");

            string y = (string) NetworkHelper.GetDictionaryValue(r, "Encryption");
            string aa = (string) NetworkHelper.GetDictionaryValue(u, "Public");
            string ab = (string) NetworkHelper.GetDictionaryValue(u, "Private");
            byte[] ac = null;

            // Only version-3 files encrypted with aes256-cbc derive key material with Argon2,
            // using the parameters and salt from the headers. In every other case ac stays null
            // when it reaches DecryptOpenSshPayload.
            if (r.ContainsKey("PuTTY-User-Key-File-3")
                        && (TextUtil.EqualsIgnoreCase(y, "aes256-cbc"))) {
                try {
                    Argon2Engine ae = new Argon2Engine();
                    byte[] af = TextUtil.GetUtf8Bytes(i);

                    ae.SetKdfType((string) NetworkHelper.GetDictionaryValue(r, "Key-Derivation"));
                    ae.SetMemoryCost(int.Parse((string) NetworkHelper.GetDictionaryValue(r, "Argon2-Memory")));
                    ae.SetTimeCost(int.Parse((string) NetworkHelper.GetDictionaryValue(r, "Argon2-Passes")));
                    ae.SetParallelism(int.Parse((string) NetworkHelper.GetDictionaryValue(r,
                                    "Argon2-Parallelism")));
                    ae.SetSecret(TextUtil.FromHex((string) NetworkHelper.GetDictionaryValue(r, "Argon2-Salt")));
                    ac = ae.ComputeHash(af, 0, af.Length);
                } catch (Exception e) {
                    throw new ErrorCodeException(280, KeyAlgorithmName);
                }
            }

            // The private blob is passed through DecryptOpenSshPayload and the public blob is read
            // as is. Both become PacketBuffers read in the order the fields appear.
            PacketBuffer ag = new PacketBuffer(Asn1Codec.AsnKeyEncoder.DecryptOpenSshPayload(Asn1Codec.AsnKeyEncoder.EnsurePositiveInteger(TextUtil.GetUtf8Bytes(ab)), ac, i, y));
            PacketBuffer ah = new PacketBuffer(Asn1Codec.AsnKeyEncoder.EnsurePositiveInteger(TextUtil.GetUtf8Bytes(aa)));

            String ai = "";

            try {
                // The public blob starts with the algorithm name. If it cannot be read, the input
                // is reported as malformed with error 271.
                ai = ah.ReadString();
            } catch (ErrorCodeException e) {
                String ak = "Cannot open certificate store: Unknown key " +
                        "structure. Please verify that the " +
                        "PEM data is correctly encoded.";

                throw new ErrorCodeException(e, 271, ak);
            }

            if (TextUtil.EqualsIgnoreCase(ai, "ssh-rsa")) {
                b.KeyType = 1;

                try {
                    // The RSA public blob holds e and then n. The private blob holds d, p, q and
                    // the CRT coefficient; DP and DQ are not read.
                    b.RsaParameters.Exponent = ah.ReadBlob();
                    b.RsaParameters.Modulus  = ah.ReadBlob();
                    b.RsaParameters.D        = ag.ReadBlob();
                    b.RsaParameters.P        = ag.ReadBlob();
                    b.RsaParameters.Q        = ag.ReadBlob();
                    b.RsaParameters.InverseQ = ag.ReadBlob();
                } catch (Exception e) {
                    throw new ErrorCodeException(280, KeyAlgorithmName);
                }
            } else if (TextUtil.EqualsIgnoreCase(ai, "ssh-dss")) {
                b.KeyType = 2;

                try {
                    b.DsaParameters.P = ah.ReadBlob();
                    b.DsaParameters.Q = ah.ReadBlob();
                    b.DsaParameters.G = ah.ReadBlob();
                    b.DsaParameters.Y = ah.ReadBlob();
                    // DSA's public blob has p, q, g and y; the private blob has only x.
                    b.DsaParameters.X = ag.ReadBlob();
                } catch (Exception e) {
                    throw new ErrorCodeException(280, KeyAlgorithmName);
                }
            } else if (TextUtil.EqualsIgnoreCase(ai, "ssh-ed25519") || (TextUtil.EqualsIgnoreCase(ai, "ssh-ed448"))) {
                byte[] am;
                byte[] an;

                b.KeyType = 4;

                try {
                    am = ag.ReadBlob();
                    an = ah.ReadBlob();
                } catch (Exception e) {
                    throw new ErrorCodeException(280, KeyAlgorithmName);
                }

                // Ed25519 maps to AlgorithmId 3 and Ed448 to 4, the same ids ParseJwkKey uses for
                // those curves.
                b.EdParameters.AlgorithmId = TextUtil.EqualsIgnoreCase(ai, "ssh-ed25519") ? 3 : 4;
                b.EdParameters.PublicKey = an;
                b.EdParameters.PrivateKey = am;
            } else if (TextUtil.EqualsIgnoreCase(ai, "ecdsa-sha2-nistp256") || TextUtil.EqualsIgnoreCase(ai, "ecdsa-sha2-nistp384")
                        || (TextUtil.EqualsIgnoreCase(ai, "ecdsa-sha2-nistp521"))) {
                b.KeyType = 3;

                try {
                    // After the name, the ECDSA public blob repeats the curve identifier, then the
                    // point; ImportSignature splits the point into SignatureR and SignatureS.
                    b.EcParameters.AlgorithmId = EcKeyData.GetCurveId(ah.ReadString());
                    b.EcParameters.ImportSignature(ah.ReadBlob());
                    b.EcParameters.SecretKey = ag.ReadBlob();
                } catch (Exception e) {
                    throw new ErrorCodeException(280, KeyAlgorithmName);
                }
            } else {
                throw new ErrorCodeException(271, "Cannot open certificate store: " +
                        "Unrecognized SSH public key algorithm.");
            }
        }

        /// <summary>
        /// Fills a container from JWK JSON text. "kty" must be RSA (1), EC (3) or OKP (4),
        /// otherwise error 271 is thrown. Every top-level member is then read in order and matched
        /// by name to the key fields of that type. Missing required members are checked only after
        /// all members are read.
        /// </summary>
        public static void ParseJwkKey(KeyStoreContainer b, String d) {
            JsonStreamParser i = new JsonStreamParser(null, new Object());
            i.SetParseFlags(0x1);
            i.SetIgnoreEmptyText(true);
            i.SetBuildDom(true);
            i.FeedText(d);

            if (i.TrySelectPath("/json/kty")) {
                string r = i.GetCurrentValue();

                if (r.Equals("RSA")) {
                    b.KeyType = 1;
                } else if (r.Equals("EC")) {
                    b.KeyType = 3;
                } else if (r.Equals("OKP")) {
                    b.KeyType = 4;
                } else {
                    throw new ErrorCodeException(271, "Unsupported 'kty'.");
                }
            } else {
                throw new ErrorCodeException(271, "No 'kty' found.");
            }

            i.RequirePath("/json/");

            // RequirePath("/json/") selects the root object, so the matched nodes are its
            // top-level members, which are visited one by one.
            ObjectList u = i.GetMatchedNodes();

            for (int y = 0; y < u.GetCount(); y++) {
                PathNode aa = (PathNode)u.GetAt(y);
                String ab = aa.GetName();

                i.RequirePath("/json/" + ab);
                String ac = i.GetCurrentValue();

                if (b.KeyType == 3) {
                    if ("crv".Equals(ab)) {
                        // JWK curve names map to the AlgorithmId values that ExportEcPem expects,
                        // e.g. "P-384" becomes 1, which exports with the secp384r1 OID and 48-byte
                        // coordinates.
                        if ("P-256".Equals(ac)) b.EcParameters.AlgorithmId = 0;
                        else if ("P-384".Equals(ac)) b.EcParameters.AlgorithmId = 1;
                        else if ("P-521".Equals(ac)) b.EcParameters.AlgorithmId = 2;
                        else if ("secp256k1".Equals(ac)) b.EcParameters.AlgorithmId = 10;
                        else throw new ErrorCodeException(271, "Unsupported 'crv' value.");
                    } else if ("x".Equals(ab)) {
                        b.EcParameters.SignatureR = TextUtil.FromBase64Url(ac);
                    } else if ("y".Equals(ab)) {
                        b.EcParameters.SignatureS = TextUtil.FromBase64Url(ac);
                    } else if ("d".Equals(ab)) {
                        b.EcParameters.SecretKey = TextUtil.FromBase64Url(ac);
                    }
                }

                if (b.KeyType == 1) {
                    // For RSA every member's value is base64url-decoded before its name is
                    // checked, so the decode also runs on members that are not key fields.
                    byte[] ae = TextUtil.FromBase64Url(ac);

                    if ("n".Equals(ab)) b.RsaParameters.Modulus    = ae;
                    else if ("e".Equals(ab)) b.RsaParameters.Exponent   = ae;
                    else if ("d".Equals(ab)) b.RsaParameters.D          = ae;
                    else if ("p".Equals(ab)) b.RsaParameters.P          = ae;
                    else if ("q".Equals(ab)) b.RsaParameters.Q          = ae;
                    else if ("dp".Equals(ab)) b.RsaParameters.DP         = ae;
                    else if ("dq".Equals(ab)) b.RsaParameters.DQ         = ae;
                    else if ("qi".Equals(ab)) b.RsaParameters.InverseQ   = ae;
                }

                if (b.KeyType == 4) {
                    if ("crv".Equals(ab)) {
                        if ("Ed25519".Equals(ac)) b.EdParameters.AlgorithmId = 3;
                        else if ("Ed448".Equals(ac)) b.EdParameters.AlgorithmId = 4;
                        else if ("X25519".Equals(ac)) b.EdParameters.AlgorithmId = 5;
                        else if ("X448".Equals(ac)) b.EdParameters.AlgorithmId = 6;
                        else {
                        throw new ErrorCodeException(271, "Unsupported 'crv' value.");
                        }
                    } else if ("x".Equals(ab)) {
                        b.EdParameters.PublicKey = TextUtil.FromBase64Url(ac);
                    } else if ("d".Equals(ab)) {
                        b.EdParameters.PrivateKey = TextUtil.FromBase64Url(ac);
                    }
                }

                // Every member, key field or not, is also stored raw in Attributes under
                // "JWK_<index>_<name>".
                b.Attributes["JWK_" + i.GetCurrentIndex() + "_" + ab] = ac;
            }

            // RSA needs n and e, and EC needs x and y, for the key to be usable. OKP keys and a
            // missing EC "crv" are not checked here.
            if (b.KeyType == 1) {
                if ((b.RsaParameters.Modulus == null) || (b.RsaParameters.Exponent == null))
                    throw new ErrorCodeException(271, "RSA's 'n' and/or 'e' header"
                                + " is missing.");
            } else if (b.KeyType == 3) {
                if ((b.EcParameters.SignatureR == null) || (b.EcParameters.SignatureS == null))
                    throw new ErrorCodeException(271, "ECDSA's 'x' and/or 'y' header"
                                + " is missing.");
            }
        }

        /// <summary>
        /// Chooses the private or public PEM reader by whether the text contains "PRIVATE KEY",
        /// which "ENCRYPTED PRIVATE KEY" also contains. The result is then copied into the
        /// container, which ImportKeyData resets first.
        /// </summary>
        public static void ImportKeyText(KeyStoreContainer b, String d) {
            KeyDataBase i = null;

            if (d.Contains("PRIVATE KEY")) {
                i = Asn1Codec.AsnKeyEncoder.ReadPrivateKey(d);
            } else {
                i = Asn1Codec.AsnKeyEncoder.ReadPublicKey(d);
            }

            Asn1Codec.AsnKeyEncoder.ImportKeyData(b, i);
        }
    }
}
