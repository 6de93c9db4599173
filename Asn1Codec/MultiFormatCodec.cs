/*
 * Converts data between raw bytes and many text forms (uuencode, Base64 and its URL-safe form,
 * quoted-printable, URL escaping, Base32, hex, yEnc, HTML entities, UTF-7, Punycode, ISO-2022-JP
 * and UTF-8) and computes hashes and HMACs. A caller picks the format in mode and supplies input
 * as a byte array, a file or a stream. It then starts Run(1) or Run(2); RunOperation opens the
 * streams, dispatches on mode and leaves an in-memory result in decodedData or encodedData. All
 * format routines share inputStream and outputStream and the rawBuffer, lineBuffers and
 * bufferPos/bufferLength scratch state, and busyOperation rejects a second run while one is
 * active. The lookup tables are static and are rebuilt by every Reset.
 */
using System;
using System.Text;

namespace Asn1Codec {
internal sealed class MultiFormatCodec : ClientBase
{
  /// <summary>
  /// HMAC key bytes used by mode 10; set through SetThreadUICulture, which also accepts a
  /// "0x"-prefixed hex form.
  /// </summary>
  private byte[] hmacKey = SecurityProviderBase.EmptyBytes;
  /// <summary>
  /// Algorithm spec read by ComputeHmac, such as "SHA1" or "SHA-256", optionally followed by a bit
  /// count that truncates the result.
  /// </summary>
  private string hmacAlgorithm = "SHA1";
  /// <summary>
  /// Operation number (1 or 2) while RunOperation is running and 0 otherwise; a nonzero value makes
  /// a second call fail with error 9.
  /// </summary>
  private int busyOperation = 0;
  /// <summary>
  /// Streams the format routines work on; RunOperation sets them for one run and CloseStreams
  /// clears them afterwards.
  /// </summary>
  internal ByteStream inputStream = null;
  internal ByteStream outputStream = null;
  /// <summary>
  /// Percent step between progress reports; progressCount is the index of the next threshold, and a
  /// step of 0 turns reporting off.
  /// </summary>
  private int progressStep = 1;
  private int progressCount = 1;
  /// <summary>
  /// Input size sampled at the start of a run; UpdateProgress measures percent against it and does
  /// nothing while it is 0.
  /// </summary>
  private int totalInput = 0;
  private bool reportProgress = true;
  private bool overwrite = false;
  /// <summary>
  /// Format selector dispatched in RunOperation: 0 uuencode, 1 Base64, 2 quoted-printable, 3 URL, 4
  /// ISO-2022-JP, 5 yEnc, 6 MD5, 7 SHA1, 8 hex, 9 HTML, 10 HMAC, 11 UTF-8, 12 UTF-7, 13 Base32, 14
  /// URL-safe Base64, 15 SHA-256, 16 Punycode.
  /// </summary>
  protected internal int mode = 0;
  /// <summary>
  /// Name written into or read from uuencode and yEnc headers; when it ends with
  /// SecurityProviderBase.BackslashString, ReadHeader appends the header name to it as a directory.
  /// </summary>
  private string fileName = "";
  /// <summary>
  /// Mode field of the uuencode "begin" line, written by EncodeUu and overwritten by ReadHeader.
  /// </summary>
  private string fileMode = "755";
  /// <summary>
  /// encodedData is the byte input of operation 1 and the byte result of operation 2; decodedData
  /// plays the opposite roles.
  /// </summary>
  private byte[] encodedData = SecurityProviderBase.EmptyBytes;
  private byte[] decodedData = SecurityProviderBase.EmptyBytes;
  /// <summary>
  /// When non-empty, these paths take the place of encodedData and decodedData.
  /// </summary>
  private string encodedFile = "";
  private string decodedFile = "";
  /// <summary>
  /// When non-null, RunOperation uses these streams instead of data or files and does not close
  /// them.
  /// </summary>
  private ByteStream sourceStream = null;
  private ByteStream targetStream = null;
  /// <summary>
  /// Set only for streams RunOperation opened itself, so CloseStreams never closes a caller's
  /// stream.
  /// </summary>
  private bool closeInput = false;
  private bool closeOutput = false;
  /// <summary>
  /// True while output goes to a file; EncodeUu then falls back to encodedFile as the header name.
  /// </summary>
  private bool writingToFile = false;
  /// <summary>
  /// Base64 characters per output line; a CRLF is added only when whole 4-character groups reach
  /// this value exactly, so 76 gives a break after every 57 input bytes.
  /// </summary>
  private int base64LineLength = 76;
  private bool optionFlag = false;
  /// <summary>
  /// Passed to NumberedFileWriter when operation 2 writes to encodedFile.
  /// </summary>
  private long maxFileSize = 0L;
  /// <summary>
  /// bufferIndex selects the current one of the two lineBuffers; bufferPos and bufferLength are
  /// cursors shared by the uuencode and quoted-printable routines.
  /// </summary>
  internal int bufferIndex = 0;
  internal int bufferPos = -1;
  internal int bufferLength = -1;
  /// <summary>
  /// Two 100-byte line buffers; FlushQpLine swaps them so text past a soft break moves into the
  /// other buffer while the current one is written.
  /// </summary>
  internal byte[][] lineBuffers = null;
  /// <summary>
  /// 63-byte window: a uuencode line holds at most one length character, 60 data characters and
  /// CRLF, and EncodeUu needs 45 input bytes plus two zero pad bytes.
  /// </summary>
  internal byte[] rawBuffer = null;
  internal byte[] lineBuffer = null;
  /// <summary>
  /// yEnc part size in bytes; 0, or a value not below the input size, gives a single-part encoding.
  /// </summary>
  private long yencPartSize = 0L;
  /// <summary>
  /// Maximum encoded characters per yEnc line before a CRLF.
  /// </summary>
  private int yencLineLength = 128;
  /// <summary>
  /// Total-CRC check when decoding yEnc: 0 skips it, 1 checks only when the trailer has a parsable
  /// crc32 value, 2 requires it.
  /// </summary>
  private int crcCheckMode = 2;
  /// <summary>
  /// Copied from NumberedFileReader or NumberedFileWriter after a run that used one.
  /// </summary>
  private int fileIndex = 0;
  /// <summary>
  /// Selects the UTF-7 variant with '&amp;' as the shift character and ',' in place of '/'.
  /// </summary>
  private bool useModifiedUtf7 = false;
  /// <summary>
  /// Makes Base32 use the "0-9A-V" alphabet, stored at offset 32 of Base32Alphabet and offset 128
  /// of Base32DecodeTable.
  /// </summary>
  private bool useExtendedHex = false;
  /// <summary>
  /// When true, a character that is neither Base64 nor CR, LF, space or tab stops Base64 decoding
  /// with error 26; when false it is skipped.
  /// </summary>
  private bool requireBase64Chars = true;
  /// <summary>
  /// ComputeHash writes the digest as hex text when true and as raw bytes when false.
  /// </summary>
  private bool encodeHash = true;
  /// <summary>
  /// Extra characters that EncodeUrl leaves unescaped on top of urlUnreservedTable; Reset sets it
  /// to "*".
  /// </summary>
  private string urlUnreservedChars = "";
  /// <summary>
  /// Receives progress percentages; stays null when the constructor's object does not implement
  /// IErrorNotifier.
  /// </summary>
  private IErrorNotifier notifier = null;
  private bool base64LineBreak = true;

  /// <summary>
  /// The notifier argument is kept only if it implements IErrorNotifier, so with any other object
  /// progress reports go nowhere. Reset then builds the buffers and tables every format routine
  /// needs.
  /// </summary>
  public MultiFormatCodec(Object notifierObject, Object owner) : base(owner)
  {
if (notifierObject is IErrorNotifier)
{
 notifier = (IErrorNotifier) notifierObject;
}
Reset();

  }
  
  /// <summary>
  /// Restores the settings to their defaults and reallocates the scratch buffers; encodeHash,
  /// base64LineBreak, uppercaseHex and urlUnreservedTable are not touched and keep their current
  /// values.
  /// </summary>
  public void Reset() {  
hmacKey = SecurityProviderBase.EmptyBytes;
hmacAlgorithm = "SHA1";
busyOperation = 0;
inputStream = null;
outputStream = null;
progressStep = 1;
progressCount = 1;
totalInput = 0;
reportProgress = true;
overwrite = false;
mode = 0;
fileName = "";
this.fileMode = "755";
encodedData = SecurityProviderBase.EmptyBytes;
decodedData = SecurityProviderBase.EmptyBytes;
encodedFile = "";
decodedFile = "";
sourceStream = null;
targetStream = null;
closeInput = false;
closeOutput = false;
writingToFile = false;
base64LineLength = 76;
optionFlag = false;
maxFileSize = 0;
bufferIndex = 0;
bufferPos = -1;
bufferLength = -1;
lineBuffers = null;
rawBuffer = null;
lineBuffer = null;
yencPartSize = 0;
yencLineLength = 128;
crcCheckMode = 2;
this.fileIndex = 0;
useModifiedUtf7 = false;
this.useExtendedHex = false;
requireBase64Chars = true;
// The line buffers and the 63-byte raw buffer must exist before any uuencode or quoted-printable
// run, and lineBuffer starts on lineBuffers[0] because bufferIndex was just set to 0. InitTables
// refills the static tables shared by all instances.
urlUnreservedChars = "";lineBuffers =  new byte[2][];lineBuffers[0] = new byte[100];lineBuffers[1] = new byte[100];rawBuffer =  new byte[63];lineBuffer = lineBuffers[bufferIndex]; InitTables();SetUrlUnreservedChars("*"); 
  }

  public void ResetState4() {  
Reset();

  }

/// <summary>
/// For each known setting name, config.a() decides between returning the current value as text and
/// applying the value taken from config; a change returns an empty string, and unknown names go to
/// the base class. "HMACKey" is reported through GetLastError and applied through
/// SetThreadUICulture, and "UseExtendedHexBase32" is applied through SetFlagBit.
/// </summary>
protected internal override string ApplyConfig(ConfigReader config)
{
if (config.Y("MaxFileSize")) {
if (config.a()) {
 return "" + GetSynchronizeEvents();
}
SetFileSize(config.k());
}
else if (config.Y("HMACKey")) {
if (config.a()) {
 return GetLastError();
}
SetThreadUICulture(config.N());
}
else if (config.Y("HMACAlgorithm")) {
if (config.a()) {
 return IsMonoNonWindows();
}
SetHmacAlgorithm(config.N());
}
else if (config.Y("Base64LineLength")) {
if (config.a()) {
 return "" + GetLineLength();
}
SetLineLength(config.Y());
}
else if (config.Y("Base64LineBreak")) {
if (config.a()) {
 return "" + GetBase64LineBreak();
}
SetBase64LineBreak(config.M());
}
else if (config.Y("UseModifiedUTF7")) {
if (config.a()) {
 return "" + GetUseModifiedUtf7();
}
SetUseModifiedUtf7(config.M());
}
else if (config.Y("UseExtendedHexBase32")) {
if (config.a()) {
 return "" + GetUseExtendedHex();
}
SetFlagBit(config.M());
}
else if (config.Y("RequireBase64Chars")) {
if (config.a()) {
 return "" + GetRequireBase64Chars();
}
SetRequireBase64Chars(config.M());
}
else if (config.Y("HandleProgress")) {
if (config.a()) {
 return "" + reportProgress;
}
reportProgress = config.M();
}
else if (config.Y("URLUnreservedChars")) {
if (config.a()) {
 return GetUrlUnreservedChars();
}
SetUrlUnreservedChars(config.N());
}
else if (config.Y("EncodeHash")) {
if (config.a()) {
 return "" + encodeHash;
}
encodeHash = config.M();
}
else {
return base.ApplyConfig(config);
}
return "";
}

