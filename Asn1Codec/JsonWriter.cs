/*
 * Writes JSON text token by token, and drives a JsonStreamParser for reading JSON input. All write
 * calls funnel into WriteToken, which checks each token against the state of the innermost open
 * container in ScopeStack. It then adds commas and optional indentation, opens the output on the
 * first token and finishes it once the top-level value is complete. Output goes to the file named
 * by outputFile, to a supplied stream, or else into a StringBuilder that GetLastError returns.
 * ProcessInput feeds a file, stream or string to the parser, and the IFilterControl callbacks
 * forward to an optional ILogEvents handler.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Asn1Codec {
    internal sealed class JsonWriter : ClientBase, IFilterControl {
        private JsonStreamParser parser;
        /// <summary>
        /// Parsed by ProcessInput only when neither inputFile nor inputStream is set.
        /// </summary>
        private string inputText;
        private StringBuilder output;
        private string inputFile;
        private string outputFile;
        private bool pending;
        /// <summary>
        /// Decides whether the stream in use is closed after input is read or after the document
        /// completes. A file opened from a name is always closed; a supplied stream follows the
        /// matching AfterProcess setting.
        /// </summary>
        private bool closeInput;
        private bool closeOutput;
        private ByteStream inputStream;
        private ByteStream outputStream;
        private bool closeInputAfterProcess;
        private bool closeOutputAfterProcess;
        private bool prettyPrint;
        /// <summary>
        /// When non-empty and present in the parsed document, ProcessInput throws with the value
        /// found at this path.
        /// </summary>
        private string errorPath;
        private bool atStart;
        private bool escape8Bit;
        private bool escapeForwardSlashes;
        private ILogEvents events;
        private ScopeStack scopes;

        /// <summary>
        /// obj1 is kept only if it implements ILogEvents. Anything else leaves events null and
        /// turns every callback into a no-op.
        /// </summary>
        public JsonWriter(object obj1, object obj2) : base(obj2) {
            this.inputText = "";
            this.output = new StringBuilder();
            this.inputFile = "";
            this.outputFile = "";
            this.pending = false;
            this.closeInput = false;
            this.closeOutput = false;
            this.inputStream = null;
            this.outputStream = null;
            this.closeInputAfterProcess = true;
            this.closeOutputAfterProcess = true;
            this.prettyPrint = false;
            this.errorPath = "";
            this.atStart = true;
            this.escape8Bit = true;
            this.escapeForwardSlashes = true;
            this.scopes = new ScopeStack();
            if (obj1 is ILogEvents) {
                this.events = (ILogEvents)obj1;
            }
            this.parser = new JsonStreamParser((IFilterControl)this, this.SyncRoot);
            // The encoding is set before the reset. Any ErrorCodeException from the initial reset
            // is swallowed, so construction itself does not fail on it.
            this.Status.ParseFullName("UTF-8");
            try {
                this.WaitRemaining();
            }
            catch (ErrorCodeException) {
            }
        }

        /// <summary>
        /// Reports the parser's BuildDom flag, which ProcessInput requires to be false whenever
        /// InputFormat is not 0.
        /// </summary>
        public bool IsWindowsPlatform() {
            return this.parser.GetBuildDom();
        }

        public void SetBuildDom(bool x) {
            this.parser.SetBuildDom(x);
        }

        public void SetInputText(string x) {
            this.inputText = x;
        }

        /// <summary>
        /// Returns the text written while no output file or stream is set. It is emptied by
        /// WaitRemaining and again when the first token of a new document is written.
        /// </summary>
        public string GetLastError() {
            return this.output.ToString();
        }

        public PathNode GetSerializerState() {
            return this.parser.currentNode;
        }

        public void SetPendingInput(string x) {
            this.parser.RequirePath(x);
        }

        public string IsMonoNonWindows() {
            return this.parser.GetCurrentValue();
        }

        public int GetInterval() {
            return this.parser.GetParseFlags();
        }

        public void SetInterval(int x) {
            this.parser.SetParseFlags(x);
        }

        /// <summary>
        /// Resets per-document state so a new document can be written. It clears the scope stack
        /// back to state 0 and empties the buffered text and the file names. Settings such as
        /// prettyPrint, the escape flags and any supplied inputStream or outputStream are left as
        /// they are.
        /// </summary>
        public void WaitRemaining() {
            this.errorPath = "";
            this.inputText = "";
            this.output = new StringBuilder();
            this.inputFile = "";
            this.outputFile = "";
            this.pending = false;
            this.atStart = true;
            this.closeInput = false;
            this.closeOutput = false;
            this.parser.HasPendingState();
            this.scopes.Clear();
        }

        public void ProcessInput() {
            if (this.parser.GetInputFormat() != 0 && this.IsWindowsPlatform())
                throw new ErrorCodeException(202, "When InputFormat is not SINGLE(0), BuildDOM should be set to false.");
            // A non-empty inputFile takes precedence over a supplied inputStream.
            if (this.inputStream != null || ((SecurityProviderBase)this).GetLength(this.inputFile) > 0) {
                try {
                    this.parser.HasPendingState();
                    if (((SecurityProviderBase)this).GetLength(this.inputFile) > 0) {
                        this.inputStream = new FileReadStream(this.inputFile);
                        this.closeInput = true;
                    }
                    else
                        this.closeInput = this.closeInputAfterProcess;
                    // Text is decoded with Status.GetPrimaryName() and passed to the parser in
                    // chunks of up to 131072 chars until Read returns 0.
                    TextReader textReader = NetworkHelper.CreateTextReader(this.inputStream, this.Status.GetPrimaryName());
                    char[] buffer = new char[131072];
                    int length;
                    while ((length = textReader.Read(buffer, 0, buffer.Length)) > 0)
                        this.parser.AppendChars(buffer, 0, length);
                }
                catch (IOException x) {
                    throw new ErrorCodeException(305, "Can't read file \"" + this.inputFile + "\": " + ErrorCodeException.GetFullMessage(x));
                }
                finally {
                    // Errors while closing are ignored and inputStream is cleared. A supplied
                    // stream closed here must therefore be set again, or the next ProcessInput
                    // parses inputText instead.
                    if (this.closeInput && this.inputStream != null) {
                        try {
                            this.inputStream.Close();
                        }
                        catch (IOException) {
                        }
                        this.inputStream = null;
                    }
                }
            }
            else
                this.parser.FeedText(this.inputText);
            // Checked after parsing: a matching errorPath turns the value at that path into an
            // ErrorCodeException with code 0.
            if (this.errorPath.Length > 0 && this.parser.HasPath(this.errorPath)) {
                this.parser.RequirePath(this.errorPath);
                throw new ErrorCodeException(0, this.parser.GetCurrentValue());
            }
        }

        /// <summary>
        /// UpdateLastTick, IsPollingEnabled, GetStateCode and WriteEndArray write '{', '}', '[' and
        /// ']', which are token types 0 to 3.
        /// </summary>
        public void UpdateLastTick() {
            this.WriteToken("{", 0);
        }

        public void IsPollingEnabled() {
            this.WriteToken("}", 1);
        }

        public void GetStateCode() {
            this.WriteToken("[", 2);
        }

        public void WriteEndArray() {
            this.WriteToken("]", 3);
        }

        /// <summary>
        /// A property name is token type 4. The next call must then be a value or a container.
        /// </summary>
        public void WritePropertyName(string x) {
            this.WriteToken(x, 4);
        }

        /// <summary>
        /// Maps the caller's value kind to a token type: 2 becomes a quoted string (5), 3 a number
        /// (6), 4 a boolean (7) and 5 null (8). Booleans are lower-cased and trimmed first, so "
        /// TRUE " passes. Kinds 0, 1, 6 and any other kind write x verbatim (9).
        /// </summary>
        public void WriteValue(string x, int y) {
            int type = 9;
            switch (y) {
                case 0:
                    type = 9;
                    break;
                case 1:
                    type = 9;
                    break;
                case 2:
                    type = 5;
                    break;
                case 3:
                    type = 6;
                    break;
                case 4:
                    type = 7;
                    x = x.ToLower(CultureInfo.InvariantCulture).Trim();
                    break;
                case 5:
                    type = 8;
                    break;
                case 6:
                    type = 9;
                    break;
            }
            this.WriteToken(x, type);
        }

        /// <summary>
        /// Each half goes through the state check separately, so a failure on the value leaves the
        /// name already written.
        /// </summary>
        public void WriteProperty(string x, string y, int z) {
            this.WritePropertyName(x);
            this.WriteValue(y, z);
        }

        public bool IsNameValid(string x) {
            return this.parser.HasPath(x);
        }

        public bool IsValidString(string x) {
            return this.parser.TrySelectPath(x);
        }

        /// <summary>
        /// Each branch handles one setting name. When fn.a() is true it returns the current value
        /// as text; otherwise it stores a value from fn.M, fn.Y or fn.G and returns "". Names that
        /// match no branch go to the base class.
        /// </summary>
        protected internal override string ApplyConfig(ConfigReader fn) {
            if (fn.Y("CacheContent")) {
                if (fn.a())
                    return "" + this.parser.GetRetainBuffer().ToString();
                this.parser.SetRetainBuffer(fn.M());
            }
            else if (fn.Y("ReturnRawString")) {
                // ReturnRawString is stored inverted in the parser's BothFlags and inverted again
                // when read, so the reported value matches what was set.
                if (fn.a())
                    return "" + (!this.parser.GetBothFlags()).ToString();
                this.parser.SetBothFlags(!fn.M());
            }
            else if (fn.Y("IgnoreExtraChars")) {
                if (fn.a())
                    return "" + this.parser.GetIgnoreExtraChars().ToString();
                this.parser.SetIgnoreExtraChars(fn.M());
            }
            else if (fn.Y("FireEventsOnBrackets")) {
                if (fn.a())
                    return "" + this.parser.GetEmitEvents().ToString();
                this.parser.SetEmitEvents(fn.M());
            }
            else if (fn.Y("XPathZeroBased")) {
                if (fn.a())
                    return "" + this.parser.GetSearchDescendants().ToString();
                this.parser.SetSearchDescendants(fn.M());
            }
            else if (fn.Y("TrackNameStackIndexes")) {
                if (fn.a())
                    return "" + this.parser.GetNormalizeValues().ToString();
                this.parser.SetNormalizeValues(fn.M());
            }
            else if (fn.Y("FireEndElementBeforeStackUpdate")) {
                if (fn.a())
                    return "" + this.parser.GetSendOutput().ToString();
                this.parser.SetSendOutput(fn.M());
            }
            else if (fn.Y("StringProcessingOptions")) {
                // StringProcessingOptions goes through GetInterval and SetInterval, which read and
                // write the parser's parse flags.
                if (fn.a())
                    return "" + this.GetInterval().ToString();
                this.SetInterval(fn.Y());
            }
            else if (fn.Y("XpathNotation")) {
                if (fn.a())
                    return "" + this.parser.GetParseMode().ToString();
                this.parser.SetParseMode(fn.Y());
            }
            else if (fn.Y("CloseInputStreamAfterProcess")) {
                if (fn.a())
                    return "" + this.closeInputAfterProcess.ToString();
                this.closeInputAfterProcess = fn.M();
            }
            else if (fn.Y("CloseOutputStreamAfterProcess")) {
                if (fn.a())
                    return "" + this.closeOutputAfterProcess.ToString();
                this.closeOutputAfterProcess = fn.M();
            }
            else if (fn.Y("Escape8BitASCII")) {
                if (fn.a())
                    return "" + this.escape8Bit.ToString();
                this.escape8Bit = fn.M();
            }
            else if (fn.Y("ShowXTextForComplexElement")) {
                if (fn.a())
                    return "" + this.parser.GetIgnoreEmptyText().ToString();
                this.parser.SetIgnoreEmptyText(fn.M());
            }
            else if (fn.Y("RecordStartDelimiter")) {
                if (fn.a())
                    return this.parser.GetRecordStart().ToString();
                this.parser.SetRecordStart(fn.G());
            }
            else if (fn.Y("RecordEndDelimiter")) {
                if (fn.a())
                    return this.parser.GetRecordEnd().ToString();
                this.parser.SetRecordEnd(fn.G());
            }
            else if (fn.Y("InputFormat")) {
                if (fn.a())
                    return "" + this.parser.GetInputFormat().ToString();
                this.parser.SetInputFormat(fn.Y());
            }
            else if (fn.Y("PrettyPrint")) {
                if (fn.a())
                    return "" + this.prettyPrint.ToString();
                this.prettyPrint = fn.M();
            }
            else if (fn.Y("EscapeForwardSlashes")) {
                if (fn.a())
                    return "" + this.escapeForwardSlashes.ToString();
                this.escapeForwardSlashes = fn.M();
            }
            else if (fn.Y("ElementXPath") && fn.a()) {
                return this.parser.GetCurrentKey().ToString();
            }
            else if (fn.Y("FireEventsForXML")) {
                if (fn.a())
                    return "" + this.parser.GetTrackLocation().ToString();
                // FireEventsForXML sets both EmitEvents and TrackLocation, but reading it reports
                // only TrackLocation.
                this.parser.SetEmitEvents(fn.M());
                this.parser.SetTrackLocation(fn.M());
            }
            else
                return base.ApplyConfig(fn);
            return "";
        }

        /// <summary>
        /// The parser is disposed before the base class releases its own resources.
        /// </summary>
        public override void ReleaseResources(bool x) {
            if (this.parser != null)
                this.parser.Dispose();
            base.ReleaseResources(x);
        }

        /// <summary>
        /// This and each callback below forward to the matching ILogEvents method, and do nothing
        /// when no handler was given.
        /// </summary>
        public override void FireError(int x, string y) {
            if (this.events == null)
                return;
            this.events.LogEntry(x, y);
        }

        public void Include(string x) {
            if (this.events == null)
                return;
            this.events.LogText(x);
        }

        public void Exclude(string x) {
            if (this.events == null)
                return;
            this.events.LogOpen(x);
        }

        public void OnNameStart(string x) {
            if (this.events == null)
                return;
            this.events.LogWrite(x);
        }

        public void OnNameEnd(string x) {
            if (this.events == null)
                return;
            this.events.LogSection(x);
        }

        public void OnWrite(string x) {
            if (this.events == null)
                return;
            this.events.LogLine(x);
        }

        public void OnFlushStart() {
            if (this.events == null)
                return;
            this.events.LogFlush();
        }

        public void OnFlushEnd() {
            if (this.events == null)
                return;
            this.events.LogClose();
        }

        /// <summary>
        /// y is the token type: 0 '{', 1 '}', 2 '[', 3 ']', 4 property name, 5 string, 6 number, 7
        /// boolean, 8 null and 9 raw text. Types 5 to 9 are scalar values, marked by flag. The
        /// state comes from the innermost frame: 0 means nothing written yet, 1 an object awaiting
        /// a name or '}', 2 a name awaiting its value, 3 inside an array, and 4 a finished
        /// document.
        /// </summary>
        private void WriteToken(string x, int y) {
            bool flag = y >= 5 && y <= 9;
            int state = this.scopes.GetState();
            this.ValidateAction(state, y);
            // The first token of a document opens the output. In buffer mode this discards any
            // earlier text.
            if (state == 0) {
                this.OpenOutput();
            }
            // A comma goes before a property name once the object holds a value, and before an
            // element or nested container once the array holds one. Trace {"a":1,"b":2}: after "a"
            // and 1 the object's count is 1, so "b" gets a leading comma.
            if (state == 1 && y == 4 && this.scopes.GetCount() > 0 || state == 3 && (flag || y == 0 || y == 2) && this.scopes.GetCount() > 0)
                this.WriteOutput(",");
            switch (y) {
                case 0:
                    // A nested container counts as one item of its parent, counted here when it
                    // opens. Its closing token adds nothing to the count.
                    if (this.scopes.HasScope())
                        this.scopes.IncrementCount();
                    this.scopes.Push(0);
                    this.scopes.SetState(1);
                    break;
                case 1:
                    this.scopes.Pop();
                    break;
                case 2:
                    if (this.scopes.HasScope())
                        this.scopes.IncrementCount();
                    this.scopes.Push(1);
                    break;
                case 3:
                    this.scopes.Pop();
                    break;
                case 4:
                    // Names and strings are escaped with the current escape8Bit and
                    // escapeForwardSlashes settings.
                    x = "\"" + JsonStreamParser.EscapeJsonString(x, this.escape8Bit, this.escapeForwardSlashes) + "\":";
                    break;
                case 5:
                    x = "\"" + JsonStreamParser.EscapeJsonString(x, this.escape8Bit, this.escapeForwardSlashes) + "\"";
                    break;
                case 6:
                    x = JsonStreamParser.NormalizeNumber(x);
                    break;
                case 7:
                    // The comparison is case-sensitive; WriteValue has already lower-cased and
                    // trimmed the text.
                    if (!x.Equals("true") && !x.Equals("false"))
                        throw new ErrorCodeException(10232, "Bool values must be either 'true' or 'false'.");
                    break;
                case 8:
                    // The given text is ignored and the literal null is written.
                    x = "null";
                    break;
                case 9:
                    break;
            }
            // Indentation is two spaces per open frame, one level less for '{' and '['. A value
            // right after a property name gets one space instead. Every token except the first and
            // those after a name starts a new line with \r\n. For example, a property name in a
            // top-level object gets "\r\n  " in front.
            if (this.prettyPrint) {
                if (state != 2) {
                    string str = "";
                    int num = this.scopes.GetDepth();
                    if (y == 0 || y == 2)
                        --num;
                    for (int index = 0; index < num; ++index)
                        str += "  ";
                    x = str + x;
                }
                else
                    x = " " + x;
                if (state != 0 && state != 2)
                    x = "\r\n" + x;
            }
            this.WriteOutput(x);
            // After a value or a closing token, an empty stack marks the document finished (state
            // 4). An enclosing object that was waiting for a value goes back to awaiting a name.
            if (flag || y == 1 || y == 3) {
                if (!this.scopes.HasScope())
                    this.scopes.SetState(4);
                else if (this.scopes.GetState() == 2)
                    this.scopes.SetState(1);
            }
            // A property name moves its object to state 2, where only a value or a container is
            // accepted.
            if (y == 4)
                this.scopes.SetState(2);
            // Only scalar values are counted here; property names never are.
            if (this.scopes.HasScope() && flag)
                this.scopes.IncrementCount();
            // Once the top-level value is complete the output is finished. From then on every
            // write throws until WaitRemaining resets the stack.
            if (this.scopes.GetState() == 4)
                this.CloseOutput();
        }

        /// <summary>
        /// Rejects with code 10232 any token the state cannot accept. State 0 refuses closings and
        /// names, 1 takes only a name or '}', 2 refuses closings and names, 3 refuses '}' and
        /// names, and 4 refuses everything.
        /// </summary>
        private void ValidateAction(int x, int y) {
            switch (x) {
                case 0:
                    if (y == 1 || y == 3 || y == 4)
                        throw new ErrorCodeException(10232, "Invalid Action: EndObject, EndArray and Property operations are not permitted in the current state.");
                    break;
                case 1:
                    if (y != 4 && y != 1)
                        throw new ErrorCodeException(10232, "Invalid Action: Only properties may be written in the current state.");
                    break;
                case 2:
                    if (y == 1 || y == 3 || y == 4)
                        throw new ErrorCodeException(10232, "Invalid Action: EndObject, EndArray and Property operations are not allowed in the current state.");
                    break;
                case 3:
                    if (y == 1 || y == 4)
                        throw new ErrorCodeException(10232, "Invalid Action: EndObject and Property operations are not allowed in the current state.");
                    break;
                case 4:
                    throw new ErrorCodeException(10232, "Invalid Action: Data cannot be written in the current state.");
            }
        }

        /// <summary>
        /// A non-empty outputFile takes precedence and is always closed at the end. A supplied
        /// stream is closed only if closeOutputAfterProcess is set. With neither, output goes to
        /// the StringBuilder, which is emptied here.
        /// </summary>
        private void OpenOutput() {
            if (this.outputStream != null || ((SecurityProviderBase)this).GetLength(this.outputFile) > 0) {
                try {
                    if (((SecurityProviderBase)this).GetLength(this.outputFile) > 0) {
                        this.outputStream = new FileWriteStream(this.outputFile);
                        this.closeOutput = true;
                    }
                    else
                        this.closeOutput = this.closeOutputAfterProcess;
                }
                catch (IOException ex) {
                    throw new ErrorCodeException(305, "Cannot write file \"" + this.outputFile + "\": " + ErrorCodeException.GetFullMessage(ex));
                }
            }
            else
                this.output.Length = 0;
        }

        private void WriteOutput(string x) {
            // The OnWrite callback sees each piece of text before it is written.
            this.OnWrite(x);
            if (this.outputStream != null) {
                try {
                    this.outputStream.rr(TextUtil.nt(x, this.Status.GetSecondaryName()));
                }
                catch (IOException ex) {
                    throw new ErrorCodeException(305, "Cannot write file \"" + this.outputFile + "\": " + ErrorCodeException.GetFullMessage(ex));
                }
            }
            else
                this.output.Append(x);
        }

        /// <summary>
        /// outputStream.m() is called first with IOExceptions ignored. The stream is then closed
        /// and dropped only when closeOutput is set.
        /// </summary>
        private void CloseOutput() {
            if (this.outputStream != null) {
                try {
                    this.outputStream.m();
                }
                catch (IOException) {
                }
            }
            if (!this.closeOutput || this.outputStream == null)
                return;
            try {
                this.outputStream.Close();
            }
            catch (IOException) {
            }
            this.outputStream = null;
        }
    }
}
