/*
 * Loads certificates and keys from one byte buffer, choosing the format from an integer type code,
 * and then answers lookups over what was loaded. WriteItem records the passphrase and type and
 * hands the bytes to LoadStore. LoadStore tries PEM blocks first, then DER certificates, SSH
 * public keys, LoadPpkKey input, XML key values, ParseJwkKey input and Pkcs12Store data. It fills
 * the certificates list and the key, publicKeyData and attributes fields. FindCertificate,
 * GetStream, Encode, GetRecipients and the key accessors only read those fields, so WriteItem must
 * run first or every lookup sees an empty store. Many interface members are not supported and
 * throw ErrorCodeException 702.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace Asn1Codec {
internal class CertificateStore2 : SecurityProviderBase, IMailSession, System.IDisposable
{
/// <summary>
/// The one key parsed from the input. Each key found during a load overwrites it, so the last key
/// wins. It stays null until some load finds a key.
/// </summary>
protected internal KeyDataBase key=null;
/// <summary>
/// Passed unchanged as the last argument of every AsnKeyEncoder.BuildKeyData call in this class.
/// </summary>
protected internal string keyPassword="";
/// <summary>
/// Holds CertificateEntry items. LoadStore appends to this list and never clears it, so repeated
/// WriteItem calls accumulate certificates.
/// </summary>
protected internal ObjectList certificates=new ObjectList();
/// <summary>
/// Set by FindCertificate to the subject of the certificate it found. GetStream and Encode
/// substitute it for a "*" subject when it is non-empty.
/// </summary>
protected internal string alias="";
/// <summary>
/// Type code of the last WriteItem call. Code 22 makes GetText throw and makes HasItem read a
/// handle attribute instead of the key.
/// </summary>
protected internal int storeType=0;
protected internal byte[] rawData=SecurityProviderBase.EmptyBytes;
/// <summary>
/// Used to decrypt or unlock the input. A non-empty value also makes LoadStore treat unlabeled PEM
/// blocks as private keys.
/// </summary>
protected internal string passphrase="";
/// <summary>
/// When non-empty, FindCertificate describes this public key instead of any certificate.
/// </summary>
protected internal byte[] publicKeyData=SecurityProviderBase.EmptyBytes;
/// <summary>
/// Receives result.F() of the CertificateData built by the last FindCertificate call.
/// </summary>
protected internal byte[] publicKeyInfo=SecurityProviderBase.EmptyBytes;
protected internal System.Collections.Hashtable attributes=new System.
Collections.Hashtable();
/// <summary>
/// Set only for type codes 20 and 21. FindCertificate uses it to switch key and attributes to the
/// entry whose subject matches the certificate it found.
/// </summary>
private Pkcs12Store keyStore=null;
protected internal CertificateStore2():base(new object()){
}

/// <summary>
/// Entry point for loading. The original data array, not rawData, is what LoadStore parses. Parse
/// failures surface as ErrorCodeException, mostly with code 271.
/// </summary>
public virtual void WriteItem(int type, byte[] data, string password){
passphrase=password;
storeType=type;
rawData=TextUtil.J(data);
LoadStore(type, data);
}

public virtual void Disconnect(){
}

/// <summary>
/// Dispatches on the type code. PEM blocks are handled first, then the format branches in the else
/// chain. If the load added no certificate but produced a key with a private part, a self-signed
/// certificate is made for that key.
/// </summary>
private void LoadStore(int type, byte[] data){
string text;
text=TextUtil.kU(data);
switch(type){
// For these codes the decoded text is passed to AsnKeyEncoder.ReadAllBytesOrThrow. Its bytes
// replace data, and text is rebuilt from them. Their partner codes (7, 9, 15, 17, 19, 21) and code
// 10 parse the given buffer directly.
case 6:
case 8:
case 13:
case 14:
case 16:
case 18:
case 20:
data=AsnKeyEncoder.ReadAllBytesOrThrow(text);
text=TextUtil.kc(data);
break;
}
// When TextUtil.ky accepts the text, the method returns before anything is added, and the
// self-signed step at the end is skipped too.
if(TextUtil.ky(text)){
return ;
}
bool skipPem;
// These codes belong to the LoadPpkKey, XML, ParseJwkKey and BCFKS branches. For them the PEM
// regex is replaced by a RegexReplacer built from an empty pattern and null input, so their data
// goes to those branches instead of the PEM loop.
skipPem=type==18||type==19||type==16||type==17||type==14||type==15||type==20||type==21;
// Text without a newline may be an armored blob on one line. ExtractArmoredBody's result replaces
// text only when it is non-empty.
if(!skipPem&&!text.Contains("\n")){
string armored;
armored=AsnKeyEncoder.ExtractArmoredBody(text);
if(armored.Length>0){
text=armored;
}
}
int initialCount;
// The count before parsing lets the final step tell whether this load added a certificate, even
// when earlier loads left entries in the list.
initialCount=certificates.Y();
RegexReplacer match;
match=skipPem?
 new RegexReplacer("",null):AsnKeyEncoder.PemRegex.I(text);
if(match.HasMatches()){
// Group 0 is the whole block, 3 the certificate label, 5 the key label, 7 the key kind, 8 the
// header lines and 9 the body. Each block is handled in turn.
do{
string block;
block=match.GetGroupValue(0);
string label;
label=match.GetGroupValue(3);
string keyLabel;
keyLabel=match.GetGroupValue(5);
string keyKind;
keyKind=match.GetGroupValue(7);
string headers;
headers=match.GetGroupValue(8);
string body;
body=match.GetGroupValue(9);
// A block without a certificate label is a bare key. For codes 6 to 9 that is an error. For 10 and
// 13 the key label is built from the original key kind before that kind is overwritten. For
// example, type 10 with kind "PUBLIC" and an empty passphrase gives label "SSH2 PUBLIC" and kind
// "PUBLIC".
if(label==null||label.Length==0){
switch(type){
case 6:
case 7:
case 8:
case 9:
throw new ErrorCodeException(271, "Cannot open certificate store: public key encoding met"+
"hod is unknown.");
case 10:
case 13:
keyLabel="SSH2 "+keyKind;
break;
}
if((object)this.passphrase!=null&&this.passphrase.Length>0){
keyKind="PRIVATE";
}
else{
keyKind="PUBLIC";
}
}
// The body is converted with TextUtil.kP and AsnKeyEncoder.EnsurePositiveInteger before DER
// parsing. The subject DN becomes the entry's LocalKeyId, which GetRecipients later matches
// against.
if((object)label!=null&&TextUtil.W(label,"CERTIFICATE")){
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=ParseCertificate(AsnKeyEncoder.EnsurePositiveInteger(TextUtil.kP(body)));
entry.LocalKeyId=GetSubject(entry.Certificate);
certificates.Add(entry);
}
else{
// For a PUBLIC kind, the whole matched block, armor included, is kept. FindCertificate later finds
// that armor with PemRegex and unwraps it before hashing.
if(TextUtil.W(keyKind,"PUBLIC")){
publicKeyData=TextUtil.kP(block);
}
key=ParseKeyText(body, passphrase, headers, keyKind, keyLabel, keyPassword);
}
}while(match.MoveToNextMatch());
}
else{
// The buffer matched no PEM block. Codes 8 and 9 treat the whole buffer as one DER certificate,
// and a parse error is rethrown as 271 with the original exception inside.
if(type==8||type==9){
try{
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=ParseCertificate(AsnKeyEncoder.EnsurePositiveInteger(data));
entry.LocalKeyId=GetSubject(entry.Certificate);
certificates.Add(entry);
}
catch(ErrorCodeException ex){
throw new ErrorCodeException((Exception)ex, 271, "Invalid certificate.");
}
}
else{
// SSH public keys. When ActiveFormat matches, group 6 is converted with TextUtil.kN and replaces
// data. Either way the final bytes become publicKeyData and are parsed as an "SSH2 PUBLIC" blob.
if(type==13||type==10){
match=AsnKeyEncoder.ActiveFormat.I(text);
if(match.HasMatches()){
text=match.GetGroupValue(6);
data=TextUtil.kN(text);
}
publicKeyData=data;
key=ParseKeyBytes(data
, "", "", "PUBLIC", "SSH2 PUBLIC", keyPassword);
}
else{
if(type==14||type==15){
KeyStoreContainer container;
container=new KeyStoreContainer();
AsnKeyEncoder.LoadPpkKey(container, text, this.passphrase);
key=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
else{
// The XML branch runs only when the text contains one of three element names. Otherwise it throws.
// The parsed DOM is walked by ParseXmlNode, which adds certificates straight to the certificates
// field and collects keys separately.
if(type==16||type==17){
if(!(text.IndexOf(
 "DSAKeyValue", System.StringComparison.Ordinal)<0&&text.IndexOf
("RSAKeyValue", System.StringComparison.Ordinal)<0&&text.IndexOf(
"X509Data", System.StringComparison.Ordinal)<0)){
XmlTokenizer tokenizer;
tokenizer=new XmlTokenizer(null, new object());
tokenizer.SetBuildDom(true);
tokenizer.ApplyConfigString(text);
ObjectList keys;
keys=new ObjectList();
ParseXmlNode(tokenizer.rootNode, keyPassword, certificates, keys);
string error;
// The "nothing found" check also counts certificates left by earlier loads. So with a non-empty
// store, XML yielding nothing passes silently and key is left unchanged.
error=(certificates.Y()>0||keys.Y()>0)?
 "":"Cannot open certificate store: XML encoding met"+
"hod is unknown.";
if(error.Length==0){
if(!(keys.Y()<=0)){
key=(KeyDataBase)keys.e(0);
}
}
else{
throw new ErrorCodeException(271, "Cannot open certificate store: XML encoding "+
"method is unknown.");
}
}
else{
throw new ErrorCodeException(271, "Cannot open certificate store: XML encoding"+
" method is unknown.");
}
}
else{
// ParseJwkKey input. The container's attributes replace the attributes field. When HasKeyData is
// false, an exported "PUBLIC KEY" text is stored in publicKeyData, so FindCertificate will report
// that key.
if(type==19||type==18){
KeyStoreContainer container;
container=new KeyStoreContainer();
AsnKeyEncoder.ParseJwkKey(container, text);
attributes=container.Attributes;
if(!container.HasKeyData()){
publicKeyData=TextUtil.C(TextUtil.kH(AsnKeyEncoder.ExportKeyText(container)), "PUBLIC KEY");
}
key=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
else{
// Codes 6 and 7 also parse the buffer as one DER certificate. A failure is rethrown as 271 without
// the inner exception.
if(type==7||type==6){
try{
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=ParseCertificate(AsnKeyEncoder.EnsurePositiveInteger(data));
entry.LocalKeyId=GetSubject(entry.Certificate);
certificates.Add(entry);
}
catch(ErrorCodeException){
throw new ErrorCodeException(271, "Cannot open certificate store: could not r"+
"ead store data.");
}
}
else{
// Code 22 loads through Pkcs12Store with the passphrase. A missing current key throws inside the
// try, and the catch below turns it into the 271 message. keyStore is not set here, so
// FindCertificate never switches keys for this code.
if(type==22){
try{
Pkcs12Store pkcs11Store;
pkcs11Store=new Pkcs12Store();
pkcs11Store.LoadWithPassword(data, this.passphrase);
if(pkcs11Store.GetCurrentKey()==null){
throw new ErrorCodeException("Invalid PKCS#11 certificate data");
}
if(pkcs11Store.GetCertificate()!=null){
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=pkcs11Store.GetCertificate().CertificateStructure;
entry.LocalKeyId=GetSubject(entry.Certificate);
certificates.Add(entry);
}
if(pkcs11Store.GetCurrentKey()!=null){
key=AsnKeyEncoder.BuildKeyData(pkcs11Store.GetCurrentKey(), keyPassword);
attributes=pkcs11Store.GetCurrentKey().Attributes;
}
}
catch(ErrorCodeException){
throw new ErrorCodeException(271, "Cannot open certificate store: Invalid PK"+
"CS#11 certificate data.");
}
}
else{
// Codes 20 and 21 keep the loaded store in keyStore and add every certificate in it. key is not
// set here; FindCertificate sets it from keyStore once a certificate is found.
if(type==21||type==20){
try{
keyStore=new Pkcs12Store();
keyStore.LoadWithPassword(data, this.passphrase);
if(keyStore.GetCurrentKey()==null){
throw new ErrorCodeException("Invalid BCFKS certificate data");
}
ObjectList stored;
stored=keyStore.GetAllCertificates();
int index;
for(index=0;index<stored.Y();index++){
CertificateWrapper wrapper;
wrapper=(CertificateWrapper)stored.e(index);
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=wrapper.CertificateStructure;
entry.LocalKeyId=GetSubject(wrapper.CertificateStructure);
certificates.Add(entry);
}
}
catch(ErrorCodeException){
throw new ErrorCodeException(271, "Cannot open certificate store: Invalid BC"+
"FKS certificate data.");
}
}
else{
// Any type code not handled above ends here with error 271.
throw new ErrorCodeException(271, "Cannot open certificate store: could not read stor"+
"e data.");
}
}
}
}
}
}
}
}
}
// The condition looks only at whether this load added certificates, so the key may also come from
// an earlier load. HasPrivateKey is set to true only for these generated entries.
if(certificates.Y()==initialCount && key!=null && key.GetPrivateKey()!=null){
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=CreateSelfSignedCertificate(key);
entry.LocalKeyId=GetSubject(entry.Certificate);
entry.HasPrivateKey=true;
certificates.Add(entry);
}
}

/// <summary>
/// Imports the key into a container and signs a certificate for it. The subject is "CN=pem_key_"
/// followed by TextUtil.M(), with the numeric arguments 1, 0 and 365 and SHA1. A
/// CryptographicException is rethrown wrapped in an ErrorCodeException.
/// </summary>
private static CertificateChoice CreateSelfSignedCertificate(KeyDataBase keyData){
CertificateChoice certificate;
certificate=new CertificateChoice();
KeyStoreContainer container;
container=new KeyStoreContainer();
AsnKeyEncoder.ImportKeyData(container, keyData);
try{
certificate.SignedDataChoice=AsnKeyEncoder.CreateSignedCertificate(container, "CN=pem_key_"+TextUtil.M(), 1
, 0, 365, null, null, 
"SHA1");
}
catch(CryptographicException ex){
throw new ErrorCodeException((Exception)ex);
}
return certificate;
}

/// <summary>
/// DecodeFully errors propagate unchanged. Only some LoadStore branches catch ErrorCodeException
/// and rewrap it.
/// </summary>
private static CertificateChoice ParseCertificate(byte[] encoded){
CertificateChoice certificate;
certificate=new CertificateChoice();
certificate.DecodeFully(encoded);
return certificate;
}

/// <summary>
/// Walks the XML tree depth-first. An X509Data node contributes its first X509Certificate child.
/// RSAKeyValue and DSAKeyValue nodes fill a container from known child names and ignore other
/// children. Any other node recurses into its children, but matched nodes are not searched further.
/// </summary>
private static void ParseXmlNode(XmlNode node, string password, ObjectList certs, ObjectList keys){
if(node==null){
return ;
}
if(node.MatchesName("X509Data")){
XmlNode certNode;
certNode=node.FindChild("X509Certificate");
if(certNode!=null){
CertificateEntry entry;
entry=new CertificateEntry();
entry.Certificate=ParseCertificate(TextUtil.c(certNode.GetText()));
entry.LocalKeyId=GetSubject(entry.Certificate);
certs.Add(entry);
}
}
else{
if(node.MatchesName("RSAKeyValue")){
KeyStoreContainer container;
container=new KeyStoreContainer();
// Key type 1 matches the "RSA_RSA" case and 2 the "X957_DSA" case in FindCertificate.
container.KeyType=1;
int index;
for(index=0;index<node.GetChildCount();index++){
XmlNode child;
child=node.GetChildAt(index);
if(child.MatchesName("Modulus")){
container.RsaParameters.Modulus=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("Exponent")){
container.RsaParameters.Exponent=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("D")){
container.RsaParameters.D=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("P")){
container.RsaParameters.P=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("Q")){
container.RsaParameters.Q=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("InverseQ")){
container.RsaParameters.InverseQ=TextUtil.c(child.GetText());
}
}
}
}
}
}
}
keys.Add(AsnKeyEncoder.BuildKeyData(container, password));
}
else{
if(node.MatchesName("DSAKeyValue")){
KeyStoreContainer container;
container=new KeyStoreContainer();
container.KeyType=2;
int index;
for(index=0;index<node.GetChildCount();index++){
XmlNode child;
child=node.GetChildAt(index);
if(child.MatchesName("P")){
container.DsaParameters.P=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("Q")){
container.DsaParameters.Q=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("G")){
container.DsaParameters.G=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("Y")){
container.DsaParameters.Y=TextUtil.c(child.GetText());
}
else{
if(child.MatchesName("X")){
container.DsaParameters.X=TextUtil.c(child.GetText());
}
}
}
}
}
}
keys.Add(AsnKeyEncoder.BuildKeyData(container, password));
}
else{
int index;
for(index=0;index<node.GetChildCount();index++){
ParseXmlNode(node.GetChildAt(index), password, certs, keys);
}
}
}
}
}

/// <summary>
/// Converts the text with TextUtil.kP and delegates every format decision to ParseKeyBytes.
/// </summary>
private static KeyDataBase ParseKeyText(string text, string password, string headers, string keyKind, string keyLabel
, string keyPassword){
return ParseKeyBytes(TextUtil.kP(text), password, headers, keyKind, keyLabel, keyPassword);
}

/// <summary>
/// First scans the PEM header lines for DEK-Info, then picks an importer from the key label and
/// kind. Unlabeled SSH labels, PKCS#8 labels and OpenSSH labels are checked before the legacy
/// decrypt path.
/// </summary>
private static KeyDataBase ParseKeyBytes(byte[] data, string password, string headers, string keyKind, string keyLabel, string keyPassword){
byte[] iv=null;
string cipher=null;
bool isPrivate=(object)keyKind!=null && TextUtil.W(keyKind, "PRIVATE");
KeyDataBase result=null;
KeyStoreContainer container;
container=new KeyStoreContainer();
if((object)headers!=null&&headers.Length>0){
int pos;
pos=0;
// Each header is "Name: value" and ends at a line break. A backslash before a line break joins the
// next line into the value. The scanner expects every header line, including the last, to end in
// '\n'.
while(headers.IndexOf(':', pos)>0){
string name;
name="";
while(headers[pos]!=':'){
name=name+headers[pos];
pos++;
}
while(headers[pos]==':'||headers[pos]==' '){
pos++;
}
string value;
value="";
while(headers[pos]!='\r' && headers[pos]!='\n'
){
if(headers[pos]=='\\'&&headers.Length>pos+1&&(headers[pos+1]=='\n'||headers[pos+1]=='\r')
){
while(headers[pos]!='\n'){
pos++;
}
pos++;
}
value=value+headers[pos];
pos++;
}
while(headers[pos]!='\n'){
pos++;
}
pos++;
name=name.Trim();
value=value.Trim();
// Only DEK-Info is used. With "DEK-Info: DES-EDE3-CBC,0123456789ABCDEF", cipher becomes
// "DES-EDE3-CBC" and the part after the comma goes through TextUtil.kP and TextUtil.Y(8, ...) to
// become iv.
if(TextUtil.W(name, "DEK-Info")){
string[] parts;
parts=TextUtil.v(value, ",", true);
cipher=parts[0];
iv=TextUtil.Y(8, TextUtil.kP(parts[1]));
}
}
}
if(TextUtil.W(keyLabel, "SSH2 ENCRYPTED PRIVATE")){
AsnKeyEncoder.ImportSshEncryptedKey(container, data, password);
result=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
else{
if(TextUtil.W(keyLabel, "SSH2 PUBLIC")){
AsnKeyEncoder.ImportSshPublicKeyBlob(container, data);
result=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
else{
if(isPrivate){
data=AsnKeyEncoder.EnsurePositiveInteger(data);
// With no DEK-Info header, PRIVATE and ENCRYPTED PRIVATE labels go to the PKCS#8 importer. The
// encrypted flag comes from the label, and the passphrase is passed along.
if(cipher==null&&iv==null&&(TextUtil.W(keyLabel, "ENCRYPTED PRIVATE") || TextUtil.W(keyLabel,
 "PRIVATE"))){
AsnKeyEncoder.ImportPkcs8Key(container, data, false, TextUtil.W(keyLabel, "ENCRYPTED PRIVATE"), password
);
result=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
else{
if(TextUtil.W(keyLabel, "OPENSSH PRIVATE")){
result=LoadOpenSshKey(data, password, keyPassword);
}
else{
// Legacy blocks are decrypted with the DEK-Info cipher and iv first. The label then picks key type
// 1, 2 or 3, or 0 when no label test matches.
data=AsnKeyEncoder.DecryptPrivateKey(data, password, cipher, iv, false);
int keyType;
keyType=0;
if(TextUtil.W(keyLabel, "RSA PRIVATE")){
keyType=1;
}
else{
if(TextUtil.W(keyLabel
, "DSA PRIVATE")){
keyType=2;
}
else{
if(TextUtil.W(keyLabel, "EC PRIVATE")){
keyType=3;
}
}
}
try{
AsnKeyEncoder.ImportPrivateKeyBytes(container, keyType, data);
}
catch(ErrorCodeException){
throw new ErrorCodeException(280, "Error decoding key: Password was incorrect."
);
}
result=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
}
}
else{
// Public keys are re-armored under the label matching keyLabel. When no label test matches, pem
// stays empty and that empty text is what ImportPemPublicKey receives.
data=AsnKeyEncoder.EnsurePositiveInteger(data);
string pem;
pem="";
if(TextUtil.W(keyLabel, "RSA PUBLIC")){
pem=TextUtil.kc(TextUtil.P(data, "RSA PUBLIC KEY"));
}
else{
if(TextUtil.W(keyLabel, "DSA PUBLIC")){
pem=TextUtil.kc(TextUtil.P(data, "DSA PUBLIC KEY"));
}
else{
if(TextUtil.W(keyLabel, "EC PUBLIC")){
pem=TextUtil.kc(TextUtil.P(data, "EC PUBLIC KEY"));
}
else{
if(TextUtil.W(keyLabel, "PUBLIC")){
pem=TextUtil.kc(TextUtil.P(data, "PUBLIC KEY"));
}
}
}
}
AsnKeyEncoder.ImportPemPublicKey(container, pem);
result=AsnKeyEncoder.BuildKeyData(container, keyPassword);
}
}
}
// Reached when the chosen importer path left result null.
if(result==null){
string message;
message="Cannot open certificate store: the private key format is unkn"+
"own.";
throw new ErrorCodeException(271, message);
}
return result;
}

/// <summary>
/// Returns the attributes field itself, so a caller's changes affect this store.
/// </summary>
public System.Collections.Hashtable GetHeaders(){
return attributes;
}

/// <summary>
/// Throws in FIPS mode. Only kdfName "bcrypt" writes anything; for any other name keyOut and ivOut
/// are left unchanged. keyOut is filled first, then ivOut, from one combined output.
/// </summary>
internal static void DeriveBcryptKey(string password, string kdfName, byte[] salt, int rounds, byte[] keyOut, byte[] ivOut){
if(SecurityProviderBase.UseFipsCompliantApi){
throw new CryptographicException("OpenSSH formatted keys are not supported in"+
" FIPS compliance mode.");
}
byte[] output;
byte[] block;
byte[] temp;
int remaining;
int stride;
int blockCount;
int totalLength;
if(TextUtil.W(kdfName, "bcrypt")){
output=new byte[keyOut.Length+ivOut.Length];
block=new byte[32];
temp=new byte[32];
remaining=output.Length;
stride=(remaining+32-1)/32;
blockCount=(remaining+stride-1)/stride;
totalLength=remaining;
HashAlgorithm sha;
sha=CryptoUtil.CreateHashAlgorithm("sha512");
sha.Initialize();
byte[] passwordBytes;
passwordBytes=TextUtil.kP(password);
sha.TransformFinalBlock(passwordBytes,0,passwordBytes.Length);
byte[] passwordHash;
passwordHash=CryptoUtil.GetHashValue(sha);
byte[] saltBlock;
saltBlock=new byte[salt.Length+4];
NetworkHelper.CopyBytes(salt,0,saltBlock,0,salt.Length);
int counter;
for(counter=1;remaining>0;counter++){
saltBlock[salt.Length]=(byte)((counter&0xff000000)>>24);
saltBlock[salt.Length+1]=(byte)((counter&0xff0000)>>16);
saltBlock[salt.Length+2]=(byte)((counter&0xff00)>>8);
saltBlock[salt.Length+3]=(byte)(counter&0xff);
sha.Initialize();
sha.TransformFinalBlock(saltBlock,0,saltBlock.Length);
byte[] saltHash;
saltHash=CryptoUtil.GetHashValue(sha);
BlowfishCore.x(passwordHash,saltHash,block);
System.Array.Copy(block,0,temp,0,temp.Length);
int round;
for(round=1;round<rounds;round++){
sha.Initialize();
sha.TransformFinalBlock(temp,0,temp.Length);
saltHash=CryptoUtil.GetHashValue(sha);
BlowfishCore.x(passwordHash,saltHash,temp);
int n;
for(n=0;n<32;n++){
block[n]^=temp[n];
}
}
// Block bytes are spread across the output with step stride. For a 32-byte key and 16-byte IV:
// total 48, stride 2, blockCount 24. Counter 1 fills indexes 0, 2, …, 46 and counter 2 fills 1, 3,
// …, 47, leaving remaining at 0.
int taken;
taken=blockCount;
blockCount=(blockCount<=remaining)?
 blockCount:remaining;
for(round=0;round<blockCount;round++){
int index;
index=round*stride+(counter-1);
if(index>=totalLength){
taken=round;
break;
}
output[index]=block[round];
}
remaining-=taken;
}
System.Array.Copy(output, 0, keyOut, 0, keyOut.Length);
System.Array.Copy(output, keyOut.Length, ivOut
, 0, ivOut.Length);
}
}

/// <summary>
/// Parses OpenSSH-format private key bytes with the passphrase and wraps the result with
/// keyPassword.
/// </summary>
private static KeyDataBase LoadOpenSshKey(byte[] data, string password, string keyPassword){
KeyStoreContainer container;
container=new KeyStoreContainer();
AsnKeyEncoder.ImportOpenSshKey(container, data, password);
return AsnKeyEncoder.BuildKeyData(container, keyPassword);
}

/// <summary>
/// Lookup by hex thumbprint only; the other criteria are passed empty.
/// </summary>
public virtual CertificateData GetMessage(string thumbprint){
return FindCertificate("", "", "", null, thumbprint);
}

public virtual CertificateData FindByIssuerAndSerial(string issuer, string serial){
return FindCertificate(issuer, serial, "", null, null);
}

public virtual CertificateData FindBySubjectAndCertificate(string subject, byte[] encoded){
return FindCertificate("", "", subject, encoded, null);
}

/// <summary>
/// Thumbprint length picks the hash: 32 characters MD5, 40 SHA-1, 64 SHA-256. Any other non-empty
/// length throws 272. The given thumbprint is lowercased before comparing.
/// </summary>
protected internal virtual CertificateData FindCertificate(string issuer, string serial, string subject, byte[] encoded, string thumbprint){
CertificateEntry found;
found=null;
if(thumbprint!=null){
thumbprint=thumbprint.ToLower(System.Globalization.CultureInfo.InvariantCulture);
}
for(int index=0;index<certificates.Y();index++){
CertificateEntry entry;
entry=(CertificateEntry)certificates.e(index);
if((object)thumbprint!=null && thumbprint.Length>0){
string hash;
hash="";
if(thumbprint.Length==32){
hash=entry.ComputeMd5Hash();
} else if(thumbprint.Length==40){
hash=entry.ComputeSha1Hash();
} else if(thumbprint.Length==64){
hash=entry.ComputeSha256Hash();
} else {
throw new ErrorCodeException(272, "Unsupported thumbprint hash algorithm.");
}
if(hash.Equals(thumbprint)){
found=entry;
break;
}
}
else{
// Issuer must match exactly. The serial is compared without regard to case against
// GetThumbprintHex. There is no break, so the last matching entry wins.
if(issuer.Length>0&&serial.Length>0){
string entryIssuer;
string entrySerial;
entryIssuer=GetIssuerDn(entry.Certificate);
entrySerial=GetThumbprintHex(entry.Certificate);
if(entryIssuer.Equals(issuer)&&entrySerial.ToUpper(System.Globalization.CultureInfo.InvariantCulture).Equals(serial.ToUpper(System.Globalization.CultureInfo.InvariantCulture))){
found=entry;
}
}
else{
// "*" takes the first entry. An exact or normalized subject match takes the entry and stops. A
// case-insensitive substring match is kept only if nothing matched yet. An encoded-certificate
// match overrides any earlier choice.
string entrySubject;
entrySubject=GetSubject(entry.Certificate);
if(subject.Equals("*")){
found=entry;
break;
}
if(TextUtil.W(entrySubject, subject) || TextUtil.W(AsnKeyEncoder.NormalizeDistinguishedName(entrySubject), AsnKeyEncoder.NormalizeDistinguishedName(subject))
){
found=entry;
break;
}
if(found==null&&(entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.Ordinal)>-1||AsnKeyEncoder.NormalizeDistinguishedName(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(AsnKeyEncoder.NormalizeDistinguishedName(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)), System.StringComparison.Ordinal)>-1)
){
found=entry;
}
if(TextUtil.O(AsnKeyEncoder.TryUnwrapBase64(encoded), GetEncodedCertificate(entry.Certificate))){
found=entry;
}
}
}
}
CertificateData result;
result=new CertificateData();
// A stored public key takes precedence over any certificate match. Its algorithm name comes from
// the key type, and MD5, SHA-1 and SHA-256 digests are computed over its DER form.
if(publicKeyData!=null&&publicKeyData.Length>0){
result.t(publicKeyData);
if(key.GetKeyType()==1){
result.V("RSA_RSA");
} else if(key.GetKeyType()==2){
result.V("X957_DSA");
} else if(key.GetKeyType()==3){
result.V("IdEcPublicKey");
} else if(key.GetKeyType()==4){
result.V("EdDSA");
}
byte[] der;
der=SecurityProviderBase.EmptyBytes;
RegexReplacer pemMatch;
pemMatch=AsnKeyEncoder.PemRegex.I(TextUtil.kV(publicKeyData));
if(!pemMatch.HasMatches()){
der=AsnKeyEncoder.EnsurePositiveInteger(publicKeyData);
}
else{
der=AsnKeyEncoder.TryUnwrapBase64(publicKeyData);
}
result.oq(AsnKeyEncoder.ComputeDigest("MD5", der));
result.oo(AsnKeyEncoder.ComputeDigest("SHA1", der));
result.oE(AsnKeyEncoder.ComputeDigest("SHA256", der));
if(key!=null){
result.a(key.GetKeySize());
}
}
else{
if(found!=null){
alias=GetSubject(found.Certificate);
// For codes 20 and 21 the key and attributes follow the found certificate's subject, so later
// GetPart or GetText calls use that key.
if(keyStore!=null){
keyStore.SelectEntryBySubject(alias);
key=AsnKeyEncoder.BuildKeyData(keyStore.GetCurrentKey(), keyPassword);
attributes=keyStore.GetCurrentKey().Attributes;
}
byte[] encodedCert;
encodedCert=GetEncodedCertificate(found.Certificate);
result.t(encodedCert);
result.J(GetNotBefore(found.Certificate));
result.c(GetNotAfter(found.Certificate));
result.b(GetExtensions(found.Certificate));
result.I(GetIssuerDn(found.Certificate));
result.o(GetIssuerDnReversed(found.Certificate));
result.Y(found.LocalKeyId);
result.V(GetSignatureAlgorithm(found.Certificate));
result.a(GetSerialSize(found.Certificate));
result.F(GetThumbprintHex(found.Certificate));
result.s(GetSerialString(found.Certificate));
result.R(alias);
result.q(GetSubjectFormatted(found.Certificate));
result.oq(AsnKeyEncoder.ComputeDigest("MD5", encodedCert));
result.oo(AsnKeyEncoder.ComputeDigest("SHA1", encodedCert));
result.oE(AsnKeyEncoder.ComputeDigest("SHA256", encodedCert));
result.oJ(GetVersionName(found.Certificate));
result.ot(found.FriendlyName);
result.oc(found.HasPrivateKey);
}
else{
// Error 272 only when nothing matched and there is no key. With a key but no certificate, an empty
// CertificateData is returned.
if(key==null){
throw new ErrorCodeException(272, "Cannot find specified certificate.");
}
}
}
publicKeyInfo=result.F();
return result;
}

/// <summary>
/// Not supported; always throws error 702.
/// </summary>
public virtual void RemoveRecipient(string name){
throw new ErrorCodeException(702, "Not implemented.");
}

protected internal byte[] GetEncodedCertificate(CertificateChoice certificate){
return TextUtil.J(certificate.GetEncoded2());
}

/// <summary>
/// Parses the tag and text of ValidityPeriod.NameComponent and formats the result as "dd-MMM-yyyy
/// HH:mm:ss" through DateValue.FormatWithOffset.
/// </summary>
protected internal string GetNotBefore(CertificateChoice certificate){
DateTime date;
date=AsnKeyEncoder.ParseAsn1Time(certificate.SignedDataChoice.CertificateInfo.ValidityPeriod.NameComponent.Tag, certificate.SignedDataChoice.CertificateInfo.ValidityPeriod.NameComponent.Text);
return DateValue.FormatWithOffset(date,
 "dd-MMM-yyyy HH:mm:ss");
}

/// <summary>
/// Same as GetNotBefore, but reads ValidityPeriod.ValueComponent.
/// </summary>
protected internal string GetNotAfter(CertificateChoice certificate){
DateTime date;
date=AsnKeyEncoder.ParseAsn1Time(certificate.SignedDataChoice.CertificateInfo.ValidityPeriod.ValueComponent.Tag, certificate.SignedDataChoice.CertificateInfo.ValidityPeriod.ValueComponent.Text);
return DateValue.FormatWithOffset(date,
 "dd-MMM-yyyy HH:mm:ss");
}

/// <summary>
/// Returns an empty list when the certificate's Extensions field is not enabled. Otherwise it
/// decodes the extension bytes into a list.
/// </summary>
protected internal ObjectList GetExtensions(CertificateChoice certificate){
if(certificate.SignedDataChoice.CertificateInfo.Extensions.Enabled){
Extensions extensions;
extensions=new Extensions();
extensions.DecodeFully(certificate.SignedDataChoice.CertificateInfo.Extensions.Contents);
return AsnKeyEncoder.ToExtensionList(extensions);
}
else{
return new ObjectList();
}
}

protected internal string GetIssuerDn(CertificateChoice certificate){
return AsnKeyEncoder.FormatDistinguishedName(certificate.SignedDataChoice.CertificateInfo.IssuerName.Elements);
}

/// <summary>
/// Same issuer name elements as GetIssuerDn, formatted by FormatRelativeDistinguishedNames with its
/// flag set to true.
/// </summary>
protected internal string GetIssuerDnReversed(CertificateChoice certificate){
return AsnKeyEncoder.FormatRelativeDistinguishedNames(certificate.SignedDataChoice.CertificateInfo.IssuerName.Elements, true);
}

/// <summary>
/// Returns the PEM export of the certificate's subject public key info.
/// </summary>
protected internal static string GetSerialNumber(CertificateChoice certificate){
return AsnKeyEncoder.ExportPublicPem(certificate.SignedDataChoice.CertificateInfo.PublicKeyInfo);
}

/// <summary>
/// Reads the algorithm name from the public key info, not from the signature algorithm field.
/// </summary>
protected internal string GetSignatureAlgorithm(CertificateChoice certificate){
return AsnKeyEncoder.GetAlgorithmName(certificate.SignedDataChoice.CertificateInfo.PublicKeyInfo);
}

/// <summary>
/// Returns the bit length of the certificate's public key.
/// </summary>
protected internal int GetSerialSize(CertificateChoice certificate){
return AsnKeyEncoder.GetKeyBitLength(certificate.SignedDataChoice.CertificateInfo.PublicKeyInfo);
}

/// <summary>
/// Builds a string from the raw serial bytes as a positive BigNumber, upper-cases it and left-pads
/// it with '0' to two characters per byte. A two-byte serial whose string comes back as "A" becomes
/// "000A".
/// </summary>
protected internal string GetThumbprintHex(CertificateChoice certificate){
byte[] serialBytes;
serialBytes=certificate.SignedDataChoice.CertificateInfo.RawSerial.Contents;
string hex;
hex=new BigNumber(1, serialBytes
).em(16).ToUpper(System.Globalization.CultureInfo.
InvariantCulture);
for(int length=hex.Length;length<serialBytes.Length*2;length++){
hex="0"+hex;
}
return hex;
}

/// <summary>
/// Maps the certificate's signature algorithm OID to a name.
/// </summary>
protected internal string GetSerialString(CertificateChoice certificate){
string oid;
oid=certificate.SignedDataChoice.SignatureAlgorithm.Algorithm.ObjectId;
return AsnKeyEncoder.OidToSignatureName(oid);
}

/// <summary>
/// Returns the subject DN. It also serves as each entry's LocalKeyId and as the key for subject
/// lookups and chain building.
/// </summary>
protected internal static string GetSubject(CertificateChoice certificate){
return AsnKeyEncoder.FormatDistinguishedName(certificate.SignedDataChoice.CertificateInfo.SubjectName.Elements);
}

protected internal static string GetSubjectFormatted(CertificateChoice certificate){
return AsnKeyEncoder.FormatRelativeDistinguishedNames(certificate.SignedDataChoice.CertificateInfo.SubjectName.Elements, true);
}

/// <summary>
/// Maps the encoded version 0, 1 or 2 to "V1", "V2" or "V3". Any other value gives an empty string.
/// </summary>
protected internal string GetVersionName(CertificateChoice certificate){
switch(((VersionInteger)certificate.SignedDataChoice.CertificateInfo.Version.Inner).Value){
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
/// Returns null when no key was loaded.
/// </summary>
public virtual IPrivateKey GetPart(string name){
if(key!=null){
return key.GetPrivateKey();
}
else{
return null;
}
}

/// <summary>
/// A loaded key takes precedence over certificates. Among certificates, "*" picks the last entry
/// and the last exact subject match wins. An ordinal, case-sensitive substring match counts only if
/// nothing matched yet. An encoded-certificate match overrides all of these.
/// </summary>
public virtual IPublicKey GetStream(string subject, byte[] encoded){
if(subject.Equals("*")&&alias.Length>0) subject=alias;
if(key!=null){
return key.GetPublicKey();
}
else{
CertificateEntry found;
found=null;
for(int index=0;index<certificates.Y();index++){
CertificateEntry entry;
entry=(CertificateEntry)certificates.e(index);
if(subject.Equals("*")){
found=entry;
}
else{
if(GetSubject(entry.Certificate).Equals(subject)){
found=entry;
}
else{
if(found==null && GetSubject(entry.Certificate).IndexOf(subject,
 System.StringComparison.Ordinal)>
-1){
found=entry;
}
}
}
if(TextUtil.O(encoded, GetEncodedCertificate(entry.Certificate))){
found=entry;
}
}
return GetKeyFromCertificate(found.Certificate);
}
}

/// <summary>
/// Returns null for a null certificate. Otherwise it builds the key from the certificate's public
/// key info.
/// </summary>
protected internal IPublicKey GetKeyFromCertificate(CertificateChoice certificate){
if(certificate==null){
return null;
}
return AsnKeyEncoder.ValidateKeyData(certificate.SignedDataChoice.CertificateInfo.PublicKeyInfo);
}

/// <summary>
/// Uses the same selection as GetStream but prefers a found certificate's key over the loaded key.
/// Returns "PUBLIC KEY" armor, wrapping empty bytes when no key is available.
/// </summary>
public virtual string Encode(string subject, byte[] encoded){
if(subject.Equals("*")&&alias.Length>0) subject=alias;
CertificateEntry found;
found=null;
for(int index=0;index<certificates.Y();index++){
CertificateEntry entry;
entry=(CertificateEntry)certificates.e(index);
if(subject.Equals("*")){
found=entry;
}
else{
if(GetSubject(entry.Certificate).Equals(subject)){
found=entry;
}
else{
if(found==null && GetSubject(entry.Certificate).IndexOf(subject,
 System.StringComparison.Ordinal)>
-1){
found=entry;
}
}
}
if(TextUtil.O(encoded, GetEncodedCertificate(entry.Certificate))){
found=entry;
}
}
byte[] keyBytes;
keyBytes=SecurityProviderBase.EmptyBytes;
IPublicKey publicKey;
publicKey=null;
if(found!=null&&found.Certificate!=null){
publicKey=GetKeyFromCertificate(found.Certificate);
}
else{
if(key!=null){
publicKey=key.GetPublicKey();
}
}
if(publicKey!=null){
keyBytes=publicKey.GetBytes();
}
return TextUtil.kc(TextUtil.P(keyBytes, "PUBLIC KEY"));
}

/// <summary>
/// Code 22 throws 288 before the try, so that error reaches the caller. Any other exception yields
/// null. A key without a private part yields armor around empty bytes.
/// </summary>
public virtual string GetText(string name){
if(storeType==22){
throw new ErrorCodeException(288, "PKCS#11 private key cannot be exported");
}
try{
if(key==null){
return null;
}
IPrivateKey privateKey;
privateKey=key.GetPrivateKey();
byte[] keyBytes;
keyBytes=SecurityProviderBase.EmptyBytes;
if(privateKey!=null){
keyBytes=privateKey.GetBytes();
}
return TextUtil.kc(TextUtil.P(keyBytes, "PRIVATE KEY"));
}
catch(Exception){
return null;
}
}

/// <summary>
/// For code 22 the answer comes from the PKCS11_PRIVATE_KEY_HANDLE attribute unboxed as ulong. Any
/// exception, including a failed unboxing, returns false.
/// </summary>
public virtual bool HasItem(string name){
try{
if(storeType==22){
return (ulong)NetworkHelper.GetDictionaryValue(attributes, "PKCS11_PRIVATE" +
 "_KEY_HANDLE")!=0;
}
if(key==null){
return false;
}
return key.GetPrivateKey()!=null;
}
catch(Exception){
return false;
}
}

public virtual string GetName(string name){
return "";
}

/// <summary>
/// Returns the loaded key's type code (1 RSA, 2 DSA, 3 EC and 4 EdDSA in FindCertificate's
/// mapping). Otherwise -1 when only certificates are loaded, and 0 for an empty store.
/// </summary>
public virtual int GetTotal(){
if(key!=null){
return key.GetKeyType();
}
else{
if(certificates.Y()>0){
return -1;
}
else{
return 0;
}
}
}

/// <summary>
/// Takes the last certificate whose LocalKeyId equals id, falling back to the first certificate.
/// The chain starts with that certificate armored as CERTIFICATE. An empty store returns an empty
/// array.
/// </summary>
public virtual CertificateRecord[] GetRecipients(string id){
ObjectList chain;
chain=new ObjectList();
CertificateChoice selected;
selected=null;
for(int index=0;index<certificates.Y();index++){
CertificateEntry entry;
entry=(CertificateEntry)certificates.e(index);
if(entry.LocalKeyId.Equals(id)){
selected=entry.Certificate;
}
}
if(selected==null && certificates.Y()>0){
selected=((CertificateEntry)certificates.e(0)).Certificate;
}
if(selected!=null){
chain.Add(new CertificateRecord
(TextUtil.P(GetEncodedCertificate(selected), "CERTIFICATE")));
BuildChain(selected, chain);
}
return (CertificateRecord[])chain.ToArray(typeof(CertificateRecord));
}

/// <summary>
/// Stops at a certificate whose subject equals its issuer. Otherwise it appends the first entry
/// whose subject equals the issuer and whose signature check on the child passes, then continues
/// from that entry. Candidates that throw CryptographicException are skipped, and the chain just
/// ends when no issuer verifies.
/// </summary>
private void BuildChain(CertificateChoice certificate, ObjectList chain){
string subject;
subject=GetSubject(certificate);
string issuer;
issuer=GetIssuerDn(certificate);
if(subject.Equals(issuer)){
return ;
}
for(int index=0;index<certificates.Y();index++){
CertificateEntry entry;
entry=(CertificateEntry)certificates.e(index);
string entrySubject;
entrySubject=GetSubject(entry.Certificate);
if(issuer.Equals(entrySubject)){
CertificateRecord record;
record=new CertificateRecord(TextUtil.P(GetEncodedCertificate(entry.Certificate), "CERTIFICATE"));
try{
if(AsnKeyEncoder.VerifySignedCertificate(certificate.SignedDataChoice, record)){
chain.Add(record);
BuildChain(entry.Certificate, chain);
return ;
}
}
catch(CryptographicException){
}
}
}
}

/// <summary>
/// Reports every loaded certificate, armored as CERTIFICATE, with its subject, issuer and serial
/// hex, passing false for the final flag.
/// </summary>
public virtual void AddRecipient(CertificateManager manager){
for(int index=0;index<certificates.Y();index++){
CertificateChoice certificate;
certificate=((CertificateEntry)certificates.e(index)).Certificate;
manager.WriteCertificateSummary(TextUtil.P(GetEncodedCertificate(certificate), "CERTIFICATE"),
 GetSubject(certificate), GetIssuerDn(certificate), GetThumbprintHex(certificate), false);
}
}

/// <summary>
/// Certificate creation, raw export, import, decoding and handle access are not offered by this
/// store. This and the members below all throw error 702.
/// </summary>
public virtual void CreateCertificate(string subject, int serialNumber, int startOffset, int validityDays, CertificateRecord issuer, CertificateData certificateData, 
ObjectList extensions, string signatureAlgorithm, int keyLength, string keyUsage, string storeName){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual byte[] GetBytes(string name){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual void ImportStore(string path, string password, string storeName, int type){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual void WriteAll(byte[] data, string password, string storeName, int type){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual void CreateCertificate(string subject, int serialNumber, int startOffset, int validityDays, 
CertificateRecord issuer, CertificateData certificateData, ObjectList extensions, string signatureAlgorithm, int keyLength, string 
keyUsage){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual string Decode(byte[] data, int offset, int length, int format, string password
){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual IntPtr GetCount(){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}

public virtual void SetTimeout(IntPtr value){
throw new ErrorCodeException(702, "Functionality not " +
"available");
}}}