  /// <summary>
  /// Starts operation 1, which reads sourceStream, encodedFile or encodedData and leaves its result
  /// in a file or in decodedData.
  /// </summary>
  public void GetWaitCount()
  {
Run(1);  }

  /// <summary>
  /// Starts operation 2, which reads sourceStream, decodedFile or decodedData and leaves its result
  /// in a file or in encodedData.
  /// </summary>
  public void Decode()
  {
Run(2);  }

  public void SetReportProgress(bool value)
  {reportProgress = value;
  }

  /// <summary>
  /// Sets decodedData, the input of operation 2, from the whole array after TextUtil.o.
  /// </summary>
  public void WriteEscaped(byte[] data)
  {data = TextUtil.o(data);
this.SetInput(data, 0, data.Length);
  }

  public void SetInput(byte[] data, int offset, int count)
  {decodedData = TextUtil.Y(data, offset, count);
  }

  /// <summary>
  /// Returns decodedData: the result of operation 1, or the input given for operation 2.
  /// </summary>
  public byte[] UpdateLastTick()
  {
    return decodedData;
  }

  /// <summary>
  /// Sets encodedData, the input of operation 1.
  /// </summary>
  public void SetOutput(byte[] data)
  {data = TextUtil.o(data);
SetOutput(data, 0, data.Length);
  }

  public void SetOutput(byte[] data, int offset, int count)
  {encodedData = TextUtil.Y(data, offset, count);
  }

  /// <summary>
  /// Returns encodedData: the result of operation 2, or the input given for operation 1.
  /// </summary>
  public byte[] IsBlocking()
  {
    return encodedData;
  }

  public void SetSourceStream(ByteStream stream)
  {sourceStream = stream;
  }

  public void SetMode(int value)
  {mode = value;
  }

  public int GetLineLength()
  {
    return base64LineLength;
  }

  public void SetLineLength(int value)
  {base64LineLength = value;
  }

  public long GetSynchronizeEvents()
  {
    return maxFileSize;
  }

  public void SetFileSize(long value)
  {maxFileSize = value;
  }

  /// <summary>
  /// Reports hmacKey as converted by TextUtil.kc.
  /// </summary>
  public string GetLastError()
  {
    return TextUtil.kc(hmacKey);
  }

  public void SetThreadUICulture(string key)
  {
// A null or empty key clears hmacKey.
if (key == null || key.Length == 0) {
hmacKey = SecurityProviderBase.EmptyBytes;
}
else {
hmacKey = TextUtil.kP(key);
// Converted bytes longer than two that begin with '0' and 'x' or 'X' are read as hex after the
// prefix, so "0x0a1b" yields the two bytes 0x0A and 0x1B.
if (hmacKey.Length > 2 && hmacKey[0] == '0' && (hmacKey[1] == 'x' || hmacKey[1] == 'X')) {
hmacKey = FromHex(hmacKey, 2, hmacKey.Length - 2);
}
}
  }

  public string IsMonoNonWindows()
  {
    return hmacAlgorithm;
  }

  public void SetHmacAlgorithm(string value)
  {hmacAlgorithm = value;
  }

  public bool GetUseModifiedUtf7()
  {
    return useModifiedUtf7;
  }

  public void SetUseModifiedUtf7(bool value)
  {useModifiedUtf7 = value;
  }

  public bool GetUseExtendedHex()
  {
    return this.useExtendedHex;
  }

  public void SetFlagBit(bool value)
  {
this.useExtendedHex = value;
  }

  public bool GetRequireBase64Chars()
  {
    return requireBase64Chars;
  }

  public void SetRequireBase64Chars(bool value)
  {requireBase64Chars = value;
  }

  public void SetEncodeHash(bool value)
  {encodeHash = value;
  }

  /// <summary>
  /// Moves count bytes from offset to the front of rawBuffer, asks inputStream.y for up to 63 -
  /// count more, and returns kept plus new bytes as text. A result of -1 counts as 0, so a return
  /// holding only the kept bytes means no more input arrived.
  /// </summary>
  private String RefillHeader(int offset, int count)
  {
ArrayCopier.Y(rawBuffer, offset, rawBuffer, 0, count);
int read = inputStream.y(rawBuffer, count, 63 - count);
if (read == -1) read = 0;
return TextUtil.p(rawBuffer, 0, read + count);
  }

  /// <summary>
  /// Scans the input for a uuencode header "begin &lt;mode&gt; &lt;name&gt;" with a three-state
  /// loop over the 63-byte window and returns the file name. It leaves rawBuffer starting at the
  /// bytes after the header line, which DecodeUu consumes next, so the two must run in that order
  /// on the same stream.
  /// </summary>
  internal string ReadHeader()
  {
TextBuffer nameBuffer = null;
int pos;
int remaining;
int state = 1;
string text = RefillHeader(0, 0);
while (true) {
switch (state) {
case 1:
if ((pos = text.IndexOf("begin ", System.StringComparison.Ordinal))!=-1) {
state = 2;
remaining = text.Length - (pos + 6);
text = RefillHeader(pos + 6, remaining);
}
else {
// Keeps the last five characters so a "begin " split across two refills is still found; if the
// refill adds nothing, the input ended without a header and error 1 is raised.
text = RefillHeader(text.Length - 5, 5);
if (text.Length == 5) {
throw new ErrorCodeException(1, "Protocol error.");
}
}
break;

case 2:
if ((pos = text.IndexOf(" ", System.StringComparison.Ordinal)) != -1) {
this.fileMode = TextUtil.l(text, 0, pos);
state = 3;
remaining = text.Length - (pos + 1);
nameBuffer = new TextBuffer();
text = RefillHeader(pos + 1, remaining);
}
else {
// No space after "begin " in this window, so the search restarts in state 1.
state = 1;
}
break;

case 3:
    //end of file name
if ((pos = text.IndexOf("\n", System.StringComparison.Ordinal)) != -1) {
remaining = text.Length - (pos + 1);
// The returned text is discarded: this call only shifts the bytes after the newline to the front
// of rawBuffer for DecodeUu.
RefillHeader(pos + 1, remaining);
// A CR directly before the LF is dropped from the name.
if (text.IndexOf("\r\n", System.StringComparison.Ordinal) + 1 == pos) {
pos--;
}
text = nameBuffer.ToText() + TextUtil.l(text, 0, pos);
// Only the part after the last '/', '\\' or ':' is kept, so "dir/sub/a.txt" becomes "a.txt".
text = text.Substring(text.LastIndexOfAny(new char[] { '/', '\\', ':' }) + 1);
if (fileName.EndsWith(SecurityProviderBase.BackslashString, System.StringComparison.Ordinal)) {
fileName = fileName + text;
} else {
fileName = text;
}
return fileName;
}

// No newline yet: everything but the last character goes into nameBuffer and the last character is
// carried into the next window; if nothing new arrives, the header is cut off and error 1 is
// raised.
int len = text.Length;
nameBuffer.AppendText(TextUtil.l(text, 0, len - 1));
text = RefillHeader(len - 1, 1);
if (text.Length == 1) {
throw new ErrorCodeException(1, "Protocol error.");
}
break;
}
}
  }

  /// <summary>
  /// Error 8 when file.h() holds and overwrite is false; file.o() runs only when file.h() is false.
  /// If opening the stream throws an IOException, file.h() decides between error 4 and error 3.
  /// </summary>
  private void OpenOutputFile(string path)
  {FileHandle file = new FileHandle(path);
if (!overwrite && file.h()) {
throw new ErrorCodeException(8, "File \"" + path + "\" exists and Overwrite is set to false.");
}
if (!file.h()) {
file.o();
}
try {
outputStream = new BufferedOutputStream(new FileWriteStream(path));
} catch (System.IO.IOException ) {
if (file.h()) {
throw new ErrorCodeException(4, "Cannot open file \"" + path + "\".");
}
else {
throw new ErrorCodeException(3, "Cannot create file \"" + path + "\".");
}
}
  }

  /// <summary>
  /// Output for operation 2 when encodedFile is set; maxFileSize and overwrite are handed to
  /// NumberedFileWriter.
  /// </summary>
  private void OpenNumberedOutput(string path)
  {
outputStream = new NumberedFileWriter(path, maxFileSize, overwrite);                      
  }

  /// <summary>
  /// Closes only the streams this run opened; the second close is still attempted if the first
  /// fails, the last IOException wins, and both fields are cleared before it is rethrown.
  /// </summary>
  private void CloseStreams()
  {System.IO.IOException lastError = null;

if (closeInput) {
try {if (inputStream!=null) inputStream.u();
} catch (System.IO.IOException ex) {
lastError = ex;
}
}
if (closeOutput) {
try {if (outputStream!=null) outputStream.u();
} catch (System.IO.IOException ex) {
lastError = ex;
}
}
inputStream = null;
outputStream = null;
if (lastError != null) throw new ErrorCodeException(lastError);
  }

  public void Run(int operation)
  {
        RunOperation(operation);
  }

