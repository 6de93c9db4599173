using System;
using System.Globalization;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
namespace Asn1Codec {
internal sealed partial class AsnKeyEncoder {
/// <summary>
/// Single-bit masks ordered from the most significant bit (128) down to the least (1), one per bit
/// position of a byte.
/// </summary>
public static int[] Counters = new int[] { 128 /* 1000 0000 */, 64 /* 0100 0000 */, 32 /* 0010 0000 */, 16 /* 0001 0000 */, 8 /* 0000 1000 */, 4 /* 0000 0100 */, 2 /* 0000 0010 */, 1 /* 0000 0001 */ };
/// <summary>
/// Eight display names, the same count as the masks in Counters.
/// </summary>
public static string[] KeyUsageNames = { "Digital Signatures", "Key Authentication", "Key Encryption", "Data Encryption", "Key Agreement", "Certificate Signing", "Key Signing", "Encryption Only" };
/// <summary>
/// PEM armor pattern: 4 or 5 dashes, a BEGIN label for a certificate or an optionally prefixed
/// PRIVATE or PUBLIC KEY, optional "Name: value" header lines with backslash continuations, a
/// base64 body, and an END line. The END line must repeat the same dashes (backreference 2) and
/// label (backreference 3). Counting the capture groups, the base64 body is group 9, which
/// TryUnwrapBase64 reads.
/// </summary>
public static string DefaultLabel = @"((-{4,5})[ \t]?BEGIN ((((?:(.+) )?(PRIVATE|PUBLIC)) KEY)|CERTIFICATE)[ \t]?\" + 2 + @")(?:[\r\n|\r|\n]*)((?:.*:(?:[ \t](?:[^\\\r\n]*(?:\\(?:\r\n|\r|\n)?)?)*)?(?:\r\n|\r|\n))*)(?:[\r\n|\r|\n]*)((?:[a-zA-Z0-9+/]+={0,2}(?:[\r\n|\r|\n]+))+)(\" + 2 + @"[ \t]?END \" + 3 + @"[ \t]?\" + 2 + @")(?:[\r\n|\r|\n]*)";
/// <summary>
/// One-line OpenSSH public key: the algorithm name (ssh-rsa, ssh-dss, ssh-ed25519,
/// ecdsa-sha2-nistp256 and similar), a space, the base64 blob as group 6, then an optional comment
/// as group 7.
/// </summary>
public static string SshKeyPattern = @"((ssh-(rsa|dsa|dss|ed25519|ed448))|(ecdsa-sha2-nistp(256|384|521))) ([a-zA-Z0-9+/]+={0,2})(?: (.*))?";
public static string KeyAlgorithmName = "Error decoding key: The specified password is not correct.";
public static PatternMatcher PemRegex = new PatternMatcher(DefaultLabel, 6);
public static PatternMatcher ActiveFormat = new PatternMatcher(SshKeyPattern, 6);
/// <summary>
/// Maps dotted attribute OIDs to the short names used in distinguished-name text. It is filled once
/// by the static constructor. LookupOidName reads it forward and FindOidForName scans it in
/// reverse.
/// </summary>
protected internal static Hashtable OidNameMap = new Hashtable();
public static int DefaultIterations = 0;
/// <summary>
/// Shared by DecryptPemPayload and DecryptOpenSshPayload, so that only one thread at a time creates
/// a decryptor and runs it. EncryptPemPayload does not take it.
/// </summary>
private static object CipherLock = new object();

/// <summary>
/// Registers the X.500 and related attribute OIDs with the short names that
/// FormatRelativeDistinguishedNames prints and ParseDistinguishedName accepts. Each short name
/// appears once, so the reverse scan in FindOidForName has exactly one match per name.
/// </summary>
static AsnKeyEncoder() {
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "1.2.840.113549.1.9.1", "E");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.3", "CN");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.6", "C");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.7", "L");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.8", "S");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.9", "STREET");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.10", "O");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.11", "OU");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.12", "T");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.17", "PostalCode");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.20", "Phone");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.4", "SN");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.42", "G");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.43", "I");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "0.9.2342.19200300.100.1.2.25", "DC");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "0.9.2342.19200300.100.1.1", "UID");
NetworkHelper.SetDictionaryValue((IDictionary)OidNameMap, "2.5.4.5", "SERIALNUMBER");
}

