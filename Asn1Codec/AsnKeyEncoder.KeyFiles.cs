/*
 * Reads key and certificate material from text and binary encodings: explicit elliptic-curve
 * parameter blobs, XML key values, armored text blocks with optional headers, and PuTTY key files.
 * The armored path has layers: FindBlockBytes calls ParseArmoredBlocks, a state machine that uses
 * ReadLine, SkipWhitespace, IsBase64Line and ParseHeaders, and falls back to ExtractArmoredBody
 * when a whole block sits on one line. The XML and PuTTY readers fill collections that the caller
 * passes in. Failures show up as thrown ErrorCodeException values, empty strings, null or false,
 * depending on the method.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Asn1Codec {
    internal sealed partial class AsnKeyEncoder {

        /// <summary>
        /// Two null arrays count as equal and one null array counts as unequal. Otherwise both
        /// arrays are wrapped in BigNumber with a leading 1 argument, and the result comes from
        /// BigNumber.Equals rather than from a byte-by-byte loop.
        /// </summary>
        public static bool BytesEqual(byte[] first, byte[] second) {
            if (first == null && second == null) return true;
            if (first == null || second == null) return false;
            BigNumber left = new BigNumber(1, first);
            BigNumber right = new BigNumber(1, second);
            return left.Equals(right);
        }

        /// <summary>
        /// The reads follow the explicit curve parameters layout: a version integer (discarded), a
        /// field element holding an OID and the prime, a curve element holding a, b and an optional
        /// seed, the encoded base point, the order and an optional cofactor. The read order must
        /// match the encoding because each BerStream is consumed sequentially.
        /// </summary>
        public static EcDomainParameters DecodeEcKeyBlob(byte[] data) {
            BerStream reader = new BerStream(data);
            reader.ReadInteger();
            BerStream fieldReader = new BerStream(reader.ReadContent());
            fieldReader.ReadObjectIdentifier();
            BigNumber prime = new BigNumber(1, fieldReader.ReadContent());
            PrimeField field = new PrimeField(prime);
            BerStream curveReader = new BerStream(reader.ReadContent());
            BigNumber coefficientA = new BigNumber(1, curveReader.ReadContent());
            BigNumber coefficientB = new BigNumber(1, curveReader.ReadContent());
            byte[] seed = null;
            // The seed is optional, so it is read only when the curve element still has content;
            // otherwise null goes to EcCurve.
            if (!curveReader.IsExhausted()) {
                seed = curveReader.ReadBitString();
            }
            EcCurve curve = new EcCurve(field, coefficientA, coefficientB, seed);
            byte[] encodedPoint = reader.ReadContent();
            // The point must be in uncompressed form: a 0x04 prefix followed by x and y of equal
            // length. For a 65-byte point, (65 - 1) / 2 gives 32 bytes per coordinate.
            int coordinateLength = (encodedPoint.Length - 1) / 2;
            byte[] x = new byte[coordinateLength];
            byte[] y = new byte[coordinateLength];
            if (encodedPoint[0] != 4) {
                throw new ErrorCodeException("Unsupported ECPoint format.");
            }
            // Offsets 1 and 1 + coordinateLength place x and y after the format byte.
            ArrayCopier.Y(encodedPoint, 1, x, 0, coordinateLength);
            ArrayCopier.Y(encodedPoint, 1 + coordinateLength, y, 0, coordinateLength);
            AffinePoint generator = new AffinePoint(new BigNumber(1, x), new BigNumber(1, y));
            BigNumber order = new BigNumber(1, reader.ReadContent());
            // The cofactor defaults to 1 when the outer element ends right after the order.
            int cofactor = 1;
            if (!reader.IsExhausted()) {
                cofactor = reader.ReadInteger();
            }
            return new EcDomainParameters(curve, generator, order, cofactor);
        }

        public static void ParseXmlKey(string xml, ObjectList certificates, ObjectList keys) {
            // An ordinal substring check rejects text that names none of the three supported
            // elements before any parsing starts; it raises error code 271.
            bool knownEncoding = xml.IndexOf("DSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("RSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("X509Data", StringComparison.Ordinal) >= 0;
            if (!knownEncoding) {
                throw new ErrorCodeException(271, "Cannot open certificate store: XML encoding method is unknown.");
            }
            XmlTokenizer tokenizer = new XmlTokenizer(null, new object());
            // The DOM must be enabled before AppendText so that rootNode is filled in; with no
            // root node, pending stays empty and the walk does nothing.
            tokenizer.SetBuildDom(true);
            tokenizer.AppendText(xml);
            ObjectList pending = new ObjectList();
            if (tokenizer.rootNode != null) pending.Add(tokenizer.rootNode);
            // pending works as a work list seeded with the root. A node that matches X509Data,
            // RSAKeyValue or DSAKeyValue is consumed whole and its children are not queued. Any
            // other node queues all of its children, so matches nested at any depth are still
            // reached.
            while (pending.Y() > 0) {
                XmlNode node = (XmlNode)pending.e(pending.Y() - 1);
                pending.t(pending.Y() - 1);
                if (node.MatchesName("X509Data")) {
                    // Only the first X509Certificate child found by FindChild is used; an X509Data
                    // without one is skipped silently.
                    XmlNode certificateNode = node.FindChild("X509Certificate");
                    if (certificateNode != null) {
                        certificates.Add(new CertificateWrapper(TextUtil.c(certificateNode.GetText())));
                    }
                } else if (node.MatchesName("RSAKeyValue")) {
                    KeyStoreContainer key = new KeyStoreContainer();
                    // KeyType 1 marks an RSA container and 2 a DSA one. Child elements with other
                    // names are ignored, and missing ones leave those RSA or DSA fields as they
                    // were after the container was constructed.
                    key.KeyType = 1;
                    for (int index = 0; index < node.GetChildCount(); index++) {
                        XmlNode child = node.GetChildAt(index);
                        if (child.MatchesName("Modulus")) key.RsaParameters.Modulus = TextUtil.c(child.GetText());
                        else if (child.MatchesName("Exponent")) key.RsaParameters.Exponent = TextUtil.c(child.GetText());
                        else if (child.MatchesName("D")) key.RsaParameters.D = TextUtil.c(child.GetText());
                        else if (child.MatchesName("P")) key.RsaParameters.P = TextUtil.c(child.GetText());
                        else if (child.MatchesName("Q")) key.RsaParameters.Q = TextUtil.c(child.GetText());
                        else if (child.MatchesName("InverseQ")) key.RsaParameters.InverseQ = TextUtil.c(child.GetText());
                    }
                    keys.Add(key);
                } else if (node.MatchesName("DSAKeyValue")) {
                    KeyStoreContainer key = new KeyStoreContainer();
                    key.KeyType = 2;
                    for (int index = 0; index < node.GetChildCount(); index++) {
                        XmlNode child = node.GetChildAt(index);
                        if (child.MatchesName("P")) key.DsaParameters.P = TextUtil.c(child.GetText());
                        else if (child.MatchesName("Q")) key.DsaParameters.Q = TextUtil.c(child.GetText());
                        else if (child.MatchesName("G")) key.DsaParameters.G = TextUtil.c(child.GetText());
                        else if (child.MatchesName("Y")) key.DsaParameters.Y = TextUtil.c(child.GetText());
                        else if (child.MatchesName("X")) key.DsaParameters.X = TextUtil.c(child.GetText());
                    }
                    keys.Add(key);
                } else {
                    for (int index = 0; index < node.GetChildCount(); index++) {
                        pending.Add(node.GetChildAt(index));
                    }
                }
            }
            // A second check after the walk raises the same code and message as the early check,
            // so XML that names a supported element but yields nothing usable is rejected the same
            // way.
            if (certificates.Y() <= 0 && keys.Y() <= 0) {
                throw new ErrorCodeException(271, "Cannot open certificate store: XML encoding method is unknown.");
            }
        }

        /// <summary>
        /// Returns the index of the first entry whose formatted subject contains the requested
        /// name, either as written or after both sides are normalized. Failing that, it returns the
        /// first entry with a case-insensitive substring match, or -1. Null entries are skipped.
        /// </summary>
        public static int FindMatchingEntry(ObjectList entries, string subject) {
            if (entries.Y() == 0) return -1;
            int partialMatch = -1;
            for (int index = 0; index < entries.Y(); index++) {
                if (entries.e(index) == null) continue;
                CertificateChoice entry = (CertificateChoice)entries.e(index);
                string name = FormatDistinguishedName(entry.SignedDataChoice.CertificateInfo.SubjectName.Elements);
                // A null, empty or "*" subject selects the first non-null entry. This check sits
                // inside the loop, after that entry's name has been formatted.
                if (subject == null || subject.Length == 0 || subject.Equals("*")) return index;
                // A full distinguished-name containment match wins at once, even if an earlier
                // entry was already recorded as a partial match.
                if (ContainsDistinguishedName(name, subject) || ContainsDistinguishedName(NormalizeDistinguishedName(name), NormalizeDistinguishedName(subject))) return index;
                // Only the earliest loose match is kept; it is returned only when no later entry
                // gives a full match.
                if (partialMatch < 0 && (name.ToLower(CultureInfo.InvariantCulture).Contains(subject.ToLower(CultureInfo.InvariantCulture)) || NormalizeDistinguishedName(name).ToLower(CultureInfo.InvariantCulture).Contains(NormalizeDistinguishedName(subject.ToLower(CultureInfo.InvariantCulture))))) {
                    partialMatch = index;
                }
            }
            return partialMatch;
        }

        /// <summary>
        /// line is a one-element array used as an out slot. The scan stops at the first CR or LF.
        /// The returned position passes over a CRLF pair as one break, or a lone CR or LF. At the
        /// end of the text it returns text.Length, which lets callers' position &lt; length loops
        /// stop.
        /// </summary>
        private static int ReadLine(string text, int start, string[] line) {
            line[0] = "";
            int end = start;
            while (end < text.Length && text[end] != '\r' && text[end] != '\n') end++;
            line[0] = TextUtil.l(text, start, end);
            if (end + 1 < text.Length && text[end] == '\r' && text[end + 1] == '\n') return end + 2;
            if (end < text.Length) return end + 1;
            return end;
        }

        /// <summary>
        /// Letters, digits, '+' and '/' are allowed. '=' is allowed only as the final character or
        /// as a final "==" pair, so "QUJD=" passes and "QU=JD" fails. An empty line passes, which
        /// lets blank lines through wherever this test is used.
        /// </summary>
        private static bool IsBase64Line(string line) {
            for (int index = 0; index < line.Length; index++) {
                char current = line[index];
                bool isBase64Char = current == '/' || current == '+' || (current >= '0' && current <= '9') || (current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z');
                if (!isBase64Char) {
                    if (current == '=' && index + 1 == line.Length) return true;
                    if (current == '=' && index + 2 == line.Length && line[index + 1] == '=') return true;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips spaces, tabs, CR and LF, and returns the first other index or text.Length.
        /// </summary>
        private static int SkipWhitespace(string text, int index) {
            while (index < text.Length && (text[index] == ' ' || text[index] == '\t' || text[index] == '\r' || text[index] == '\n')) index++;
            return index;
        }

        /// <summary>
        /// Parses "Name: value" lines joined by CRLF, as built in ParseArmoredBlocks state 3. A
        /// backslash directly before CRLF continues the value on the next line without the break.
        /// After each value, index skips two characters for the CRLF. Names and values are trimmed.
        /// Null is returned when no header was stored, so callers see null rather than an empty
        /// table.
        /// </summary>
        private static Hashtable ParseHeaders(string text) {
            Hashtable headers = new Hashtable();
            if (text != null && text.Length > 0) {
                int index = 0;
                while (index < text.Length && text.IndexOf(':', index) > 0) {
                    string name = "";
                    string value = "";
                    while (text[index] != ':') {
                        name = name + text[index];
                        index++;
                    }
                    index++;
                    while (index < text.Length && text[index] == ' ') index++;
                    while (index < text.Length && text[index] != '\r') {
                        if (text[index] == '\\' && index + 2 < text.Length && text[index + 1] == '\r' && text[index + 2] == '\n') {
                            index += 3;
                        } else {
                            value = value + text[index];
                            index++;
                        }
                    }
                    index += 2;
                    name = name.Trim();
                    value = value.Trim();
                    NetworkHelper.SetDictionaryValue(headers, name, value);
                }
            }
            return headers.Count > 0 ? headers : null;
        }

        /// <summary>
        /// Rebuilds an armored block that arrived as a single line into header, body and footer
        /// separated by CRLF, so ParseArmoredBlocks can reparse it. Any structural mismatch returns
        /// "", which ends that parse.
        /// </summary>
        public static string ExtractArmoredBody(string text) {
            TextBuffer result = new TextBuffer();
            text = text.Trim();
            if (!text.StartsWith("----", StringComparison.Ordinal)) return "";
            // The search starts at 4 so it finds the dash run that closes the BEGIN marker, not
            // the one that opens it.
            int bodyStart = text.IndexOf("----", 4, StringComparison.Ordinal);
            if (bodyStart < 0) return "";
            bodyStart += 4;
            // The label is the marker with dashes and tabs turned into spaces and "BEGIN" removed.
            // It is later compared with the footer treated the same way with "END" removed, so
            // "-----BEGIN X-----" pairs with "-----END X-----".
            string label = TextUtil.l(text, 0, bodyStart).Replace('-', ' ').Replace('\t', ' ').Replace("BEGIN", "").Trim();
            // This consumes the fifth dash of a five-dash marker, because the search above matches
            // only four.
            if (bodyStart < text.Length && text[bodyStart] == '-') bodyStart++;
            result.AppendText(TextUtil.l(text, 0, bodyStart)).AppendText("\r\n");
            int bodyEnd = text.IndexOf("----", bodyStart, StringComparison.Ordinal);
            if (bodyEnd < 0) return "";
            result.AppendText(TextUtil.l(text, bodyStart, bodyEnd)).AppendText("\r\n");
            string footer = TextUtil.X(text, bodyEnd);
            if (!footer.EndsWith("----", StringComparison.Ordinal)) return "";
            if (!label.Equals(footer.Replace('-', ' ').Replace('\t', ' ').Replace("END", "").Trim())) return "";
            result.AppendText(footer);
            return result.ToText();
        }

        /// <summary>
        /// A line-driven state machine. State 0 finds a marker line, 1 checks BEGIN and takes the
        /// label, 2 peeks at the first body line, 3 collects header lines, 4 collects base64 lines
        /// until the END marker, and 100 reparses a single-line block. The label, headers and data
        /// of each completed block are appended to the three lists at matching positions. The first
        /// error stops the loop, but blocks already appended remain.
        /// </summary>
        public static bool ParseArmoredBlocks(string text, ObjectList labels, ObjectList headers, ObjectList contents) {
            int position = 0;
            int length = text.Length;
            int state = 0;
            string label = "";
            Hashtable blockHeaders = null;
            byte[] blockData = null;
            string[] line = new string[] { "" };
            string dashes = "";
            string error = null;
            DistinguishedNameReader buffer = null;
            string marker;
            string footer;
            // position is the only cursor. Each state either advances it or, as in state 2, only
            // peeks, so every pass either moves forward, changes state or sets error.
            while (error == null && position < length) {
                switch (state) {
                    case 0:
                        label = "";
                        dashes = "";
                        position = SkipWhitespace(text, position);
                        position = ReadLine(text, position, line);
                        line[0] = line[0].Trim();
                        // Lines that are not dash-framed are skipped, so text before the first
                        // block is ignored.
                        if (!line[0].StartsWith("----", StringComparison.Ordinal) || !line[0].EndsWith("----", StringComparison.Ordinal)) break;
                        // If the marker line used up the whole text, the block can only be on one
                        // line, so state 100 rewrites the text through ExtractArmoredBody and
                        // scanning starts again.
                        if (position == text.Length) {
                            position = 0;
                            state = 100;
                            break;
                        }
                        state = 1;
                        break;
                    case 1:
                        marker = line[0];
                        for (int dashIndex = 0; dashIndex < marker.Length && marker[dashIndex] == '-'; dashIndex++) {
                            dashes = dashes + marker[dashIndex];
                        }
                        // The closing dash run must match the opening run of four or five dashes;
                        // state 4 reuses dashes to check the END line.
                        if ((dashes.Length == 4 || dashes.Length == 5) && marker.EndsWith(dashes, StringComparison.Ordinal)) {
                            marker = TextUtil.l(marker, dashes.Length, marker.Length - dashes.Length).Trim();
                            if (marker.StartsWith("BEGIN ", StringComparison.Ordinal)) {
                                label = TextUtil.X(marker, "BEGIN ".Length).Trim();
                                state = 2;
                                break;
                            }
                        }
                        error = "Invalid begin: " + marker;
                        break;
                    case 2:
                        // ReadLine's return value is discarded here, so the line is only inspected
                        // and is read again by state 3 or 4. A base64-looking line means the block
                        // has no headers; a line with ':' starts the header section.
                        ReadLine(text, position, line);
                        line[0] = line[0].Trim();
                        buffer = new DistinguishedNameReader();
                        blockHeaders = null;
                        if (IsBase64Line(line[0])) {
                            state = 4;
                        } else if (line[0].Contains(":")) {
                            state = 3;
                        } else {
                            error = "Invalid PEM line: " + line[0];
                        }
                        break;
                    case 3:
                        position = ReadLine(text, position, line);
                        line[0] = line[0].Trim();
                        // A blank line always ends the header section. A base64-looking line can
                        // also end it without a blank line, and that line is kept as the start of
                        // the data.
                        if (line[0].Length > 0) {
                            if (!buffer.s("\\") && IsBase64Line(line[0])) {
                                blockHeaders = ParseHeaders(buffer.G());
                                buffer.W(line[0]);
                                state = 4;
                            } else {
                                // Header lines are joined with CRLF because ParseHeaders expects
                                // that separator and uses it to join backslash continuations.
                                if (buffer.X() > 0) buffer.N("\r\n");
                                buffer.N(line[0]);
                            }
                        } else {
                            blockHeaders = ParseHeaders(buffer.G());
                            buffer.L();
                            state = 4;
                        }
                        break;
                    case 4:
                        position = ReadLine(text, position, line);
                        line[0] = line[0].Trim();
                        // Lines stay in state 4 while they pass IsBase64Line. The first line that
                        // fails is taken as the footer and must equal "END " plus the label inside
                        // the same dash run, or an error ends the parse.
                        if (IsBase64Line(line[0])) {
                            buffer.N(line[0]);
                            break;
                        }
                        blockData = TextUtil.c(buffer.ToString());
                        footer = line[0];
                        if (footer.StartsWith(dashes, StringComparison.Ordinal) && footer.EndsWith(dashes, StringComparison.Ordinal)) {
                            footer = TextUtil.l(footer, dashes.Length, footer.Length - dashes.Length).Trim();
                            if (footer.Equals("END " + label)) {
                                labels.Add(label);
                                headers.Add(blockHeaders);
                                contents.Add(blockData);
                                state = 0;
                                break;
                            }
                        }
                        error = "Invalid end: " + footer;
                        break;
                    case 100:
                        // If ExtractArmoredBody fails it returns "", length becomes 0, and the
                        // loop ends with nothing added by this pass.
                        text = ExtractArmoredBody(text);
                        position = 0;
                        length = text.Length;
                        state = 0;
                        break;
                }
            }
            return labels.Y() > 0;
        }

        public static byte[] FindBlockBytes(string text, string label) {
            // A cheap substring check avoids the full parse when either marker for the label is
            // absent. When several blocks share the label, the content of the first one is
            // returned.
            if (text.Contains("BEGIN " + label) && text.Contains("END " + label)) {
                ObjectList labels = new ObjectList();
                ObjectList headers = new ObjectList();
                ObjectList contents = new ObjectList();
                // Null is returned when ParseArmoredBlocks reports failure, as well as when no
                // block carries the requested label.
                if (!ParseArmoredBlocks(text, labels, headers, contents)) return null;
                for (int index = 0; index < labels.Y(); index++) {
                    if (label.Equals(labels.e(index))) return (byte[])contents.e(index);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads "Name: value" lines into fields, trimming both parts and splitting at the first
        /// colon; lines without a colon are skipped. It then reports whether the required fields
        /// exist for the file version found and whether the key type and encryption are supported.
        /// It checks only that fields exist; no key data is decoded or verified here.
        /// </summary>
        public static bool IsValidPuttyKeyFile(string text, Hashtable fields, Hashtable blobs) {
            int position = 0;
            int length = text.Length;
            string[] line = new string[] { "" };
            while (position < length) {
                position = ReadLine(text, position, line);
                line[0] = line[0].Trim();
                if (!line[0].Contains(":")) continue;
                int colon = line[0].IndexOf(":", StringComparison.Ordinal);
                string name = line[0].Substring(0, colon).Trim();
                string value = line[0].Substring(colon + 1).Trim();
                NetworkHelper.SetDictionaryValue(fields, name, value);
                // Public-Lines and Private-Lines give the number of following lines that make up a
                // blob. Those lines are read here, trimmed and joined, so a colon inside them is
                // never taken as a field. A value that is not an integer makes int.Parse throw
                // FormatException.
                if (name.Equals("Public-Lines")) {
                    int lineCount = int.Parse(value);
                    string blob = "";
                    for (int count = 0; count < lineCount; count++) {
                        position = ReadLine(text, position, line);
                        line[0] = line[0].Trim();
                        blob += line[0];
                    }
                    NetworkHelper.SetDictionaryValue(blobs, "Public", blob);
                }
                if (name.Equals("Private-Lines")) {
                    int lineCount = int.Parse(value);
                    string blob = "";
                    for (int count = 0; count < lineCount; count++) {
                        position = ReadLine(text, position, line);
                        line[0] = line[0].Trim();
                        blob += line[0];
                    }
                    NetworkHelper.SetDictionaryValue(blobs, "Private", blob);
                }
            }
            // Version 3 is checked first, so a file carrying both a version-3 header and an older
            // one is judged by version 3 rules.
            if (fields.ContainsKey("PuTTY-User-Key-File-3")) {
                if (!(fields.ContainsKey("Encryption") && fields.ContainsKey("Comment") && fields.ContainsKey("Public-Lines") && fields.ContainsKey("Private-Lines") && fields.ContainsKey("Private-MAC"))) return false;
                string keyType = (string)NetworkHelper.GetDictionaryValue(fields, "PuTTY-User-Key-File-3");
                if (!keyType.Equals("ssh-rsa") && !keyType.Equals("ssh-dsa") && !keyType.Equals("ssh-dss") && !keyType.Equals("ssh-ed25519") && !keyType.Equals("ssh-ed448") && !keyType.Equals("ecdsa-sha2-nistp256") && !keyType.Equals("ecdsa-sha2-nistp384") && !keyType.Equals("ecdsa-sha2-nistp521")) return false;
                string encryption = (string)NetworkHelper.GetDictionaryValue(fields, "Encryption");
                // With aes256-cbc, version 3 also requires the Key-Derivation and Argon2 fields.
                // Any encryption other than aes256-cbc or none falls through to false.
                if (encryption.Equals("aes256-cbc")) {
                    return fields.ContainsKey("Key-Derivation") && fields.ContainsKey("Argon2-Memory") && fields.ContainsKey("Argon2-Passes") && fields.ContainsKey("Argon2-Parallelism") && fields.ContainsKey("Argon2-Salt");
                }
                if (encryption.Equals("none")) {
                    return true;
                }
            } else if (fields.ContainsKey("PuTTY-User-Key-File-1") || fields.ContainsKey("PuTTY-User-Key-File-2")) {
                // Versions 1 and 2 need the same five common fields and key type list as version
                // 3, but no key-derivation fields.
                if (!(fields.ContainsKey("Encryption") && fields.ContainsKey("Comment") && fields.ContainsKey("Public-Lines") && fields.ContainsKey("Private-Lines") && fields.ContainsKey("Private-MAC"))) return false;
                string keyType = fields.ContainsKey("PuTTY-User-Key-File-1") ? (string)NetworkHelper.GetDictionaryValue(fields, "PuTTY-User-Key-File-1") : (string)NetworkHelper.GetDictionaryValue(fields, "PuTTY-User-Key-File-2");
                if (!keyType.Equals("ssh-rsa") && !keyType.Equals("ssh-dsa") && !keyType.Equals("ssh-dss") && !keyType.Equals("ssh-ed25519") && !keyType.Equals("ssh-ed448") && !keyType.Equals("ecdsa-sha2-nistp256") && !keyType.Equals("ecdsa-sha2-nistp384") && !keyType.Equals("ecdsa-sha2-nistp521")) return false;
                string encryption = (string)NetworkHelper.GetDictionaryValue(fields, "Encryption");
                if (encryption.Equals("aes256-cbc") || encryption.Equals("none")) return true;
            }
            return false;
        }

        /// <summary>
        /// Forwards to ParseInput with the store, data and password and null for the remaining
        /// three arguments.
        /// </summary>
        public static void LoadPrivateKey(Pkcs12Store store, byte[] data, string password) {
            ParseInput(store, data, password, null, null, null);
        }
    }
}