  /// <summary>
  /// Runs one operation end to end. The busy check and claim happen under SyncRoot, progress 0 is
  /// reported, then input and output are chosen in order: caller stream, file, byte array. After
  /// the mode routine a ByteCollector's bytes are copied to decodedData or encodedData. The finally
  /// block closes what was opened and clears busyOperation and writingToFile even when the routine
  /// or a close fails, so the object can run again.
  /// </summary>
  private void RunOperation(int operation)
  {System.Exception lastError;
lock(SyncRoot) {
if (busyOperation != 0) {
throw new ErrorCodeException(9, "Control is busy.");
}
busyOperation = operation;
}
if (progressStep != 0) ReportProgress(0);
progressCount = 1;
try {
// Caller streams take priority; when they are null the branches below open their own and mark them
// for closing.
inputStream = sourceStream;
outputStream = targetStream;
closeInput = closeOutput = false;
switch (operation) {
    case 1:
if (inputStream == null) {
if (encodedFile.Length > 0) {
inputStream = new NumberedFileReader(encodedFile);
}
else {
inputStream = new ByteArraySource(encodedData);
}
closeInput = true;
}
    // In uuencode mode the header is read before the output is opened, so its name can pick the
    // output file when decodedFile is empty.
    if (mode == 0)
    {
fileName = ReadHeader();
    }
if (outputStream == null) {
if (decodedFile.Length > 0) {
OpenOutputFile(decodedFile);
writingToFile = true;
} else if (mode == 0 && fileName.Length > 0) {
OpenOutputFile(fileName);
writingToFile = true;
} else {
outputStream = new ByteCollector();
}
closeOutput = true;
}
// When the size cannot be sampled, error 20 is fired but the run goes on with totalInput 0, which
// turns progress reporting off.
if (progressStep != 0) {
try {
totalInput = inputStream.H();
} catch (System.Exception ex) {
lastError = ex;
FireError(20, "The specified stream does not support Available().");
totalInput = 0;
}
}
switch (mode) {
    case 0:
DecodeUu();
    break;
    case 1:
DecodeBase64();
    break;
    case 2:
DecodeQuotedPrintable();
    break;
    case 3:
DecodeUrl();
    break;
    case 4:
DecodeIso2022JpToText();
    break;
    case 5:
DecodeYenc();
    break;
    case 8:
DecodeHex();
    break;
    case 9:
UnescapeHtml();
    break;
    case 11:
ConvertFromUtf8();
    break;
    case 12:
EncodeMime(null);
    break;
    case 13:
DecodeBase32();
    break;
    case 14:
DecodeBase64Url();
    break;
    case 16:
DecodePunycode();
    break;
      default:
        // Hash and HMAC formats (6, 7, 10, 15) have no decoder and end here with error 19.
        throw new ErrorCodeException(19, "The current format does not support decoding.");
    }
if (inputStream is NumberedFileReader) {
this.fileIndex = ((NumberedFileReader)inputStream).GetFileIndex();
}
if (outputStream is ByteCollector) {
decodedData = ((ByteCollector)outputStream).t();
}
    break;
    case 2:
if (inputStream == null) {
// decodedFile is used only when file.h() holds for it; otherwise decodedData is the input.
if (decodedFile.Length > 0 && new FileHandle(decodedFile).h()) {
try {
inputStream = new BufferedInputStream(new FileReadStream(decodedFile));
} catch (System.IO.FileNotFoundException ) {
throw new ErrorCodeException(4, "Cannot open file \"" + decodedFile + "\".");
}
}
else {
inputStream = new ByteArraySource(decodedData);
}
closeInput = true;
}
if (outputStream == null) {
if (encodedFile.Length > 0) {
this.fileIndex = 0;
OpenNumberedOutput(encodedFile);
writingToFile = true;
} else {
outputStream = new ByteCollector();
}
closeOutput = true;
}
if (progressStep != 0) {
try {
totalInput = inputStream.H();
} catch (System.Exception ex) {
lastError = ex;
FireError(20, "The specified stream does not support Available().");
totalInput = 0;
}
}
// This switch has no default branch, so an unknown mode writes nothing and raises no error.
switch (mode) {
    case 0:
// Uuencode needs a header name: the output file name is used when writing to a file, and in-memory
// output without fileName fails with error 7.
if (writingToFile && fileName.Length == 0) {
fileName = encodedFile;
}
else if (!writingToFile && fileName.Length == 0) {
throw new ErrorCodeException(7, "No FileName is provided.");
}
EncodeUu();
    break;
    case 1:
EncodeBase64();
    break;
    case 2:
EncodeQuotedPrintable();
    break;
    case 3:
EncodeUrl();
    break;
    case 4:
// In this operation mode 4 runs DecodeIso2022Jp, while operation 1 runs DecodeIso2022JpToText.
DecodeIso2022Jp();
    break;
    case 6:
ComputeHash("MD5");
    break;
    case 7:
ComputeHash("SHA1");
    break;
    case 15:
ComputeHash("SHA-256");
    break;
    case 5:
EncodeYenc();
    break;
    case 8:
EncodeHex();
    break;
    case 9:
EscapeHtml();
    break;
    case 10:
ComputeHmac();
    break;
    case 11:
ConvertToUtf8();
    break;
    case 12:
EncodeHtml(null);
    break;
    case 13:
EncodeBase32();
    break;
    case 14:
EncodeBase64Url();
    break;
    case 16:
EncodePunycode();
    break;
    }
if (outputStream is NumberedFileWriter) {
this.fileIndex = ((NumberedFileWriter)outputStream).GetFileIndex();
}
if (outputStream is ByteCollector) {
encodedData = ((ByteCollector)outputStream).t();
}
      break;
}
} catch (System.IO.IOException ex) {
throw new ErrorCodeException(ex);
} finally {
try {
CloseStreams();
} finally {
busyOperation = 0;
writingToFile = false;
}
}
  }

  /// <summary>
  /// Turns consumed input into a percentage and reports every step threshold passed since the last
  /// call. Example: totalInput 1000, inputStream.H() 250 and progressStep 10 give percent 75, so 10
  /// through 70 are each reported once and progressCount ends at 8.
  /// </summary>
  private void UpdateProgress()
  {int percent;
if (!reportProgress || progressStep == 0 || totalInput == 0) {
return;
}
try {
for (percent = (totalInput - inputStream.H()) * 100 / totalInput; percent >= progressStep * progressCount; ) {
ReportProgress(progressStep* progressCount);
progressCount++;
}
} catch (System.IO.IOException ) {
throw new ErrorCodeException(5, "Cannot read from input stream.");
}
  }

  /// <summary>
  /// Base32Alphabet holds the standard alphabet at 0-31 and the hex alphabet at 32-63;
  /// Base32DecodeTable maps the standard alphabet in its lower half and the hex alphabet at 128
  /// plus the character. In both decode tables '=' maps to 99, which the decoders treat as padding,
  /// and unlisted characters map to -1.
  /// </summary>
  internal void InitTables()
  {
const string base64Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
const string base32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
const string base32HexChars = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
int i;
for (i = 0; i < 64; i++) {
Base64Alphabet[i] = base64Chars[i];
}
for (i = 0; i < 32; i++) {
Base32Alphabet[i] = base32Chars[i];
Base32Alphabet[i + 32] = base32HexChars[i];
}
for (i = 0; i <= 'z'; i++) {
Base64DecodeTable[i] = -1;
}
for (i = 0; i < 64; i++) {
Base64DecodeTable[base64Chars[i]] = (sbyte)i;
}
Base64DecodeTable['='] = 99;
for (i = 0; i < Base32DecodeTable.Length; i++) {
Base32DecodeTable[i] = -1;
}
for (i = 0; i < 32; i++) {
Base32DecodeTable[base32Chars[i]] = (sbyte)i;
Base32DecodeTable[128 + base32HexChars[i]] = (sbyte)i;
}
Base32DecodeTable['='] = 99;
Base32DecodeTable[128 + '='] = 99;
  }

  public bool GetBase64LineBreak()
  {
    return base64LineBreak;
  }

  public void SetBase64LineBreak(bool value)
  {base64LineBreak = value;
  }

  /// <summary>
  /// URL-safe Base64 uses '-' and '_' for 62 and 63 and writes no padding and no line breaks,
  /// whatever base64LineBreak says.
  /// </summary>
  internal void EncodeBase64Url()
  {
EncodeBase64Stream(inputStream, outputStream, base64LineBreak, false, true);
  }

  internal void EncodeBase64()
  {
EncodeBase64Stream(inputStream, outputStream, base64LineBreak, true, false);
  }

  /// <summary>
  /// Maps a 6-bit value to its character; only 62 and 63 differ in URL-safe form.
  /// </summary>
  static Char Base64Char(int value, bool urlSafe)
  {
if (urlSafe) {
if (value == 62) return '-';
if (value == 63) return '_';
}
return Base64Alphabet[value];
  }

  /// <summary>
  /// Each chunk of one to three bytes becomes four characters, or two or three without padding.
  /// Example: "Ma" (0x4D, 0x61) gives values 19, 22 and 4, written "TWE" plus one '=' when padding
  /// is on. Progress is updated only on the run's own streams, so calls from FlushUtf7Segment
  /// report nothing.
  /// </summary>
  private void EncodeBase64Stream(ByteStream source, ByteStream target, bool lineBreaks, bool padding, bool urlSafe)
  {byte[] chunk = new byte[3];
int count;
int lineChars = 0;
while ((count = source.rA(chunk)) != -1) {
if (source == inputStream && target == outputStream) {
UpdateProgress();
}
switch (count) {
case 1:
target.rr(Base64Char(chunk[0] >> 2 & 63, urlSafe));
target.rr(Base64Char(chunk[0] << 4 & 48, urlSafe));
if (padding && !urlSafe) {
target.rr('=');
target.rr('=');
}

break;
case 2:
target.rr(Base64Char(chunk[0] >> 2 & 63, urlSafe));
target.rr(Base64Char((chunk[0] << 4 & 48) + (chunk[1] >> 4 & 15), urlSafe));
target.rr(Base64Char(chunk[1] << 2 & 60, urlSafe));
if (padding && !urlSafe) target.rr('=');

break;
case 3:
target.rr(Base64Char(chunk[0] >> 2 & 63, urlSafe));
target.rr(Base64Char((chunk[0] << 4 & 48) + (chunk[1] >> 4 & 15), urlSafe));
target.rr(Base64Char((chunk[1] << 2 & 60) + (chunk[2] >> 6 & 3), urlSafe));
target.rr(Base64Char(chunk[2] & 63, urlSafe));

break;
}
// The count grows by 4 per group, so base64LineLength must be a multiple of 4 for any break to
// appear.
if (lineBreaks && !urlSafe) {
lineChars += 4;
if (lineChars == base64LineLength) {
target.rr(SecurityProviderBase.CarriageReturn);
target.rr(SecurityProviderBase.LineFeed);
lineChars = 0;
}
}
}
  }

  internal void DecodeBase64Url()
  {
DecodeBase64Stream(inputStream, outputStream, true);
  }

  internal void DecodeBase64()
  {
DecodeBase64Stream(inputStream, outputStream, false);
  }

  /// <summary>
  /// Collects four valid symbols from a 64 KB buffer, skipping CR, LF, space and tab, and turns
  /// them into up to three bytes; a padding symbol (99) in the fourth or third slot cuts the output
  /// to two or one byte. Example: "TWE=" gives 19, 22, 4, 99 and writes 0x4D, 0x61.
  /// </summary>
  private void DecodeBase64Stream(ByteStream source, ByteStream target, bool urlSafe)
  {sbyte[] quad = new sbyte[4];
int ch;
byte[] buffer = new byte[65536];
int pos = 0;
int available = 0;
while (true) {
int n = 0;
while (n < 4) {
if (pos >= available) {
pos = 0;
available = source.rA(buffer);
}
if (source == inputStream && target == outputStream) {
UpdateProgress();
}
// At end of input an incomplete group is dropped, except in URL-safe mode, where it is filled with
// padding and decoded because that form carries no '='.
if (available <= 0) {
if (urlSafe && n > 0) {

while (n < 4) {
quad[n++] = 99;
}
break;
} else {
return;
}
}
ch = buffer[pos++];
// The bound keeps the lookup inside the 128-entry table.
if (ch < Base64DecodeTableLength && Base64DecodeTable[ch] >= 0) {
quad[n++] = Base64DecodeTable[ch];
}
else if (urlSafe && (ch == '-' || ch == '_')) {
if (ch == '-') 
{
quad[n++] = 62;
}
else
{
quad[n++] = 63;
}
} else if (GetRequireBase64Chars() && ch != '\r' && ch != '\n' && ch != ' ' && ch != '\t')
  {
    throw new ErrorCodeException(26, "Invalid character in base64 data.");
  }
}

if (quad[3] != 99) {
target.rr(((quad[0] << 2 | quad[1] >> 4) & 0xFF));
target.rr(((quad[1] << 4 | quad[2] >> 2) & 0xFF));
target.rr(((quad[2] << 6 | quad[3]) & 0xFF));
}
else if (quad[2] != 99) {
target.rr(((quad[0] << 2 | quad[1] >> 4) & 0xFF));
target.rr(((quad[1] << 4 | quad[2] >> 2) & 0xFF));
}
else {
target.rr(((quad[0] << 2 | quad[1] >> 4) & 0xFF));
}

// After a padded final URL-safe group, a negative read result means the input is exhausted.
if (available < 0) return;
}
  }