/// <summary>
/// Tag 24 is the ASN.1 GeneralizedTime type and takes one of the listed four-digit-year layouts,
/// with or without a trailing Z and with optional fractions. Any other tag is read as UTCTime,
/// which has a two-digit year.
/// </summary>
public static DateTime ParseAsn1Time(int tagType, string text) {
if (tagType == 24) {
return DateValue.ParseDateWithFormats(text, new string[] { "yyyyMMddHH", "yyyyMMddHHmm", "yyyyMMddHHmmss", "yyyyMMddHHmmss.fff", "yyyyMMddHHZ", "yyyyMMddHHmmZ", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.ffZ", "yyyyMMddHHmmss.fffZ" }, true);
} else {
int year = TextUtil.z(TextUtil.l(text, 0, 2));
// UTCTime year window: a year value below 50 gets "20" put in front of the text, so
// "491231235959Z" becomes "20491231235959Z". Values of 50 and up are handed to ParseDate
// unchanged.
if (year < 50) {
text = "20" + text;
}
return DateValue.ParseDate(text);
}
}

public static string LookupOidName(string oid) {
return (string)NetworkHelper.GetDictionaryValue(OidNameMap, oid);
}

/// <summary>
/// Returns true when a distinguished-name value contains any of , + = # &lt; &gt; or a double
/// quote, or starts or ends with a space. For example, "Acme, Inc" needs quoting and "Acme Inc"
/// does not. When isQuoted is set, the value still carries its surrounding quote characters, which
/// are set aside before the test.
/// </summary>
public static bool NeedsDnQuoting(string value, bool isQuoted) {
if (isQuoted) {
value = TextUtil.l(value, 1, ((value.Length) - (1)));
}
if (value.Contains(",") || (value.Contains("+")) || (value.Contains("=")) || (value.Contains("#")) || (value.Contains("<")) || (value.Contains(">")) || (value.Contains("\"")) || (value.StartsWith(" ", System.StringComparison.Ordinal)) || (value.EndsWith(" ", System.StringComparison.Ordinal))) {
return true;
}
return false;
}

/// <summary>
/// A single-pass character state machine. It collects a name until '=' and then a value until an
/// unquoted ',' or the end of the text. Each finished pair becomes one attribute in its own RdnSet,
/// so a '+' stays inside the value rather than starting a multi-valued RDN. Example: "CN=Bob,
/// O=Acme" yields two sets, CN=Bob and O=Acme; the space after the comma is skipped because it
/// falls in the name phase. Empty text yields an empty sequence.
/// </summary>
public static RdnSequence ParseDistinguishedName(string text) {
RdnSequence sequence = new RdnSequence();
TextBuffer name = new TextBuffer();
TextBuffer value = new TextBuffer();
bool readingName = true;
bool inQuotes = false;
bool complete = false;
int index = 0;
while (index < text.Length) {
char ch = text[index];
if (readingName) {
if (ch == '=') {
readingName = false;
} else if (ch != ' ') {
name.AppendChar(ch);
}
} else {
if (inQuotes) {
if (ch == '"') {
inQuotes = false;
value.AppendChar(ch);
} else {
value.AppendChar(ch);
}
} else if (ch == '"') {
inQuotes = true;
value.AppendChar(ch);
} else if (ch == ',') {
readingName = true;
complete = true;
} else {
value.AppendChar(ch);
}
// The last character also completes the pair. This check sits only in the value branch, so text
// that ends while still reading a name (no '=' seen) adds nothing.
if (index == ((text.Length) - (1))) {
complete = true;
}
if (complete) {
VersionedSequence attribute = new VersionedSequence();
string oid = FindOidForName(name.ToText());
string attributeValue = value.ToText();
attribute.Version.ObjectId = oid;
attribute.Payload.Tag = GetStringTagType(oid, attributeValue);
// Surrounding quotes are removed, and any \" inside is turned into a bare quote, only when the
// quoted value needs them. CN="Acme, Inc" becomes Acme, Inc, but CN="Bob" keeps its quote
// characters in the stored contents.
if (attributeValue.StartsWith("\"", System.StringComparison.Ordinal) && (attributeValue.EndsWith("\"", System.StringComparison.Ordinal)) && (NeedsDnQuoting(attributeValue, true))) {
attributeValue = TextUtil.l(attributeValue, 1, ((attributeValue.Length) - (1)));
if (attributeValue.Contains("\\\"")) attributeValue = attributeValue.Replace("\\\"", "\"");
}
// Tag 12 (UTF8String) and the other string tags chosen by GetStringTagType are turned into bytes
// through different helpers.
attribute.Payload.Contents = ((attribute.Payload.Tag == (12)) ? TextUtil.kN(attributeValue) : TextUtil.kH(attributeValue));
RdnSet set = new RdnSet();
set.AddChild(attribute);
sequence.AddChild(set);
complete = false;
name = new TextBuffer();
value = new TextBuffer();
}
}
index++;
}
return sequence;
}

public static string FormatDistinguishedName(RdnSequence sequence) {
return FormatRelativeDistinguishedNames(sequence, false);
}

public static string FormatDistinguishedNameBytes(byte[] encoded, bool useHex) {
RdnSequence sequence = new RdnSequence();
sequence.DecodeFully(encoded);
return FormatRelativeDistinguishedNames(sequence, useHex);
}

/// <summary>
/// Joins sets with ", " and attributes within one set with a single space. Known OIDs print as
/// their short names and unknown ones as the dotted OID. Example: two sets holding CN=Bob and
/// O=Acme format as "CN=Bob, O=Acme".
/// </summary>
public static string FormatRelativeDistinguishedNames(RdnSequence sequence, bool useHex) {
ObjectList sets = sequence.Children;
string result = "";
int setIndex = 0;
while (setIndex < sets.Y()) {
RdnSet set = (RdnSet)sets.e(setIndex);
ObjectList attributes = set.Children;
string part = "";
int attributeIndex = 0;
while (attributeIndex < attributes.Y()) {
VersionedSequence attribute = (VersionedSequence)attributes.e(attributeIndex);
string name = attribute.Version.ObjectId;
string value = "";
bool known = false;
if (LookupOidName(name) != null) {
name = LookupOidName(name);
known = true;
}
// Only an unknown OID with useHex set is printed as '#' followed by its encoded content. Known
// OIDs, and everything when useHex is false, are decoded as text.
if (!((known) || !useHex)) {
value = "#" + TextUtil.kg(attribute.Payload.BuildEncoding().Content);
} else {
value = DecodeAttributeValue(attribute.Payload);
}
// A value containing a comma is wrapped in quotes unless it already starts or ends with one.
// "Acme, Inc" becomes "\"Acme, Inc\"", so ParseDistinguishedName can read it back as one value.
if (((value.IndexOf(",", System.StringComparison.Ordinal)) >= 0) && (!value.StartsWith("\"", System.StringComparison.Ordinal)) && !(value.EndsWith("\"", System.StringComparison.Ordinal))) {
value = "\"" + value + "\"";
}
part = part + (((part.Length) > (0)) ? " " : "") + name + "=" + value;
attributeIndex++;
}
result = result + (((result.Length) > (0)) ? ", " : "") + part;
setIndex++;
}
return result;
}

/// <summary>
/// Picks the text decoding by ASN.1 string tag: 30 is BMPString, read as UTF-16 big-endian, and 12
/// is UTF8String. All other tags go through a third helper.
/// </summary>
private static string DecodeAttributeValue(Asn1Object value) {
if (value.Tag == (30)) {
return TextUtil.nn(value.Contents, "UTF-16BE");
} else if (value.Tag == (12)) {
return TextUtil.kU(value.Contents);
} else {
return TextUtil.kc(value.Contents);
}
}

/// <summary>
/// Reverse lookup by scanning every entry of OidNameMap, with the comparison done by TextUtil.W. If
/// nothing matches, the name is returned as given.
/// </summary>
private static string FindOidForName(string name) {
IEnumerator enumerator = NetworkHelper.GetDictionaryEnumerator(OidNameMap);
while (enumerator.MoveNext()) {
string oid = (string)enumerator.Current;
string shortName = (string)NetworkHelper.GetDictionaryValue(OidNameMap, oid);
if (TextUtil.W(name, shortName)) {
return oid;
}}

return name;
}

/// <summary>
/// Chooses the ASN.1 string type for an attribute value: 22 (IA5String), 19 (PrintableString) or 12
/// (UTF8String).
/// </summary>
private static int GetStringTagType(string oid, string value) {
// These four OIDs always get IA5String whatever the value holds. Two of them are the E and DC
// entries of OidNameMap.
if (oid.Equals("1.2.840.113549.1.9.1") || (oid.Equals("0.9.2342.19200300.100.1.2.25")) || (oid.Equals("0.9.2342.19200300.100.1.3")) || (oid.Equals("1.2.840.113549.1.9.2"))) {
return 22;
}
bool printable = true;
int index = 0;
while (index < value.Length) {
char ch = value[index];
// The allowed set is letters, digits, space and ' ( ) + , - . / : = ?. For example, "Acme Inc."
// stays PrintableString (19), while "Acme & Co" hits '&' and becomes UTF8String (12). An empty
// value stays 19.
if (((ch < 'A') || (ch > 'Z')) && ((ch < 'a') || (ch > 'z')) && ((ch < '0') || (ch > '9')) && (ch != ' ') && (ch != '\'') && (ch != '(') && (ch != ')') && (ch != '+') && (ch != ',') && (ch != '-') && (ch != '.') && (ch != '/') && (ch != ':') && (ch != '=') && (ch != '?')) {
printable = false;
break;
}
index++;
}
return (printable) ? 19 : 12;
}

/// <summary>
/// tagType is an out slot, so callers must pass an array with at least one element. The time is
/// formatted as given, without conversion, and "Z" is appended either way.
/// </summary>
public static string FormatAsn1Time(DateTime time, int[] tagType) {
string utcTime = time.ToString("yyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
string generalizedTime = time.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
// Years up to 2049 use UTCTime (tag 23, two-digit year). From 2050 on, GeneralizedTime (tag 24,
// four-digit year) is used, matching the 50 pivot in ParseAsn1Time.
if (time.Year < 2050) {
tagType[0] = 23;
return utcTime;
}
tagType[0] = 24;
return generalizedTime;
}

public static object ExtractRsaKey(CertificateRecord record) {
return ExtractRsaKeyPair(record, false);
}

/// <summary>
/// With publicOnly set, the private key is never read. A record with an empty key name from the
/// store loses its public part, and one without a private key loses its private part. If both are
/// lost, BuildRsaParameters returns null.
/// </summary>
public static object ExtractRsaKeyPair(CertificateRecord record, bool publicOnly) {
IFolderSource privateKey = (publicOnly) ? null : (IFolderSource)(record.GetPrivateKey());
IStateSource publicKey = (IStateSource)(record.GetPublicKey());
if (record.GetKeyNameFromStore().Length == 0) publicKey = null;
if (!record.HasPrivateKey()) privateKey = null;
return BuildRsaParameters(privateKey, publicKey);
}

/// <summary>
/// Returns null or a boxed RSAParameters. When both keys are present, the private key's modulus
/// replaces the public one.
/// </summary>
public static object BuildRsaParameters(IFolderSource privateKey, IStateSource publicKey) {
if (privateKey == null && publicKey == null) {
return null;
}
System.Security.Cryptography.RSAParameters parameters = new RSAParameters();
if (publicKey != null) {
parameters.Modulus = GetBytesOrNull(publicKey.GetResult());
parameters.Exponent = GetBytesOrNull(publicKey.PublicExponent());
}
if (privateKey != null) {
parameters.Modulus = GetBytesOrNull(privateKey.GetResult());
parameters.D = GetBytesOrNull(privateKey.GetFolder());
// Only a private key that is also an IMessageSource supplies the exponent and CRT values (P, Q,
// DP, DQ, InverseQ). A private key that is not leaves Exponent as set from the public key, or
// unset if there is none.
if (privateKey is IMessageSource) {
IMessageSource fullKey = (IMessageSource)privateKey;
parameters.Exponent = GetBytesOrNull(fullKey.GetSubjectHandle());
parameters.P = GetBytesOrNull(fullKey.GetBodyHandle());
parameters.Q = GetBytesOrNull(fullKey.GetToHandle());
parameters.DP = GetBytesOrNull(fullKey.GetCcHandle());
parameters.DQ = GetBytesOrNull(fullKey.GetBccHandle());
parameters.InverseQ = GetBytesOrNull(fullKey.GetAttachmentsHandle());
}}

return parameters;
}

public static object ExtractDsaKey(CertificateRecord record) {
IBodySource privateKey = (IBodySource)(record.GetPrivateKey());
IItemSource publicKey = (IItemSource)(record.GetPublicKey());
if (record.GetKeyNameFromStore().Length == 0) publicKey = null;
if (!record.HasPrivateKey()) privateKey = null;
return BuildDsaParameters(privateKey, publicKey);
}

/// <summary>
/// Y comes from the public key and X from the private key. The domain values P, Q and G are taken
/// from the private key when present, otherwise from the public key.
/// </summary>
public static object BuildDsaParameters(IBodySource privateKey, IItemSource publicKey) {
if (privateKey == null && publicKey == null) {
return null;
}
System.Security.Cryptography.DSAParameters parameters = new DSAParameters();
IHandleSource domain = null;
if (publicKey != null) {
parameters.Y = GetBytesOrNull(publicKey.GetItem());
domain = publicKey.GetHeaders();
}
if (privateKey != null) {
parameters.X = GetBytesOrNull(privateKey.GetBody());
domain = privateKey.GetHeaders();
}
if (domain != null) {
parameters.P = GetBytesOrNull(domain.GetHandleA());
parameters.G = GetBytesOrNull(domain.GetHandleC());
parameters.Q = GetBytesOrNull(domain.GetHandleB());
}
return parameters;
}

public static object ExtractEcdsaKey(CertificateRecord record) {
IRecipientSource privateKey = (IRecipientSource)(record.GetPrivateKey());
IAttachmentSource publicKey = (IAttachmentSource)(record.GetPublicKey());
if (record.GetKeyNameFromStore().Length == 0) publicKey = null;
if (!record.HasPrivateKey()) privateKey = null;
return BuildEcdsaParameters(privateKey, publicKey);
}

/// <summary>
/// Returns a CurveKeyPair. The private scalar and the public point coordinates (stored in
/// SignatureR and SignatureS) are each padded or trimmed to the byte length of the curve id.
/// </summary>
public static object BuildEcdsaParameters(IRecipientSource privateKey, IAttachmentSource publicKey) {
if (privateKey == null && publicKey == null) {
return null;
}
CurveKeyPair key = new CurveKeyPair();
EcDomainParameters domain = null;
int curveId = -1;
if (privateKey != null) {
domain = privateKey.GetPart();
curveId = EcKeyData.GetCurveIdFromParameters(domain);
key.SecretKey = CurveKeyPair.NormalizeLength(GetBytesOrNull(privateKey.GetRecipient()), CurveKeyPair.GetByteLengthFor(curveId));
}
// The curve id found from the private key's domain wins. The public key's domain is consulted only
// when no private key set one.
if (publicKey != null) {
domain = publicKey.GetPart();
if (curveId == -1) curveId = EcKeyData.GetCurveIdFromParameters(domain);
key.SignatureR = CurveKeyPair.NormalizeLength(GetBytesOrNull(publicKey.GetAttachment().X()), CurveKeyPair.GetByteLengthFor(curveId));
key.SignatureS = CurveKeyPair.NormalizeLength(GetBytesOrNull(publicKey.GetAttachment().Y()), CurveKeyPair.GetByteLengthFor(curveId));
}
// A domain that maps to no known curve id (-1) fails with code 280 instead of returning a key
// without an algorithm.
if (domain != null) {
if (curveId == -1) {
throw new ErrorCodeException(280, "Error decoding key: Unsupported EC algorithm.");
}
key.AlgorithmId = curveId;
}
return key;
}

public static object ExtractEdKey(CertificateRecord record) {
EdDsaPrivateKey privateKey = (EdDsaPrivateKey)(record.GetPrivateKey());
EdDsaPublicKey publicKey = (EdDsaPublicKey)(record.GetPublicKey());
if (record.GetKeyNameFromStore().Length == 0) publicKey = null;
if (!record.HasPrivateKey()) privateKey = null;
return BuildEdParameters(privateKey, publicKey);
}

/// <summary>
/// Same shape as BuildEcdsaParameters. The private key's algorithm id is used when present. Because
/// at least one key is non-null here, the throw below fires only when the algorithm reports -1.
/// </summary>
public static object BuildEdParameters(EdDsaPrivateKey privateKey, EdDsaPublicKey publicKey) {
if (privateKey == null && publicKey == null) return null;
CurveKeyPair key = new CurveKeyPair();
EdDsaAlgorithm algorithm = null;
int curveId = -1;
if (privateKey != null) {
algorithm = privateKey.GetAlgorithm();
curveId = algorithm.GetAlgorithm();
key.PrivateKey = privateKey.GetPrivateData();
}
if (publicKey != null) {
algorithm = publicKey.GetAlgorithm();
if (curveId == -1) curveId = algorithm.GetAlgorithm();
key.PublicKey = publicKey.GetData();
}
if (curveId == -1) {
throw new ErrorCodeException(280, "Error decoding key: Unsupported EdDSA algorithm.");
}
key.AlgorithmId = curveId;
return key;
}

/// <summary>
/// Key algorithm 1 goes through the RSA path and 2 through the DSA path. Any other value, a null
/// record, or a record with no extractable key gives an empty string.
/// </summary>
public static string ExportKeyXml(CertificateRecord record, bool includePrivate) {
if (record == null) return "";
if (record.GetKeyAlgorithm() == 1) {
object rsaKey = ExtractRsaKey(record);
if (rsaKey == null) return "";
RSAParameters rsaParameters = (RSAParameters)rsaKey;
return RsaToXml(rsaParameters, includePrivate);
}
if (record.GetKeyAlgorithm() == 2) {
object dsaKey = ExtractDsaKey(record);
if (dsaKey == null) return "";
DSAParameters dsaParameters = (DSAParameters)dsaKey;
return DsaToXml(dsaParameters, includePrivate);
}
return "";
}

/// <summary>
/// Parameters are normalized first, then written in the element order Modulus, Exponent, P, Q, DP,
/// DQ, InverseQ, D. The private elements appear only with includePrivate, and null or empty fields
/// are left out.
/// </summary>
public static string RsaToXml(RSAParameters parameters, bool includePrivate) {
TextBuffer builder = new TextBuffer();
CryptoUtil.NormalizeRsaParameters(ref parameters);
builder.AppendText("<RSAKeyValue>");
AppendXmlElement(builder, "Modulus", parameters.Modulus);
AppendXmlElement(builder, "Exponent", parameters.Exponent);
if (includePrivate) {
AppendXmlElement(builder, "P", parameters.P);
AppendXmlElement(builder, "Q", parameters.Q);
AppendXmlElement(builder, "DP", parameters.DP);
AppendXmlElement(builder, "DQ", parameters.DQ);
AppendXmlElement(builder, "InverseQ", parameters.InverseQ);
AppendXmlElement(builder, "D", parameters.D);
}
builder.AppendText("</RSAKeyValue>");
return builder.ToText();
}

/// <summary>
/// Writes P, Q, G, Y and J, plus X only with includePrivate. As with RSA, fields that are null or
/// empty produce no element.
/// </summary>
public static string DsaToXml(DSAParameters parameters, bool includePrivate) {
CryptoUtil.NormalizeDsaParameters(ref parameters);
TextBuffer builder = new TextBuffer();
builder.AppendText("<DSAKeyValue>");
AppendXmlElement(builder, "P", parameters.P);
AppendXmlElement(builder, "Q", parameters.Q);
AppendXmlElement(builder, "G", parameters.G);
AppendXmlElement(builder, "Y", parameters.Y);
AppendXmlElement(builder, "J", parameters.J);
if (includePrivate) {
AppendXmlElement(builder, "X", parameters.X);
}
builder.AppendText("</DSAKeyValue>");
return builder.ToText();
}

/// <summary>
/// Skips the element entirely when value is null or zero-length, so absent key parts leave no empty
/// tags.
/// </summary>
private static void AppendXmlElement(TextBuffer builder, string name, byte[] value) {
if (!(((value == null) ? true : ((value.Length) <= (0))))) {
builder.AppendText("<" + name + ">");
builder.AppendText(TextUtil.kV(TextUtil.e(value, false)));
builder.AppendText("</" + name + ">");
}}

private static byte[] GetBytesOrNull(BigNumber value) {
if (object.ReferenceEquals(value, null)) {
return null;
}
return value.F();
}

/// <summary>
/// Reads a whole file into a buffer sized from FileHandle before reading. An open failure raises
/// 303, and a read failure or short read raises 305. Errors while closing the stream are ignored.
/// </summary>
public static byte[] ReadAllBytesOrThrow(string path) {
FileReadStream stream = null;
try {
stream = new FileReadStream(path);
} catch (IOException) {
string message = "Could not open file (" + path + ").";
throw new ErrorCodeException(303, message);
}
FileHandle file = new FileHandle(path);
byte[] buffer = new byte[((int)(file.b()))];
int read = 0;
int total = 0;
try {
// Each pass asks for the remaining space at offset total. The loop stops when a read returns 0 or
// the buffer is full, so any bytes past the sized length are never read.
while (((read = stream.y(buffer, total, ((buffer.Length) - (total))))) > 0 && ((total) < (buffer.Length))) {
total = ((total) + (read));
}
} catch (IOException) {
throw new ErrorCodeException(305, "Could not read file contents (" + path + ").");
} finally {
try {
stream.u();
} catch (IOException) {
}
}
// The file yielded fewer bytes than the buffer size, for example because it shrank after being
// sized, so this is reported as an unexpected EOF.
if ((total) < (buffer.Length)) {
string message = "Could not read file contents: Reached unexpected EOF (" + path + ").";
throw new ErrorCodeException(305, message);
}
return buffer;
}

/// <summary>
/// Returns "" for null or empty data.
/// </summary>
public static string ComputeDigest(string algorithm, byte[] data) {
if (((data == null) ? true : ((data.Length) == (0)))) {
return "";
}
byte[] hash = SecurityProviderBase.EmptyBytes;
// Any failure to create or run the hash is swallowed, leaving hash as
// SecurityProviderBase.EmptyBytes. An unknown algorithm name therefore gives the formatting of
// that empty value instead of an exception.
try {
HashAlgorithm hasher = CryptoUtil.CreateHashAlgorithm(algorithm);
hash = hasher.ComputeHash(data);
} catch (Exception) {
}
return TextUtil.kc(TextUtil.m(8, hash, 0, hash.Length));
}

/// <summary>
/// Input that does not match the PEM pattern is returned untouched. Otherwise the base64 body
/// (group 9) is converted to bytes and passed through EnsurePositiveInteger.
/// </summary>
protected internal static byte[] TryUnwrapBase64(byte[] data) {
RegexReplacer match = PemRegex.I(TextUtil.kV(data));
if (!(match.HasMatches())) {
return data;
}
return EnsurePositiveInteger(TextUtil.kH(match.GetGroupValue(9)));
}

public static byte[] EnsurePositiveInteger(byte[] value) {
// Values that fail the TextUtil.kS test are replaced by TextUtil.Y(1, value). Values that pass are
// returned as they are.
if (!(TextUtil.kS(value))) {
value = TextUtil.Y(1, value);
}
return value;
}

/// <summary>
/// Convenience form with no KDF name, zero iterations and no explicit IV. With zero iterations, hv
/// hashes each block exactly once.
/// </summary>
public static byte[] DecryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv) {
return DecryptPemPayload(data, password, algorithm, salt, zeroIv, (string)null, 0, (byte[])null);
}

public static byte[] DecryptPemPayload(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv, string kdf, int iterations, byte[] iv) {
// A null algorithm or "none" returns data unchanged, without decrypting.
if (!(((algorithm == null) || (TextUtil.W(algorithm, "none"))))) {
SymmetricAlgorithm cipher = null;
byte[] key = null;
byte[] zeroIvBytes = null;
string cipherName = "";
int keyLength = 0;
bool splitKey = false;
PaddingMode padding = PaddingMode.None;
// The three 3DES names are matched with case-sensitive Equals and take a 24-byte key. Only
// DES-EDE3-CBC gets PKCS7 padding; 3des-cbc and the CFB form use no padding.
if (algorithm.Equals("DES-EDE3-CBC") || (algorithm.Equals("3des-cbc")) || (algorithm.Equals("DES-EDE3-CFB"))) {
cipherName = "3des";
keyLength = 24;
if (algorithm.Equals("DES-EDE3-CBC")) padding = PaddingMode.PKCS7;
} else if (TextUtil.W(algorithm, "AES-128-CBC")) {
cipherName = "aes";
keyLength = 16;
padding = PaddingMode.PKCS7;
} else if (TextUtil.W(algorithm, "AES-256-CBC")) {
cipherName = "aes";
keyLength = 32;
padding = PaddingMode.PKCS7;
} else if (TextUtil.W(algorithm, "DES-CBC") || (TextUtil.W(algorithm, "RC2-CBC"))) {
cipherName = (TextUtil.W(algorithm, "DES-CBC")) ? "des" : "rc2";
keyLength = 16;
padding = PaddingMode.PKCS7;
// DES and RC2 derive 16 bytes, which splitKey later divides into an 8-byte key and an 8-byte IV.
splitKey = true;
} else {
string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
throw new ErrorCodeException(271, message);
}
key = new byte[keyLength];
if (zeroIv) {
zeroIvBytes = new byte[8];
}
try {
cipher = CryptoUtil.CreateSymmetricAlgorithm(cipherName);
} catch (Exception ex) {
throw new ErrorCodeException(271, ErrorCodeException.GetFullMessage(ex));
}
// CFB is selected only when the algorithm name ends in "CFB" (case-sensitive); everything else
// runs in CBC.
CryptoUtil.SetCipherMode(cipher, algorithm.EndsWith("CFB", System.StringComparison.Ordinal) ? CipherMode.CFB : CipherMode.CBC);
CryptoUtil.SetPaddingMode(cipher, padding);
try {
byte[] keySalt = salt;
// Only the first 8 salt bytes feed key derivation, but the full salt is still the IV below. For
// AES-128-CBC with a 16-byte salt, the key comes from salt[0..8] while all 16 bytes serve as the
// IV.
if (!((salt == null) || ((salt.Length) <= (8)))) {
keySalt = TextUtil.Y(salt, 0, 8);
}
// A KDF name containing "hmac" goes to CryptoUtil.DeriveKey with the iteration count. Anything
// else, including no KDF, uses the hv hash chain, which is refused in FIPS mode.
if (!(TextUtil.ky(kdf) || !(kdf.Contains("hmac")))) {
key = CryptoUtil.DeriveKey(iterations, kdf, TextUtil.kP(password), keySalt, key.Length);
} else {
if (SecurityProviderBase.UseFipsCompliantApi) throw new ErrorCodeException(271, "PBKDF1 is not supported in FIPS approved mode");
hv deriver = new hv();
if (!(object.ReferenceEquals(kdf, null))) deriver.X(kdf);
deriver.J(password);
deriver.s(keySalt);
// The IV argument is null, so hv fills only the key; the IV is chosen separately below.
deriver.C(iterations, key, (byte[])null, zeroIv);
}
// IV precedence: an explicit non-empty iv wins over both zeroIv and the salt. For DES and RC2, the
// second half of the derived key then overrides all of them.
byte[] ivBytes = ((zeroIv) ? (zeroIvBytes) : (salt));
if (!((iv == null) || ((iv.Length) <= (0)))) ivBytes = iv;
if (splitKey) {
ivBytes = TextUtil.Y(key, 8, 8);
key = TextUtil.Y(key, 0, 8);
}
// CreateDecryptor and TransformFinalBlock run under the shared lock. The finally block releases it
// even when decryption throws.
Monitor.Enter(CipherLock);
try {
ICryptoTransform decryptor = cipher.CreateDecryptor(key, ivBytes);
data = decryptor.TransformFinalBlock(data, 0, data.Length);
} finally {
Monitor.Exit(CipherLock);
}
} catch (Exception ex) {
// Every failure from key derivation through decryption, including a wrong password that breaks
// padding, is rethrown as code 271 with the original exception attached.
string message = "Cannot open certificate store: Could not decrypt data (" + ErrorCodeException.GetFullMessage(ex) + ").";
throw new ErrorCodeException(ex, 271, message);
}}

return data;
}

/// <summary>
/// Mirrors DecryptPemPayload for 3DES and AES only; DES and RC2 names fail with 271. The cipher is
/// not run under CipherLock, and there is no FIPS check before the hash-chain derivation.
/// </summary>
public static byte[] EncryptPemPayload(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv, string kdf, int iterations, byte[] iv) {
SymmetricAlgorithm cipher = null;
byte[] key = null;
byte[] zeroIvBytes = null;
string cipherName = "";
int keyLength = 0;
// The first TextUtil.ky test on algorithm, like the three 3DES names, selects 3DES with a 24-byte
// key.
if (((TextUtil.ky(algorithm)) || (algorithm.Equals("DES-EDE3-CBC")) || (algorithm.Equals("3des-cbc")) || (algorithm.Equals("DES-EDE3-CFB")))) {
cipherName = "3des";
keyLength = 24;
} else if (TextUtil.W(algorithm, "AES-128-CBC")) {
cipherName = "aes";
keyLength = 16;
} else if (TextUtil.W(algorithm, "AES-256-CBC")) {
cipherName = "aes";
keyLength = 32;
} else {
string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
throw new ErrorCodeException(271, message);
}
key = new byte[keyLength];
if (zeroIv) {
zeroIvBytes = new byte[8];
}
try {
cipher = CryptoUtil.CreateSymmetricAlgorithm(cipherName);
} catch (Exception ex) {
throw new ErrorCodeException(271, ErrorCodeException.GetFullMessage(ex));
}
CryptoUtil.SetCipherMode(cipher, algorithm != null && algorithm.EndsWith("CFB", System.StringComparison.Ordinal) ? CipherMode.CFB : CipherMode.CBC);
// Padding is decided by mode alone: none for CFB, PKCS7 otherwise. This differs from decryption,
// where 3des-cbc uses no padding.
CryptoUtil.SetPaddingMode(cipher, (algorithm != null && algorithm.EndsWith("CFB", System.StringComparison.Ordinal)) ? PaddingMode.None : PaddingMode.PKCS7);
try {
// Salt truncation matches DecryptPemPayload on both branches, with key input from the first 8
// bytes and IV from the full salt, so output decrypts with the same arguments.
if (!(TextUtil.ky(kdf) || !(kdf.Contains("hmac")))) {
byte[] keySalt = salt;
if (!((salt == null) || ((salt.Length) <= (8)))) keySalt = TextUtil.Y(salt, 0, 8);
key = CryptoUtil.DeriveKey(iterations, kdf, TextUtil.kP(password), keySalt, key.Length);
} else {
hv deriver = new hv();
if (!(object.ReferenceEquals(kdf, null))) deriver.X(kdf);
deriver.J(password);
if (!((salt == null) || ((salt.Length) <= (8)))) {
deriver.s(TextUtil.Y(salt, 0, 8));
} else {
deriver.s(salt);
}
deriver.C(iterations, key, (byte[])null, zeroIv);
}
// An explicit non-empty iv replaces the zero or salt IV. The wrapped exception here carries only
// the message, not the original exception.
byte[] ivBytes = ((zeroIv) ? (zeroIvBytes) : (salt));
if (!((iv == null) || ((iv.Length) <= (0)))) ivBytes = iv;
ICryptoTransform encryptor = cipher.CreateEncryptor(key, ivBytes);
data = encryptor.TransformFinalBlock(data, 0, data.Length);
} catch (Exception ex) {
string message = "Could not encrypt data (" + ErrorCodeException.GetFullMessage(ex) + ").";
throw new ErrorCodeException(271, message);
}
return data;
}

/// <summary>
/// A null cipher name or "none" returns data unchanged. After lowercasing, only aes256-cbc is
/// accepted, and any other name fails with 271.
/// </summary>
public static byte[] DecryptOpenSshPayload(byte[] data, byte[] keyAndIv, string passphrase, string cipherName) {
if (!(((cipherName == null) || (TextUtil.W(cipherName, "none"))))) {
cipherName = cipherName.ToLower(CultureInfo.InvariantCulture);
SymmetricAlgorithm cipher = null;
if (cipherName.Equals("aes256-cbc")) {
try {
cipher = CryptoUtil.CreateSymmetricAlgorithm("aes");
} catch (Exception ex) {
throw new ErrorCodeException(271, ErrorCodeException.GetFullMessage(ex));
}
CryptoUtil.SetCipherMode(cipher, CipherMode.CBC);
try {
byte[] key = new byte[32];
byte[] iv = new byte[16];
// Supplied material must hold at least 48 bytes: the first 32 form the key and the next 16 the IV.
if (!(((keyAndIv == null)))) {
ArrayCopier.Y(keyAndIv, 0, key, 0, 32);
ArrayCopier.Y(keyAndIv, 32, iv, 0, 16);
} else {
// Without supplied material, the IV stays all zeros and the 32-byte key is built from two SHA-1
// digests. Bytes 0 to 19 are SHA1(00 00 00 00 | passphrase) and bytes 20 to 31 are the first 12
// bytes of SHA1(00 00 00 01 | passphrase). TransformBlock also copies its 4 input bytes into key
// at the given offset, and the copy of each digest then overwrites them.
byte[] passphraseBytes = TextUtil.kP(passphrase);
HashAlgorithm sha = CryptoUtil.CreateHashAlgorithm("SHA1");
sha.TransformBlock(new byte[4], 0, 4, key, 0);
sha.TransformFinalBlock(passphraseBytes, 0, passphraseBytes.Length);
NetworkHelper.CopyBytes(CryptoUtil.GetHashValue(sha), 0, key, 0, 20);
// Resets the hash so the second digest does not continue from the first.
sha.Initialize();
sha.TransformBlock(new byte[] { 0, 0, 0, 1 }, 0, 4, key, 20);
sha.TransformFinalBlock(passphraseBytes, 0, passphraseBytes.Length);
NetworkHelper.CopyBytes(CryptoUtil.GetHashValue(sha), 0, key, 20, 12);
}
Monitor.Enter(CipherLock);
try {
ICryptoTransform decryptor = cipher.CreateDecryptor(key, iv);
data = decryptor.TransformFinalBlock(data, 0, data.Length);
} finally {
Monitor.Exit(CipherLock);
}
} catch (Exception ex) {
string message = "Cannot open certificate store: Could not decrypt data (" + ErrorCodeException.GetFullMessage(ex) + ").";
throw new ErrorCodeException(ex, 271, message);
}} else {
string message = "Cannot open certificate store: Unknown algorithm identifer \"" + cipherName + "\".";
throw new ErrorCodeException(271, message);
}}

return data;
}

/// <summary>
/// Builds an RSAPrivateKey structure with version 0 and no other-prime info. Its DER encoding
/// becomes the key octets of a container tagged with the rsaEncryption OID.
/// </summary>
private static EncryptedContentInfo2 RsaToPrivateKeyInfo(RSAParameters parameters) {
RsaPrivateKey rsaKey = new RsaPrivateKey();
rsaKey.Version.Value = 0;
rsaKey.Modulus.Contents = PrependZeroIfNegative(parameters.Modulus);
rsaKey.PublicExponent.Contents = PrependZeroIfNegative(parameters.Exponent);
rsaKey.PrivateExponent.Contents = PrependZeroIfNegative(parameters.D);
rsaKey.Prime1.Contents = PrependZeroIfNegative(parameters.P);
rsaKey.Prime2.Contents = PrependZeroIfNegative(parameters.Q);
rsaKey.Exponent1.Contents = PrependZeroIfNegative(parameters.DP);
rsaKey.Exponent2.Contents = PrependZeroIfNegative(parameters.DQ);
rsaKey.Coefficient.Contents = PrependZeroIfNegative(parameters.InverseQ);
rsaKey.OtherPrimeInfos.Enabled = false;
EncryptedContentInfo2 info = new EncryptedContentInfo2();
info.Version.Value = 0;
info.ContentType.Algorithm.ObjectId = "1.2.840.113549.1.1.1";
info.EncryptedContent.Contents = rsaKey.GetEncoded();
info.ContentEncryptionParameters.Enabled = true;
return info;
}

/// <summary>
/// DSA keys are wrapped with the id-dsa OID. The domain values G, P and Q go in the algorithm
/// parameters, and only the private X is encoded as an INTEGER in the key octets.
/// </summary>
private static EncryptedContentInfo2 DsaToPrivateKeyInfo(DSAParameters parameters) {
DsaParameters domain = new DsaParameters();
domain.Generator.Contents = PrependZeroIfNegative(parameters.G);
domain.Prime.Contents = PrependZeroIfNegative(parameters.P);
domain.SubPrime.Contents = PrependZeroIfNegative(parameters.Q);
DerIntegerValue privateValue = new DerIntegerValue();
privateValue.Contents = PrependZeroIfNegative(parameters.X);
EncryptedContentInfo2 info = new EncryptedContentInfo2();
info.Version.Value = 0;
info.ContentType.Algorithm.ObjectId = "1.2.840.10040.4.1";
info.ContentType.Parameters = domain;
info.EncryptedContent.Contents = privateValue.GetEncoded();
info.ContentEncryptionParameters.Enabled = true;
return info;
}

/// <summary>
/// Edwards keys and Weierstrass curve keys are encoded in two different layouts.
/// </summary>
private static EncryptedContentInfo2 EcToPrivateKeyInfo(CurveKeyPair key) {
EncryptedContentInfo2 info = new EncryptedContentInfo2();
info.Version.Value = 0;
// The Edwards layout holds the raw private key as an OCTET STRING, uses the curve's own OID and
// has no algorithm parameters.
if (key.IsEdwardsCurve()) {
BerStream writer = new BerStream();
writer.WriteOctetString(key.PrivateKey);
info.EncryptedContent.Contents = writer.GetEncoded();
info.ContentType.Algorithm.ObjectId = key.GetAlgorithmOid();
info.ContentType.Parameters.Enabled = false;
info.ContentEncryptionParameters.Enabled = false;
// When a public key is present, the version becomes 1 and the public key is written with tag 129,
// a context-specific primitive [1], into RawContent.
if (key.HasPublicKey()) {
info.Version.Value = 1;
BerStream publicWriter = new BerStream();
publicWriter.WriteBytesWithTagAlias(key.PublicKey, 129);
info.RawContent = publicWriter.GetEncoded();
}} else {
// The ECPrivateKey layout is SEQUENCE { INTEGER 1, OCTET STRING (tag 4) holding the scalar padded
// to the curve length, [1] (tag 161, constructed) holding a BIT STRING (tag 3) with the public
// point }.
BerStream writer = new BerStream();
writer.BeginSequence();
writer.WriteInteger(1);
byte[] privateBytes = CurveKeyPair.NormalizeLength(key.SecretKey, CurveKeyPair.GetByteLengthFor(key.GetCurveCode()));
writer.WriteBytesWithTagAlias(privateBytes, 4);
byte[] publicBytes = key.EncodeSignature(false);
writer.BeginConstructed(161);
writer.WriteBitStringWithTag(publicBytes, 3);
writer.EndConstructed();
writer.EndSequence();
info.EncryptedContent.Contents = writer.GetEncoded();
Asn1ObjectIdentifier curveOid = new Asn1ObjectIdentifier();
curveOid.ObjectId = key.GetAlgorithmOid();
// The generic EC public key OID is the algorithm, and the curve's OID goes in the parameters
// rather than inside the private key structure.
info.ContentType.Algorithm.ObjectId = "1.2.840.10045.2.1";
info.ContentType.Parameters = curveOid;
info.ContentEncryptionParameters.Enabled = true;
}
return info;
}

/// <summary>
/// Generates a key, builds a signed certificate for it and packages both, with the issuer, into a
/// password-protected PFX, in that order.
/// </summary>
public static byte[] ExportKeyBlob(string subject, int serialNumber, string password, int validityStart, int validityEnd, CertificateRecord issuer, CertificateData certificateData, ObjectList extensions, int keySize, string signatureAlgorithm, string keyAlgorithm) {
if (TextUtil.ky(keyAlgorithm)) {
keyAlgorithm = "RSA";
// When keyAlgorithm passes the TextUtil.ky test, it defaults to RSA unless a key type can be
// inferred. The issuer's key algorithm name is checked first, then CertificateData.Y(). X957_DSA
// maps to DSA, IdEcPublicKey to ECDSA_P256 and EdDSA to Ed25519, so an issuer with an EdDSA key
// gives Ed25519 even when the certificate data names DSA.
if (!((issuer == null) || !(issuer.GetKeyAlgorithmName().Equals("X957_DSA")))) {
keyAlgorithm = "DSA";
} else if (!((issuer == null) || !(issuer.GetKeyAlgorithmName().Equals("IdEcPublicKey")))) {
keyAlgorithm = "ECDSA_P256";
} else if (!((issuer == null) || !(issuer.GetKeyAlgorithmName().Equals("EdDSA")))) {
keyAlgorithm = "Ed25519";
} else if (!((certificateData == null) || !(certificateData.Y().Equals("X957_DSA")))) {
keyAlgorithm = "DSA";
} else if (!((certificateData == null) || !(certificateData.Y().Equals("IdEcPublicKey")))) {
keyAlgorithm = "ECDSA_P256";
} else if (!((certificateData == null) || !(certificateData.Y().Equals("EdDSA")))) {
keyAlgorithm = "Ed25519";
}}
KeyStoreContainer key = GenerateKeyByAlgorithm(keyAlgorithm, keySize);
SignedDataContent certificate = CreateSignedCertificate(key, subject, serialNumber, validityStart, validityEnd, issuer, extensions, signatureAlgorithm);
return CreatePfx(certificate, password, key, issuer);
}

/// <summary>
/// The password-based key derivation of OpenSSL's traditional encrypted PEM keys (EVP_BytesToKey) and of the
/// PKCS#5 v1.5 schemes (PBKDF1): D1 = H^c(password | salt), Dn = H^c(Dn-1 | password | salt), and the key
/// (then the IV) is filled from D1 | D2 | ...
/// </summary>
private sealed class hv {
private string hashName = "MD5";
private byte[] password = new byte[0];
private byte[] salt = new byte[0];

// Sets the digest (MD5 when none is set).
public void X(string name) {
if (!TextUtil.ky(name)) hashName = name;
}

// Sets the password (its bytes in the default code page).
public void J(string value) {
password = TextUtil.kP(value == null ? "" : value);
}

// Sets the salt (none for SSH.com keys).
public void s(byte[] value) {
salt = (value == null) ? new byte[0] : value;
}

// Fills key, then iv (when given and the IV is not zero), from the derived bytes.
public void C(int iterations, byte[] key, byte[] iv, bool zeroIv) {
HashAlgorithm hasher = CryptoUtil.CreateHashAlgorithm(hashName);
// The IV takes a share of the derived bytes only when an iv array is given and zeroIv is false;
// otherwise only the key is filled.
int ivLength = (iv == null || zeroIv) ? 0 : iv.Length;
int needed = key.Length + ivLength;
byte[] material = new byte[needed];
byte[] previous = new byte[0];
int filled = 0;
// Each block hashes the previous digest, then the password, then the salt; the first block has no
// previous digest. With MD5 (16 bytes) and a 24-byte 3DES key, block 1 fills bytes 0 to 15 and
// block 2 supplies the remaining 8.
while (filled < needed) {
byte[] input = new byte[previous.Length + password.Length + salt.Length];
Array.Copy(previous, 0, input, 0, previous.Length);
Array.Copy(password, 0, input, previous.Length, password.Length);
Array.Copy(salt, 0, input, previous.Length + password.Length, salt.Length);
previous = hasher.ComputeHash(input);
// The extra rounds run iterations - 1 times, so iterations of 0 and 1 both mean a single hash per
// block. An iterations value of 3 hashes each block three times.
for (int round = 1; round < iterations; round++) {
previous = hasher.ComputeHash(previous);
}
// The final block is cut to the bytes still needed, so any leftover digest bytes are discarded.
int take = Math.Min(previous.Length, needed - filled);
Array.Copy(previous, 0, material, filled, take);
filled += take;
}
Array.Copy(material, 0, key, 0, key.Length);
if (ivLength > 0) Array.Copy(material, key.Length, iv, 0, ivLength);
}
}

}
}