  /// <summary>
  /// Encodes each group of up to five bytes as eight Base32 characters, padding short groups with
  /// '='. Example: the single byte 'f' (0x66) gives values 12 and 24, written "MY======" with the
  /// standard alphabet; offset 32 switches to the extended hex alphabet.
  /// </summary>
  internal void EncodeBase32()
  {
byte[] chunk = new byte[5];
int count = 0;
int offset = GetUseExtendedHex() ? 32 : 0;
while (true) {
count = inputStream.rA(chunk);
UpdateProgress();
switch (count) {
    case -1:
return;

    case 1:
outputStream.rr(Base32Alphabet[(chunk[0] >> 3 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[0] << 2 & 28) + offset]);
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
  break;

    case 2:
outputStream.rr(Base32Alphabet[(chunk[0] >> 3 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[0] << 2 & 28) + (chunk[1] >> 6 & 3) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] >> 1 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] << 4 & 16) + offset]);
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
  break;

    case 3:
outputStream.rr(Base32Alphabet[(chunk[0] >> 3 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[0] << 2 & 28) + (chunk[1] >> 6 & 3) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] >> 1 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] << 4 & 16) + (chunk[2] >> 4 & 15) + offset]);
outputStream.rr(Base32Alphabet[(chunk[2] << 1 & 30) + offset]);
outputStream.rr('=');
outputStream.rr('=');
outputStream.rr('=');
  break;

    case 4:
outputStream.rr(Base32Alphabet[(chunk[0] >> 3 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[0] << 2 & 28) + (chunk[1] >> 6 & 3) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] >> 1 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] << 4 & 16) + (chunk[2] >> 4 & 15) + offset]);
outputStream.rr(Base32Alphabet[(chunk[2] << 1 & 30) + (chunk[3] >> 7 & 1) + offset]);
outputStream.rr(Base32Alphabet[(chunk[3] >> 2 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[3] << 3 & 24) + offset]);
outputStream.rr('=');
  break;

    case 5:
outputStream.rr(Base32Alphabet[(chunk[0] >> 3 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[0] << 2 & 28) + (chunk[1] >> 6 & 3) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] >> 1 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[1] << 4 & 16) + (chunk[2] >> 4 & 15) + offset]);
outputStream.rr(Base32Alphabet[(chunk[2] << 1 & 30) + (chunk[3] >> 7 & 1) + offset]);
outputStream.rr(Base32Alphabet[(chunk[3] >> 2 & 31) + offset]);
outputStream.rr(Base32Alphabet[(chunk[3] << 3 & 24) + (chunk[4] >> 5 & 7) + offset]);
outputStream.rr(Base32Alphabet[(chunk[4] & 31) + offset]);
  break;
}
}
  }

  /// <summary>
  /// Gathers eight symbols, silently skipping characters without a table entry, then counts
  /// trailing padding symbols: 2, 4, 5, 7 or 8 significant symbols give 1 to 5 bytes, and other
  /// counts write nothing. Example: "MY======" has 2 significant symbols and writes (12 &lt;&lt; 3
  /// | 24 &gt;&gt; 2) = 0x66.
  /// </summary>
  internal void DecodeBase32()
  {sbyte[] group = new sbyte[8];
int offset = GetUseExtendedHex() ? 128 : 0;
int ch, used;
byte[] buffer = new byte[65536];
int pos = 0;
int available = 0;
while (true) {
int n = 0;
while (n < 8) {
if (pos >= available) {
pos = 0;
available = inputStream.rA(buffer);
}

UpdateProgress();

// Input ending mid-group writes nothing for that group.
if (available <= 0) {
return;
} else {
ch = buffer[pos++];
if (ch < Base32DecodeTableLength / 2 && Base32DecodeTable[ch + offset] >= 0) {
group[n++] = Base32DecodeTable[offset + ch];
}
}
}
used = 8;
while (group[used - 1] == 99) {
used--;
}
switch (used) {
case 2:
outputStream.rr(((group[0] << 3 | group[1] >> 2) & 0xFF));
break;
case 4:
outputStream.rr(((group[0] << 3 | group[1] >> 2) & 0xFF));
outputStream.rr(((group[1] << 6 | group[2] << 1 | group[3] >> 4) & 0xFF));
break;
case 5:
outputStream.rr(((group[0] << 3 | group[1] >> 2) & 0xFF));
outputStream.rr(((group[1] << 6 | group[2] << 1 | group[3] >> 4) & 0xFF));
outputStream.rr(((group[3] << 4 | group[4] >> 1) & 0xFF));
break;
case 7:
outputStream.rr(((group[0] << 3 | group[1] >> 2) & 0xFF));
outputStream.rr(((group[1] << 6 | group[2] << 1 | group[3] >> 4) & 0xFF));
outputStream.rr(((group[3] << 4 | group[4] >> 1) & 0xFF));
outputStream.rr(((group[4] << 7 | group[5] << 2 | group[6] >> 3) & 0xFF));
break;
case 8:
outputStream.rr(((group[0] << 3 | group[1] >> 2) & 0xFF));
outputStream.rr(((group[1] << 6 | group[2] << 1 | group[3] >> 4) & 0xFF));
outputStream.rr(((group[3] << 4 | group[4] >> 1) & 0xFF));
outputStream.rr(((group[4] << 7 | group[5] << 2 | group[6] >> 3) & 0xFF));
outputStream.rr(((group[6] << 5 | group[7]) & 0xFF));
break;
}
}
  }

  public string GetUrlUnreservedChars()
  {
    return urlUnreservedChars;
  }

  public void SetUrlUnreservedChars(string value)
  {urlUnreservedChars = value;
  }

  /// <summary>
  /// The table is indexed by character minus 32; characters outside 32-127 have no entry and are
  /// ignored.
  /// </summary>
  internal void SetUnreservedChar(char c, bool unreserved)
  {
if (c >= 32 && c < 128) {
urlUnreservedTable[c - 32] = unreserved;
}
  }

  /// <summary>
  /// Stores the given array itself; EncodeUrl indexes it for every character 32-127, so it needs at
  /// least 96 entries.
  /// </summary>
  internal void SetUnreservedTable(bool[] table)
  {
urlUnreservedTable = table;
  }

  /// <summary>
  /// Works on a copy of urlUnreservedTable widened by urlUnreservedChars, so those characters can
  /// only add to the unreserved set. Every other byte, including every byte of 128 or above,
  /// becomes '%' plus two hex digits in the case chosen by uppercaseHex; a space becomes "%20".
  /// </summary>
  internal void EncodeUrl()
  {bool[] unreserved = new bool[urlUnreservedTable.Length];
ArrayCopier.Y(urlUnreservedTable, 0, unreserved, 0, unreserved.Length);
for (int i = 0; i < urlUnreservedChars.Length; i++) {
char c = urlUnreservedChars[i];
if (c >= 32 && c < 128) {
unreserved[c - 32] = true;
}
}
char[] hex = uppercaseHex ? UpperHexDigits : LowerHexDigits;
byte[] buffer = new byte[4096];
int count;
byte[] escaped = new byte[3];
escaped[0] = (byte)'%';
while ((count = inputStream.y(buffer, 0, buffer.Length)) > 0) {
for (int i = 0; i < count; i++) {
byte b = buffer[i];
if (b >= '\x20' && b < 128 && unreserved[b - 32]) {
outputStream.rr((int)b);
}
else {
escaped[1] = (byte)hex[b >> 4 & 15];
escaped[2] = (byte)hex[b & 15];
outputStream.w(escaped, 0, 3);
}
}
UpdateProgress();
}
  }

  /// <summary>
  /// Buffers the whole input before decoding. "%41" becomes 'A' and '+' becomes a space; a '%'
  /// without two following hex digits fails to parse and is written as '%', with the following
  /// characters handled normally.
  /// </summary>
  internal void DecodeUrl()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
while (true) {
int count = inputStream.rA(buffer);
if (count == -1) {
break;
}
UpdateProgress();
collected.L(buffer, 0, count);
}
string text;
text = TextUtil.kV(collected.U());
for (int i = 0; i < text.Length; i++) {
char c = text[i];
int value = c;
if (c == '%') {
try {
value = int.Parse(text.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber);
i += 2;
}
catch (System.Exception ) {
}
}
else if (c == '+') {
value = ' ';
}

outputStream.rr(value);
}
  }

  /// <summary>
  /// Both ISO-2022-JP routines collect the whole input first and convert it in one step, so
  /// progress moves only during collection.
  /// </summary>
  internal void DecodeIso2022Jp()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer)) != -1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
outputStream.rr(TextUtil.nt(TextUtil.kc(collected.U()), "ISO-2022-JP"));
  }

  internal void DecodeIso2022JpToText()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer)) != -1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
outputStream.rr(TextUtil.kP(TextUtil.nn(collected.U(), "ISO-2022-JP")));
  }

  /// <summary>
  /// Writes "begin &lt;fileMode&gt; &lt;fileName&gt;", then one line per chunk of up to 45 bytes (a
  /// length character count + 32, then four characters per three bytes, then CRLF), and finally a
  /// "`" line and "end".
  /// </summary>
  internal void EncodeUu()
  {int count, sextet;
outputStream.rr(TextUtil.kP("begin " + this.fileMode
 + " " + fileName
 + "\r\n"));
while ((count = inputStream.y(rawBuffer, 0, 45)) != -1) {
UpdateProgress();
// Two zero bytes after the data let the last group read past count when count is not a multiple of
// 3.
rawBuffer[count] = 0;
rawBuffer[count + 1] = 0;
lineBuffer[0] = (byte) (count + 32);
bufferPos = 0;
bufferLength = 1;
while (bufferPos < count) {
sextet = rawBuffer[bufferPos] >> 2;
// A zero sextet is written as '`' (0x60) instead of 32, so the encoded data holds no space
// characters.
lineBuffer[bufferLength++] = (byte) (sextet == 0 ? 0x60 : sextet + 32);
sextet = (rawBuffer[bufferPos] & 0x03) << 4 | (rawBuffer[bufferPos + 1] & 0xff) >> 4;
lineBuffer[bufferLength++] = (byte) (sextet == 0 ? 0x60 : sextet + 32);
sextet = (rawBuffer[bufferPos + 1] & 0x0f) << 2 | (rawBuffer[bufferPos + 2] & 0xff) >> 6;
lineBuffer[bufferLength++] = (byte) (sextet == 0 ? 0x60 : sextet + 32);
sextet = rawBuffer[bufferPos + 2] & 0x3f;
lineBuffer[bufferLength++] = (byte) (sextet == 0 ? 0x60 : sextet + 32);
bufferPos = bufferPos + 3;
}
lineBuffer[bufferLength++] = 13;
lineBuffer[bufferLength++] = 10;
outputStream.w(lineBuffer, 0, bufferLength);
}
outputStream.rr(TextUtil.kP("`\r\nend\r\n"));
  }

  /// <summary>
  /// Decodes the lines ReadHeader left in rawBuffer. The first character minus 32 is the byte count
  /// and each four characters give three bytes, with '`' read as 0. Example: "#0V%T" has length 3
  /// and values 16, 54, 5, 52, giving 'C', 'a', 't'. After each line its LF or CRLF is skipped and
  /// the window is shifted and topped up. Any failure, such as a line too long for the buffers,
  /// becomes error 1.
  /// </summary>
  internal void DecodeUu()
  {int lineLen, c1, c2, c3, c4;
int firstLen = 32767;
bool lastLine = false;
try {
// A '`' length character is the zero-length line that ends the data.
while (rawBuffer[0] != '`') {
lineLen = rawBuffer[0] - 32;
// A line shorter than the first one marks the last data line, so one empty read after it ends the
// loop; otherwise two empty reads are needed.
if (lineLen < firstLen) {
if (firstLen == 32767) {
firstLen = lineLen;
}
else {
lastLine = true;
}
}
bufferPos = 1;
bufferLength = 0;
while (bufferLength < lineLen) {
c1 = rawBuffer[bufferPos++];
c1 = (c1 == '`') ? 0 : c1 - 32;
c2 = rawBuffer[bufferPos++];
c2 = (c2 == '`') ? 0 : c2 - 32;
lineBuffer[bufferLength++] = (byte) ((c1 << 2) + (c2 >> 4));
c3 = rawBuffer[bufferPos++];
c3 = (c3 == '`') ? 0 : c3 - 32;
lineBuffer[bufferLength++] = (byte) ((c2 << 4) + (c3 >> 2));
c4 = rawBuffer[bufferPos++];
c4 = (c4 == '`') ? 0: c4 - 32;
lineBuffer[bufferLength++] = (byte) ((c3 << 6) + c4);
}
outputStream.w(lineBuffer, 0, lineLen);
if (rawBuffer[bufferPos] == '\n') {
bufferPos = bufferPos + 1;
}
else if (rawBuffer[bufferPos] == '\r' && rawBuffer[bufferPos + 1] == '\n') {
bufferPos = bufferPos + 2;
}
if (bufferPos < 63)
{
ArrayCopier.Y(rawBuffer, bufferPos, rawBuffer, 0, 63 - bufferPos);
}
// Refills exactly the bufferPos bytes consumed so the window stays at 63 bytes.
int lineBytes = inputStream.y(rawBuffer, 63 - bufferPos, bufferPos);
UpdateProgress();
if (lineBytes <= 0) {
if (lastLine) {
break;
}
lastLine = true;
}
}
} catch (System.Exception) {
throw new ErrorCodeException(1, "Protocol error.");
}
  }

  /// <summary>
  /// True for tab and for printable ASCII 32-126 except '='; everything else is escaped as "=XY".
  /// </summary>
  static private bool IsQpLiteral(int c)
  {
return !((c < 32 || c > 60) && (c < 62 || c > 126)) || c == '\t';
  }

  /// <summary>
  /// Ends the current line with CRLF and switches lineBuffer to the other buffer. A line over 76
  /// bytes is cut at an '=' found from position 73 on, or else at 75, so no "=XY" escape is split;
  /// the rest moves to the other buffer and the line gets a soft-break '='. A shorter line ending
  /// in space or tab has that byte escaped, e.g. a trailing space becomes "=20".
  /// </summary>
  private void FlushQpLine()
  {int end = 75;
bufferIndex = 1 - bufferIndex;
byte[] nextBuffer = lineBuffers[bufferIndex];
if (bufferLength > 76) {
int i;
// Only '=' can start an escape here, because a literal '=' is always escaped.
for (i = 73; i < bufferLength - 2; i++) if (lineBuffer[i] == '=') {
end = i;
break;
}
bufferLength = bufferLength - end;
ArrayCopier.Y(lineBuffer, end, nextBuffer, 0, bufferLength);
lineBuffer[end++] = (byte)'=';
}
else if (bufferLength > 0) {
end = bufferLength;
bufferLength = 0;
byte last = lineBuffer[end - 1];
if (last == ' ' || last == '\t') {
lineBuffer[end - 1] = (byte)'=';
lineBuffer[end++] = (byte) (UpperHexDigits[last >> 4 & 15]);
lineBuffer[end++] = (byte) (UpperHexDigits[last & 15]);
}
}
else {
end = 0;
}
lineBuffer[end++] = 13;
lineBuffer[end++] = 10;
outputStream.w(lineBuffer, 0, end);
lineBuffer = nextBuffer;
  }

  /// <summary>
  /// Reads one byte at a time and escapes bytes IsQpLiteral rejects, e.g. 0x3D becomes "=3D". CR
  /// followed by LF ends the line through FlushQpLine; a lone CR is escaped and the byte read after
  /// it is held in next for the following pass. The final partial line is written without a CRLF.
  /// </summary>
  internal void EncodeQuotedPrintable()
  {
int c = inputStream.B();
int next = 10;
bufferLength = 0;
while (c != -1) {
if (c == 13) {
if ((next = inputStream.B()) == 10) {
UpdateProgress();
FlushQpLine();
c = inputStream.B();
UpdateProgress();
continue;
}
}
if (IsQpLiteral(c)) {
lineBuffer[bufferLength++] = (byte)c;
}
else {
lineBuffer[bufferLength++] = (byte)'=';
lineBuffer[bufferLength++] = (byte) (UpperHexDigits[c >> 4 & 15]);
lineBuffer[bufferLength++] = (byte) (UpperHexDigits[c & 15]);
}
if (bufferLength > 76) {
FlushQpLine();
}
// next is 10 unless a lone CR was seen, so this either reads a new byte or reuses the held one.
if (next == 10) {
c = inputStream.B();
}
else {
c = next;
}
UpdateProgress();
next = 10;
}
if (bufferLength > 0) {
outputStream.w(lineBuffer, 0, bufferLength);
}
  }

  internal void DecodeQuotedPrintable()
  {
DecodeQuotedPrintableCore(false);
  }

  /// <summary>
  /// Decodes "=XY" escapes with digits in either case, e.g. "=3d" to '=', drops "=\r\n" soft breaks
  /// and copies other bytes. A doubled '=' must be followed by CRLF, and the byte after that is
  /// taken as the first of the escape's two characters. In lenient mode malformed sequences are
  /// copied as they stand instead of raising error 1.
  /// </summary>
  internal void DecodeQuotedPrintableCore(bool lenient)
  {int c;
byte[] pair = new byte[2];
while ((c = inputStream.B()) != -1) {
UpdateProgress();
if (c == '=') {
int next = 0;
if ((next = inputStream.B()) == -1) {
return;
}
UpdateProgress();
if (next == '=') {
int read = inputStream.rA(pair);
UpdateProgress();
try {
if (read != 2) {
throw new ErrorCodeException(1, "Protocol error.");
}
if (pair[0] == 13 && pair[1] == 10) {
if ((next = inputStream.B()) == -1) 
{
throw new ErrorCodeException(1, "Protocol error.");
}
UpdateProgress();
} else {
throw new ErrorCodeException(1, "Protocol error.");
}
} catch (ErrorCodeException ex) {
if (lenient && ex.GetErrorCode() == 1) {
outputStream.rr(c);
outputStream.rr(next);
outputStream.w(pair, 0, read);
continue;
}
throw ex;
}
}
pair[0] = (byte)next;
if ((next = inputStream.B()) == -1) {
if (lenient) {
outputStream.rr(TextUtil.kH("="));
outputStream.w(pair, 0, 1);
return;
}
throw new ErrorCodeException(1, "Protocol error.");
}
pair[1] = (byte)next;
UpdateProgress();
if (pair[0] == 13 && pair[1] == 10) {
continue;
}
if (
(((pair[0] >= 48 && pair[0] <= 57) ||
(pair[0] >= 65 && pair[0] <= 70) ||
(pair[0] >= 97 && pair[0] <= 102)) &&
((pair[1] >= 48 && pair[1] <= 57) ||
(pair[1] >= 65 && pair[1] <= 70) ||
(pair[1] >= 97 && pair[1] <= 102)))) {
int value;
// Digit value: subtract 87 for 'a'-'f', 55 for 'A'-'F' and 48 for '0'-'9'; the first digit fills
// the high nibble.
value = (byte) (pair[0] - (pair[0] > 96 ? 87 : pair[0] > 64 ? 55 : 48) << 4 & 240);
value |= (byte) (pair[1] - (pair[1] > 96 ? 87 : pair[1] > 64 ? 55 : 48) & 15);
outputStream.rr(value);
}
else {
if (lenient) {
outputStream.rr(TextUtil.kH("="));
outputStream.rr(pair);
}
else {
throw new ErrorCodeException(1, "Protocol error.");
}
}
}
else {
outputStream.rr(c);
}
}
  }

  /// <summary>
  /// Hashes all of the input in one call; MD5, for instance, yields 16 bytes, written as 32 hex
  /// characters when encodeHash is true. Any failure is wrapped in ErrorCodeException.
  /// </summary>
  internal void ComputeHash(string algorithm)
  {
// Create hash instance.
try {
System.Security.Cryptography.HashAlgorithm hasher = CryptoUtil.CreateHashAlgorithm(algorithm);
byte[] digest = hasher.ComputeHash(inputStream.b);
if (encodeHash) {
byte[] src = ToHex(digest, uppercaseHex);
outputStream.w(src, 0, src.Length);
}
else {
outputStream.w(digest, 0, digest.Length);
}
} catch (System.Exception e) {
throw new ErrorCodeException(e);
}
  }

  /// <summary>
  /// Picks the hex case for EncodeUrl, hex encoding, hash output and yEnc CRC values; Reset does
  /// not change it.
  /// </summary>
  public void SetUppercaseHex(bool value)
  {
uppercaseHex = value;
  }

  /// <summary>
  /// Turns each block of up to 4096 bytes into twice as many hex characters.
  /// </summary>
  private void EncodeHex()
  {
try {
byte[] source = new byte[4096];
byte[] dest = new byte[source.Length * 2];
int bytesSource = 0;
int count;
while ((bytesSource = inputStream.y(source, 0, source.Length)) > 0) {
UpdateProgress();
count = WriteHex(source, 0, dest, 0, bytesSource, uppercaseHex);
outputStream.w(dest, 0, count);
}
} catch (System.Exception e) {
throw new ErrorCodeException(e);
}
  }

  public static byte[] ToHex(byte[] data, bool upper)
  {
return ToHex(data, 0, data.Length, upper);
  }

  /// <summary>
  /// count is clipped to the bytes left after offset; the result holds two characters per byte.
  /// </summary>
  public static byte[] ToHex(byte[] data, int offset, int count, bool upper)
  {
if (offset + count > data.Length) {
count = data.Length - offset;
}
byte[] result = new byte[count * 2];
WriteHex(data, offset, result, 0, count, upper);
return result;
  }

  /// <summary>
  /// Clips count to both the source and the room left in dest, then writes the high and low nibble
  /// of each byte and returns the characters written; {0xAB, 0x01} with upper gives "AB01" and
  /// returns 4.
  /// </summary>
  public static int WriteHex(byte[] data, int offset, byte[] dest, int destOffset, int count, bool upper)
  {
if (offset + count > data.Length) {
count = data.Length - offset;
}
if (destOffset + (count * 2) > dest.Length) {
count = (dest.Length - destOffset) / 2;
}

char[] digits;
digits = upper ? UpperHexDigits : LowerHexDigits;
int len = offset + count;
byte b;
while (offset < len) {
b = data[offset];
dest[destOffset++] = (byte) (digits[b >> 4 & 15]);
dest[destOffset++] = (byte) (digits[b & 15]);
offset++;
}
return count * 2;
  }

  private void DecodeHex()
  {
DecodeHexStream(inputStream, outputStream, this);
  }

  /// <summary>
  /// Decodes count hex characters starting at offset, e.g. "0a1b" to {0x0A, 0x1B}, through an
  /// in-memory source and collector; owner is null, so no progress is reported.
  /// </summary>
  static public byte[] FromHex(byte[] data, int offset, int count)
  {ByteCollector target = new ByteCollector();
ByteArraySource source = new ByteArraySource(data, offset, count);
try {
DecodeHexStream(source, target, null);
return target.t();
}
finally {
try {
target.u();
}
catch (System.IO.IOException ) { 
}
}
  }

  /// <summary>
  /// Decodes each read block as hex pairs; the even-length check applies to each read separately.
  /// Progress is updated only when an owner is given.
  /// </summary>
  static public void DecodeHexStream(ByteStream source, ByteStream target, MultiFormatCodec owner)
  {
try {
int count = 0;
byte[] sourceBuffer = new byte[0x1000];
byte[] dest = new byte[sourceBuffer.Length / 2];
while ((count = source.rA(sourceBuffer)) > 0) {
if (count % 2 != 0) {
throw new ErrorCodeException(1, "Invalid HEX-encoded data.");
}
if (owner != null) {
owner.UpdateProgress();
}
int c = HexToBytes(sourceBuffer, 0, dest, 0, count);
target.w(dest, 0, c);
}
}
catch (System.Exception e) {
throw new ErrorCodeException(e);
}
  }

  /// <summary>
  /// Combines each pair of characters into one byte without checking them; 'W' (87), '7' (55) and
  /// '0' (48) are the offsets for lowercase, uppercase and decimal digits, so "f0" gives 0xF0.
  /// </summary>
  static private int HexToBytes(byte[] src, int srcOffset, byte[] dest, int destOffset, int count)
  {int written = 0;
char c;
for (int i = 0; i < count; i += 2, written++) {
c = (char)src[srcOffset + i];
dest[destOffset + written] = (byte)((c - ((c > '`') ? 'W' : ((c > '@') ? '7' : '0'))) << 4 & 0xf0);
c = (char)src[srcOffset + i + 1];
dest[destOffset + written] |= (byte)((c - (c > 96 ? 87 : c > 64 ? 55 : 48)) & 15);
}
return written;
  }

  /// <summary>
  /// Decodes the two hex characters at offset, e.g. "7f" to 0x7F.
  /// </summary>
  static public byte HexByte(byte[] data, int offset)
  {
byte[] source = new byte[2];
source[0] = data[offset];
source[1] = data[offset + 1];
byte[] dest = new byte[1];
HexToBytes(source, 0, dest, 0, 2);
return dest[0];
  }

  /// <summary>
  /// Collects the input, then treats the characters between '&amp;' and ';' as an entity:
  /// "&amp;#65;" and "&amp;#x41;" both give 'A', and lt, gt, apos, quot and amp give their
  /// characters, while any other name produces nothing. Text left in an unclosed entity at the end
  /// is appended without its '&amp;'.
  /// </summary>
  private void UnescapeHtml()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer)) != -1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
string text = TextUtil.kV(collected.U());
TextBuffer result;
result = new TextBuffer();
TextBuffer entity = new TextBuffer();
bool inEntity = false;
for (int i = 0; i < text.Length; i++) {
char c = text[i];
if (inEntity) {
if (c == ';') {
string name = entity.ToText();
if (name.StartsWith("#", System.StringComparison.Ordinal)) {
string digits = TextUtil.X(name, 1);
// A non-numeric value makes int.Parse throw, and a number beyond the Unicode range or inside the
// surrogate range makes char.ConvertFromUtf32 throw.
int code = digits.StartsWith("x", System.StringComparison.OrdinalIgnoreCase) ? int.Parse(digits.Substring(1), System.Globalization.NumberStyles.HexNumber) : int.Parse(digits);
result.AppendText(FromCodePoint(code));
}
else {
if (TextUtil.W(name, "lt")) {
result.AppendChar('<');
}
else if (TextUtil.W(name, "gt")) {
result.AppendChar('>');
}
else if (TextUtil.W(name, "apos")) {
result.AppendChar('\'');
}
else if (TextUtil.W(name, "quot")) {
result.AppendChar('"');
}
else if (TextUtil.W(name, "amp")) {
result.AppendChar('&');
}
}
inEntity = false;
entity.Truncate(0);
}
else {
entity.AppendChar(c);
}
}
else {
if (c == '&') {
inEntity = true;
}
else {
result.AppendChar(c);
}
}
}
if (entity.GetLength() > 0) result.AppendText(entity.ToText());
outputStream.rr(MimeUtil.d(result.ToText()));
  }

  /// <summary>
  /// Collects the input and escapes the five markup characters as named entities and each character
  /// above 127 as a decimal reference; a surrogate pair becomes one reference for its code point,
  /// e.g. U+D83D U+DE00 gives "&amp;#128512;". Control characters other than tab, CR and LF pass
  /// through unchanged.
  /// </summary>
  private void EscapeHtml()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer)) != -1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
string text;
text = MimeUtil.h(collected.U());
if (text == null) return;
TextBuffer result = new TextBuffer(text.Length);
for (int i = 0; i < text.Length; i++) {
char c = text[i];
char low;
if (c > 127) {
// Characters below 256 and a final character have no pair to check.
if (c < 256 || i >= text.Length - 1) {
result.AppendText("&#" + (int)c + ";");
}
else {
if (i < text.Length - 1) {
low = text[i + 1];
if (char.IsSurrogatePair(c, low)) {
result.AppendText("&#" + ToCodePoint(c, low) + ";");
i++;
}
else {
result.AppendText("&#" + (int)c + ";");
}
}
}
}
else {
if (c >= 32 || c == '\t' || c == '\r' || c == '\n') {
switch (c) {
case '<':
result.AppendText("&lt;");
break;
case '>':
result.AppendText("&gt;");
break;
case '\'':
result.AppendText("&apos;");
break;
case '"':
result.AppendText("&quot;");
break;
case '&':
result.AppendText("&amp;");
break;
default:
result.AppendChar(c);
break;
            }
}
else {
result.AppendChar(c);
}
}
}
outputStream.rr(TextUtil.kP(result.ToText()));
  }

  static int ToCodePoint(char high, char low)
  {
return char.ConvertToUtf32(high, low);
  }

  static string FromCodePoint(int codePoint)
  {
return char.ConvertFromUtf32(codePoint);
  }

  /// <summary>
  /// Each chunk of up to 2048 bytes is converted on its own from UTF-8 to the encoding given by
  /// TextUtil.b(); ConvertToUtf8 does the reverse.
  /// </summary>
  private void ConvertFromUtf8()
  {byte[] buffer = new byte[2048];
int count;
while ((count = inputStream.y(buffer, 0, buffer.Length)) > 0)
{
UpdateProgress();
byte[] converted = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, TextUtil.b(), buffer, 0, count);
outputStream.w(converted, 0, converted.Length);
}
  }

  private void ConvertToUtf8()
  {byte[] buffer = new byte[2048];
int count;
while ((count = inputStream.y(buffer, 0, buffer.Length)) > 0)
{
UpdateProgress();
byte[] converted = System.Text.Encoding.Convert(TextUtil.b(), System.Text.Encoding.UTF8, buffer, 0, count);
outputStream.w(converted, 0, converted.Length);
}
  }

  /// <summary>
  /// Both Punycode routines collect all input, convert it as one string and write the result; a
  /// null string from MimeUtil.h ends the run with no output.
  /// </summary>
  private void EncodePunycode()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer)) != -1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
string text;
text = MimeUtil.h(collected.U());
if (text == null) return;
string encoded;
encoded = PunycodeEncode(text);
outputStream.rr(MimeUtil.d(encoded));
  }

  private void DecodePunycode()
  {ByteBuffer collected = new ByteBuffer();
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer)) != -1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
string text;
text = MimeUtil.h(collected.U());
if (text == null) return;
string decoded;
decoded = PunycodeDecode(text);
outputStream.rr(MimeUtil.d(decoded));
  }

  /// <summary>
  /// Encodes with base 36, initial code point 128 and initial bias 72. Characters below 128 are
  /// copied first, followed by '-' when there are any; the other code points are then handled in
  /// increasing order, each as a variable-length delta. Example: "ü" (252) gives delta (252 - 128)
  /// * 1 = 124, written as digits 19, 3, 0, i.e. "tda".
  /// </summary>
  static public string PunycodeEncode(string input)
  {DistinguishedNameReader output;
int n;
int bias;
int j;
int handled;
int basicCount;
int delta;
int next;
int q;
int k;
int t;
if (TextUtil.ky(input)) {
return "";
}
output = new DistinguishedNameReader();
n = 128;
bias = 72;
for (j = 0; j < input.Length; j++) {
if (input[j] < 128) {
output.q(input[j]);
}
}
basicCount = handled = output.X();
if (basicCount > 0) {
output.q('-');
}
for (delta = 0; handled < input.Length;) {
next = int.MaxValue;
for (j = 0; j < input.Length; j++) {
if (input[j] >= n && input[j] < next) {
next = input[j];
}
}
// Rejects a delta that would pass int.MaxValue before it is computed.
if (next - n > (int.MaxValue - delta) / (handled + 1)) {
throw new ErrorCodeException(202, "Punycode overflow");
}
delta = delta + (next - n) * (handled + 1);
n = next;
for (j = 0; j < input.Length; j++) {
if (input[j] < n) {
if ((delta = delta + 1) == 0) {
throw new ErrorCodeException(202, "Punycode overflow");
}
}
if (input[j] == n) {
q = delta;
for (k = 36; ; k += 36) {
// Threshold t is 1 at or below the bias, 26 from bias + 26 up, and k - bias in between.
t = k <= bias ? 1 : (k >= bias + 26 ? 26 : (k - bias));
if (q < t) {
break;
}
// Writes digit t + (q - t) % (36 - t); for q 124 and t 1 this is 1 + 123 % 35 = 19, i.e. 't', and
// q becomes 123 / 35 = 3.
output.q(
    PunycodeDigit(t + (q - t) % (36 - t)));
q = (q - t) / (36 - t);
}
output.q(PunycodeDigit(q));
bias = AdaptBias(delta, handled + 1, handled == basicCount);
delta = 0;
handled++;
}
}
delta++;
n++;
}
return output.G();
  }

  /// <summary>
  /// Characters before the last '-' are copied as basic code points; the rest are read as
  /// variable-length integers that give both a code point and an insertion position. Example: "tda"
  /// reads 19 + 3 * 35 + 0 * 1225 = 124, so n becomes 128 + 124 = 252 and 'ü' is inserted at
  /// position 0. Invalid digits, truncated input and overflow raise error 202.
  /// </summary>
  static public string PunycodeDecode(string input)
  {TextBuffer output;
int n;
int bias;
int delimiter;
int i;
int inPos;
int oldI;
int w;
int k;
int digit;
int t;
if (TextUtil.ky(input)) {
return "";
}
output = new TextBuffer();
n = 128;
bias = 72;
delimiter = i = 0;
while (i < input.Length) {
if (input[i] == '-') {
delimiter = i;
}
i++;
}
for (i = 0; i < delimiter; i++) {
if (input[i] >= 128) {
throw new ErrorCodeException(202, "Invalid input.");
}
output.AppendChar(input[i]);
}
// Without a '-', delimiter stays 0 and decoding starts at the first character.
inPos = delimiter > 0 ? delimiter + 1 : 0;
for (i = 0; inPos < input.Length;) {
oldI = i;
w = 1;
for (k = 36; ; k += 36) {
if (inPos >= input.Length) {
throw new ErrorCodeException(202, "Invalid input.");
}
digit = PunycodeDigitValue(input[inPos++]);
if (digit >= 36) {
throw new ErrorCodeException(202, "Invalid input.");
}
if (digit > (int.MaxValue - i) / w) {
throw new ErrorCodeException(202, "Punycode overflow");
}
i = i + (digit * w);
t = k <= bias ? 1 : (k >= bias + 26 ? 26 : (k - bias));
if (digit < t) {
break;
}
if (w > int.MaxValue / (36 - t)) {
throw new ErrorCodeException(202, "Punycode overflow");
}
w = w * (36 - t);
}
bias = AdaptBias(i - oldI, output.GetLength() + 1, oldI == 0);
if (i / (output.GetLength() + 1) > int.MaxValue - n) {
throw new ErrorCodeException(202, "Punycode overflow");
}
n = n + (i / (output.GetLength() + 1));
i = i % (output.GetLength() + 1);
output.InsertChars(i, new char[] { (char)n });
i++;
}
return output.ToText();
  }

  /// <summary>
  /// Maps 'a'-'z' and 'A'-'Z' to 0-25 and '0'-'9' to 26-35; anything else gives 36, which the
  /// decoder rejects.
  /// </summary>
  static int PunycodeDigitValue(int codePoint)
  {
if (codePoint >= 48 && codePoint <= 57) return codePoint - 48 + 26;
if (codePoint >= 97 && codePoint <= 122) return codePoint - 97;
if (codePoint >= 65 && codePoint <= 90) return codePoint - 65;
return 36;
  }

  /// <summary>
  /// Inverse mapping: 0-25 to 'a'-'z', 26-35 to '0'-'9'.
  /// </summary>
  static char PunycodeDigit(int digit)
  {
if (digit > 25) return (char)(digit - 26 + 48);
return (char)(digit + 97);
  }

  /// <summary>
  /// Scales delta down (divided by 700 the first time, halved afterwards), adds delta / numPoints,
  /// then divides by 35 while above 455, adding 36 to k each time; the result is the next bias.
  /// </summary>
  static int AdaptBias(int delta, int numPoints, bool firstTime)
  {int k;
delta = firstTime ? delta / 700 : delta >> 1;
delta += delta / numPoints;
for (k = 0; delta > 455; k += 36) {
delta = delta/35;
}
return k + 36 * delta / (delta + 38);
  }

  /// <summary>
  /// Decodes UTF-7 from text or, when text is null, from inputStream to outputStream. Outside a
  /// shifted run bytes pass through; shift[0] opens a Base64 run and shift[1] closes it, at which
  /// point the collected characters are padded, Base64-decoded and read as big-endian 16-bit units.
  /// Example: "+AGE-" gives bytes 0x00, 0x61, i.e. 'a'; "+-" gives '+'.
  /// </summary>
  internal string EncodeMime(string text)
  {
byte[] shift;
shift = new byte[] { (byte)'+', (byte) '-' };
if (useModifiedUtf7) shift[0] = (byte)'&';
TextBuffer result = new TextBuffer();
ByteBuffer pending = new ByteBuffer();
bool inBase64 = false;
ByteCollector decoded = new ByteCollector();
ByteStream source = inputStream;
bool toStream = true;
if (text != null) {
toStream = false;
source = new ByteArraySource(TextUtil.kP(text));
}
int c;
int held = -1;
while (true) {
if (toStream) UpdateProgress();
c = held >= 0 ? held : source.B();
held = -1;
// Input ending inside a run acts as a closing shift[1], so the pending characters are still
// decoded.
if (c < 0 && inBase64) c = shift[1];
if (c < 0) return result.ToText();
byte b = (byte) (c & 127);
// A non-Base64 character inside a run ends it: the character is held, the run is closed as if
// shift[1] had been seen, and the held character is handled in the next pass.
if (inBase64 && b != shift[1] && !(useModifiedUtf7 && b == ',') && (Base64DecodeTable[b] < 0 || b == '=')) {
held = c;
b = shift[1];
}
if (!inBase64 && b == shift[0]) {
inBase64 = true;
pending.s();
} else {
if (inBase64 && b == shift[1]) {
inBase64 = false;
if (pending.H() == 0) {
if (toStream) outputStream.rr((int)shift[0]); 
else result.AppendChar((char) (shift[0] & 255));
} else {
// The Base64 decoder works on complete 4-character groups, so "AGE" becomes "AGE=".
while (pending.H() % 4 != 0) {
pending.k((byte) '=');
}
ByteArraySource pendingSource = new ByteArraySource(pending.U());
decoded.p();
this.DecodeBase64Stream(pendingSource, decoded, false);
byte[] bytes = decoded.t();
TextBuffer chars = new TextBuffer();
for (int i = 0; i < bytes.Length; i += 2) {
// Each two decoded bytes form one UTF-16 unit, high byte first.
chars.AppendChar((char)((bytes[i] & 255) << 8 | bytes[i + 1] & 255));
}
if (toStream) outputStream.rr(TextUtil.kP(chars.ToText()));
else result.AppendText(chars.ToText());
}
}
else {
if (!inBase64) {
if (toStream) outputStream.rr((int)b);
else result.AppendChar((char)(b & 255));
} else {
if (useModifiedUtf7 && b==',') {
b = (byte)'/';
}
pending.k(b);
}
}
}
}
  }

  /// <summary>
  /// Encodes text, or the whole input when text is null, as UTF-7. Characters with a nonzero high
  /// byte, and ASCII characters outside the direct set, are queued as two big-endian bytes; a
  /// direct character first flushes the queue as a shifted Base64 run. Example: "é" (0x00E9) is
  /// queued as 0x00, 0xE9 and written "+AOk-". The shift character itself is written as shift[0]
  /// followed by shift[1], e.g. "+-".
  /// </summary>
  internal string EncodeHtml(string text)
  {
ByteBuffer collected = new ByteBuffer();
ByteBuffer result = new ByteBuffer();
string source;
bool toStream;
if (text != null) {
source = text;
toStream = false;
} else {
byte[] buffer = new byte[1000];
int count;
while ((count = inputStream.rA(buffer))!=-1) {
UpdateProgress();
collected.L(buffer, 0, count);
}
source = MimeUtil.h(collected.U());
toStream = true;
}
if (source == null) return result.e();
byte[] shift = new byte[] { (byte)'+', (byte) '-' };
if (useModifiedUtf7) shift[0] = (byte)'&';
byte[] pair = new byte[2];
ByteBuffer pending = new ByteBuffer();
for (int i = 0; i < source.Length; i++) {
pair[0] = (byte) (source[i] >> 8);
pair[1] = (byte)source[i];
if (pair[0] != 0) {
pending.G(pair);
}
else {
if (pair[1] == shift[0]) {
if (toStream) {
outputStream.rr(FlushUtf7Segment(pending, shift));
outputStream.rr(shift);
}
else {
result.G(FlushUtf7Segment(pending, shift));
result.G(shift);
}
} 
else {
// In modified UTF-7 every printable ASCII character is direct; the standard form allows letters,
// digits, "'(),-./:?", space, tab, CR and LF directly.
if (useModifiedUtf7) {
if (pair[1] >= 32 && pair[1] <= 126) {
if (toStream) {
outputStream.rr(FlushUtf7Segment(pending, shift));
outputStream.rr((int) pair[1]);
}
else {
result.G(FlushUtf7Segment(pending, shift));
result.k((ushort)(pair[1] & 255));
}
continue;
}
}
else {
if (pair[1] >= 39 && pair[1] <= 41 || pair[1] >= 44 && pair[1] <= 58 || pair[1] == 63 || pair[1] >= 65 && pair[1] <= 90 || pair[1] >= 97 && pair[1] <= 122) {
if (toStream) {
outputStream.rr(FlushUtf7Segment(pending, shift));
outputStream.rr((int) pair[1]);
}
else {
result.G(FlushUtf7Segment(pending, shift));
result.k((ushort)(pair[1] & 255));
}
continue;
}
if (pair[1] == ' ' || pair[1] == '\t' || pair[1] == '\r' || pair[1] == '\n') {
if (toStream) {
outputStream.rr(FlushUtf7Segment(pending, shift));
outputStream.rr((int) pair[1]);
}
else {
result.G(FlushUtf7Segment(pending, shift));
result.k((ushort)(pair[1] & 255));
}
continue;
}
}
pending.G(pair);
}
}
}
if (toStream) {
outputStream.rr(FlushUtf7Segment(pending, shift));
}
else {
result.G(FlushUtf7Segment(pending, shift));
}
return result.e();
  }

  /// <summary>
  /// Returns the queued bytes as shift[0], unpadded Base64 and shift[1], with '/' changed to ',' in
  /// modified UTF-7, then empties the queue; an empty queue gives no bytes.
  /// </summary>
  private byte[] FlushUtf7Segment(ByteBuffer pending, byte[] shift)
  {ByteArraySource source;
ByteCollector target;
byte[] encoded;
int i;
if (pending == null || pending.H() <= 0) return SecurityProviderBase.EmptyBytes;
source = new ByteArraySource(pending.U());
target = new ByteCollector();
target.rr((int) shift[0]);
EncodeBase64Stream(source, target, false, false, false);
target.rr((int) shift[1]);
encoded = target.t();
if (useModifiedUtf7) {
for (i = 0; i < encoded.Length; i++) {
if (encoded[i] == '/') encoded[i] = (byte)',';
}
}
pending.s();
return encoded;
  }

  /// <summary>
  /// parts[0] picks the algorithm, and for "SHA" parts[1] picks the size; a further part, if
  /// present, is a bit length that truncates the result. Example: parts {"SHA1", "96"} cut
  /// HMACSHA1's 20 bytes to 96 / 8 = 12. The SHA form is accepted only with exactly two parts, so
  /// it takes no length. Any failure becomes error 19 with the full message.
  /// </summary>
  private void ComputeHmac()
  {
try {
string[] parts = TextUtil.v(hmacAlgorithm, "-", true);
int ind = 1;
string macAlgorithm = null;
if (TextUtil.W("SHA1", parts[0])) {
macAlgorithm = "HMACSHA1";
}
else if (TextUtil.W("MD5", parts[0])) {
macAlgorithm = "HMACMD5";
}
else if (TextUtil.W("RIPEMD160", parts[0])) {
macAlgorithm = "HMACRIPEMD160";
}
else if (TextUtil.W("SHA", parts[0]) && parts.Length == 2) {
ind = 2;
if (TextUtil.W("224", parts[1])) {
macAlgorithm = "HMACSHA224";
}
else if (TextUtil.W("256", parts[1])) {
macAlgorithm = "HMACSHA256";
}
else if (TextUtil.W("384", parts[1])) {
macAlgorithm = "HMACSHA384";
}
else if (TextUtil.W("512", parts[1])) {
macAlgorithm = "HMACSHA512";
}
}
if (macAlgorithm == null) {
throw new ErrorCodeException(19, "HMAC algorithm \"" + parts[0] + "\" is not supported.");
}
byte[] code = this.HmacOf(macAlgorithm);
int count = code.Length;
if (parts.Length > ind) {
count = System.Math.Min(count, Int32.Parse(parts[ind]) / 8);
}
outputStream.w(code, 0, count);
}
catch (System.Exception ex) {
throw new ErrorCodeException(19, ErrorCodeException.GetFullMessage(ex));
}
  }

  /// <summary>
  /// Keys the chosen algorithm with hmacKey and hashes all of inputStream in one call.
  /// </summary>
  private byte[] HmacOf(string algorithm)
  {
System.Security.Cryptography.KeyedHashAlgorithm mac = CryptoUtil.CreateKeyedHashAlgorithm(algorithm);
CryptoUtil.SetHmacKey(mac, hmacKey);
byte[] result = mac.ComputeHash(inputStream);
return result;
  }

  private string YencBeginLine(int part, int lineLen, long size, String name)
  {
TextBuffer line = new TextBuffer("=ybegin");
if (part > 0) {
line.AppendText(" part=" + part);
}
line.AppendText(" line=" + lineLen);
line.AppendText(" size=" + size);
if (name.Length > 0) {
line.AppendText(" name=" + name);
}
return line.ToText();
  }

  private string YencEndLine(long size, Crc32Checksum crc)
  {string line = "=yend size=" + size;
if (crc != null) {
line = line + " crc32=" + TextUtil.f(crc.GetSize(), 4, uppercaseHex);
}
return line;
  }

  /// <summary>
  /// begin and end are 1-based and inclusive: offset 400 and length 400 give "=ypart begin=401
  /// end=800".
  /// </summary>
  private string YencPartLine(long begin, long length)
  {
return "=ypart begin=" + (begin + 1) + " end=" + (begin + length);
  }

  /// <summary>
  /// size is the part length and pcrc32 the part CRC; crc32 is added only when totalCrc is passed,
  /// which EncodeYenc does for the last part.
  /// </summary>
  private string YencPartEndLine(long part, long size, Crc32Checksum partCrc, Crc32Checksum totalCrc)
  {String line;
line = "=yend size=" + size + " part=" + part + " pcrc32=" + TextUtil.f(partCrc.GetSize(), 4, uppercaseHex);
if (totalCrc != null) {
line = line + " crc32=" + TextUtil.f(totalCrc.GetSize(), 4, uppercaseHex);
}
return line;
  }

  /// <summary>
  /// Each byte is shifted by 42 modulo 256, and a result of NUL, LF, CR or '=' is written as '='
  /// followed by the value plus 64; byte 214 becomes 0 and is written "=@". A CRLF follows when a
  /// line reaches yencLineLength, and the buffer has one extra byte because an escape pair may
  /// start at the last position. Running out of input before count bytes throws.
  /// </summary>
  private void WriteYencData(long count, Crc32Checksum partCrc, Crc32Checksum totalCrc)
  {byte[] line = new byte[yencLineLength + 1];
int length = 0;
int c;
byte encoded;
while (count > 0) {
c = inputStream.B();
UpdateProgress();
if (c == -1) {
throw new System.Exception();
}
if (partCrc != null) {
partCrc.UpdateByte(c);
}
if (totalCrc != null) {
totalCrc.UpdateByte(c);
}
encoded = (byte)(c + 42);
if (encoded != 0 && encoded != '\n' && encoded != '\r' && encoded != '=') {
line[length++] = encoded;
}
else {
line[length++] = (byte)'=';
line[length++] = (byte)(encoded + 64);
}
if (length >= yencLineLength) {
outputStream.w(line, 0, length);
outputStream.rr(SecurityProviderBase.CrLfBytes);
length = 0;
}
count--;
}
if (length > 0) {
outputStream.w(line, 0, length);
outputStream.rr(SecurityProviderBase.CrLfBytes);
}
  }

  /// <summary>
  /// Takes inputStream.H() as the total size and uses it to choose one part or several parts of
  /// yencPartSize bytes. Example: 1000 bytes with part size 400 give parts 1-400, 401-800 and
  /// 801-1000, each with its own part CRC, while totalCrc runs over all of them and appears on the
  /// last trailer. crcCheckMode 0 leaves the total CRC out.
  /// </summary>
  internal void EncodeYenc()
  {
try {
long total = inputStream.H();
Crc32Checksum totalCrc = crcCheckMode == 0 ? null :
    new Crc32Checksum();
if (total > yencPartSize && yencPartSize > 0) {
long offset = 0, partLength;
int part = 1;
Crc32Checksum partCrc;
String line;
while (offset < total) {
partCrc = new Crc32Checksum();
outputStream.rr(MimeUtil.d(YencBeginLine(part, yencLineLength, total, fileName) + "\r\n"));
partLength = offset + yencPartSize > total? total - offset: yencPartSize;
outputStream.rr(MimeUtil.d(YencPartLine(offset, partLength) + "\r\n"));
WriteYencData(partLength, partCrc, totalCrc);
line = YencPartEndLine(part, partLength, partCrc,
    offset + partLength == total? totalCrc: (Crc32Checksum) null) + "\r\n";
outputStream.rr(MimeUtil.d(line));
offset += partLength;
part++;
}
}
else {
outputStream.rr(MimeUtil.d(YencBeginLine(0, yencLineLength, total, fileName) + "\r\n"));
WriteYencData(total, (Crc32Checksum) null, totalCrc);
String line = YencEndLine(total, totalCrc);
outputStream.rr(MimeUtil.d(line));
}
}
catch (System.Exception e) {
throw new ErrorCodeException(e);
}
  }

  /// <summary>
  /// A line without the expected keyword is a protocol error.
  /// </summary>
  private void ExpectPrefix(String line, string prefix)
  {
if (!line.StartsWith(prefix, System.StringComparison.Ordinal)) {
throw new ErrorCodeException(1, "Protocol error. " + prefix + " not found.");
}
  }

  /// <summary>
  /// Reads the value after key up to the next space, tab or end of line; a missing key or a value
  /// that cannot be converted is a protocol error.
  /// </summary>
  private int ParseTrailerValue(String line, string key)
  {int start = line.IndexOf(key, System.StringComparison.Ordinal);
if (start != -1) {
try {
int end;
end = line.IndexOf(" ", start + key.Length, System.StringComparison.Ordinal);
if (end == -1) {
end = line.IndexOf("\t", start + key.Length, System.StringComparison.Ordinal);
}
if (end == -1) {
end = line.Length;
}
return (int)TextUtil.kL(TextUtil.l(line, start + key.Length, end));
} catch (System.Exception ) {
throw new ErrorCodeException(1, "Protocol error. Trailer line contains an invalid " + key + " value.");
}
}
else {
throw new ErrorCodeException(1, "Protocol error. Trailer line does not contain a " + key
 + " value.");
}
  }

  /// <summary>
  /// Compares the trailer value with the value from crc.GetSize().
  /// </summary>
  private void VerifyCrc(String line, string key, Crc32Checksum crc)
  {
if (ParseTrailerValue(line, key) != (int) crc.GetSize()) {
throw new ErrorCodeException(1, "Protocol error. Failed CRC32 verification.");
}
  }

  /// <summary>
  /// Reverses the yEnc shift: after an '=' the next byte first loses 64, then every byte loses 42,
  /// and each decoded value updates both CRCs.
  /// </summary>
  private void WriteYencLine(byte[] data, int length, Crc32Checksum partCrc, Crc32Checksum totalCrc)
  {int i = 0;
while (i < length) {
int value = (int) (data[i] == '=' ? data[++i] - 64 : data[i]);
try {
value -= 42;
outputStream.rr(value);
partCrc.UpdateByte(value);
if (totalCrc != null) {
totalCrc.UpdateByte(value);
}
}
catch (System.Exception ex) {
throw new ErrorCodeException(ex);
}
i++;
}
  }

  /// <summary>
  /// Reads lines, skipping empty ones, through states: 1 expects "=ybegin" and takes the rest after
  /// " name=" as the name, 2 expects "=ypart" when the begin line has part=, and 3 decodes data
  /// lines until "=yend", which checks pcrc32 for parts and returns to state 1 for the next part.
  /// totalCrc runs over every part, and the final trailer is checked for crc32 according to
  /// crcCheckMode.
  /// </summary>
  internal void DecodeYenc()
  {int c;
int state = 1;
byte[] line = new byte[4096];
int length = 0;
String text;
String trailer = null;
Crc32Checksum partCrc = new Crc32Checksum();
Crc32Checksum totalCrc = crcCheckMode == 0 ? null:
    new Crc32Checksum();
while (true) {
try {
c = inputStream.B();
UpdateProgress();
}
catch (System.IO.IOException ex) {
throw new ErrorCodeException(ex);
}
if (c == -1) {
// Text left after the last line break becomes the trailer; it also does when no "=yend" line was
// seen.
if (length > 0 || trailer == null) trailer = TextUtil.p(line, 0, length);
break;
}
if (c == '\r' || c == '\n') {
if (length == 0) {
continue;
}
text = TextUtil.p(line, 0, length);
int pos;
switch (state) {
case 1:
ExpectPrefix(text, "=ybegin ");
pos = text.IndexOf(" name=", System.StringComparison.Ordinal);
fileName = pos == -1? "": TextUtil.X(text, pos+6);
state = text.IndexOf(" part=", System.StringComparison.Ordinal) != -1? 2: 3;
break;
case 2:
ExpectPrefix(text, "=ypart ");
state = 3;
break;
case 3:
if (text.StartsWith("=yend ", System.StringComparison.Ordinal)) {
if (text.IndexOf(" part=", System.StringComparison.Ordinal) != -1) {
VerifyCrc(text, " pcrc32=", partCrc);
}
partCrc = new Crc32Checksum();
trailer = text;
state = 1;
}
else {
WriteYencLine(line, length, partCrc, totalCrc);
}
break;
}
length = 0;
}
else {
line[length++] = (byte) c;
}
}
// Mode 1 skips the check when the trailer has no usable crc32 value; mode 2 requires one.
switch (crcCheckMode) {
case 0:
return;
case 1:
try {
ParseTrailerValue(trailer, " crc32=");
}
catch (System.Exception ) {
return;
}
break;
}
VerifyCrc(trailer, " crc32=", totalCrc);
  }

  /// <summary>
  /// Forwards percent to the notifier when one was supplied; otherwise nothing happens.
  /// </summary>
  public void ReportProgress(int percent)
  {
if (notifier != null) {
notifier.Notify(percent);
}
  }

  
  /// <summary>
  /// Static tables shared by all instances and refilled by InitTables on each Reset.
  /// </summary>
  private static char[] Base64Alphabet  = new char[64];
  private static char[] Base32Alphabet = new char[64];
  /// <summary>
  /// Indexed by character code; entries are symbol values, -1 for invalid characters and 99 for
  /// '='.
  /// </summary>
  private static sbyte[] Base64DecodeTable  = new sbyte[128];
  /// <summary>
  /// The lower half serves the standard Base32 alphabet, the upper half (offset 128) the extended
  /// hex alphabet.
  /// </summary>
  private static sbyte[] Base32DecodeTable = new sbyte[256];
  private static int Base64DecodeTableLength  = Base64DecodeTable.Length;
  private static int Base32DecodeTableLength = Base32DecodeTable.Length;
  private static char[] LowerHexDigits = {'0','1','2','3','4','5','6','7','8','9','a','b','c','d','e','f'};
  private static char[] UpperHexDigits = {'0','1','2','3','4','5','6','7','8','9','A','B','C','D','E','F'};
   
  /// <summary>
  /// One flag per character 32-127, indexed by character minus 32; true means EncodeUrl writes the
  /// character unescaped. It belongs to each instance, and Reset leaves it unchanged.
  /// </summary>
  internal bool[] urlUnreservedTable = {
      false, false, false, false, false, false, false, false, false, false,
      false, false, false, true, true, false, true, true, true, true,
      true, true, true, true, true, true, false, false, false, false,
      false, false, false, true, true, true, true, true, true, true,
      true, true, true, true, true, true, true, true, true, true,
      true, true, true, true, true, true, true, true, true, false,
      false, false, false, true, false, true, true, true, true, true,
      true, true, true, true, true, true, true, true, true, true,
      true, true, true, true, true, true, true, true, true, true,
      true, false, false, false, true, false };
  /// <summary>
  /// Lowercase hex until SetUppercaseHex changes it.
  /// </summary>
  private bool uppercaseHex = false;
}
} //end of namespace
