/*
 * Parses JSON text incrementally as it is fed in chunks and reports what it finds to an optional
 * IFilterControl listener. ProcessText and FeedChars append to a shared buffer, then call
 * ParseNext until the new text is consumed. ParseNext is a state machine over the `state` field;
 * `position` and `tokenStart` index into the buffer, and containerStack pairs each opening brace
 * or bracket with its close. With buildDom set it builds a PathNode tree that HasPath,
 * TrySelectPath and SelectNode later walk from domRoot or currentNode; otherwise it keeps a
 * PathStack of open names. The static helpers NormalizeNumber and EscapeJsonString use no parser
 * state.
 */
using System;
using System.Globalization;
using System.Text;

namespace Asn1Codec
{
    internal sealed class JsonStreamParser : ClientBase
    {
        /// <summary>
        /// Class code for each ASCII character, indexed by the character's value; ParseNext gives
        /// every character of 128 or above class 8. The states test for classes 1 and 2 directly
        /// and use the mask `kind &amp; 5`, which is nonzero only for classes 1 and 4 among the
        /// codes in this table.
        /// </summary>
        private static readonly int[] CharClass = new int[] {
            8, 8, 8, 8, 8, 8, 8, 8, 8, 1, 1, 8, 1, 1, 8, 8,
            8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8,
            1, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 2, 4, 2, 2, 8,
            2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 8, 8, 8, 8, 8, 8,
            8, 8, 8, 8, 8, 2, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8,
            8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 4, 8, 8,
            8, 8, 8, 8, 8, 2, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8,
            8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 4, 8, 8
        };
        /// <summary>
        /// Buffer index of the first character of the token being scanned. CurrentToken slices from
        /// here up to position - 1, and FlushToken moves it up to position after each report. Its
        /// reset value of 1 makes the prefix removal in ProcessText and FeedChars delete nothing.
        /// </summary>
        private int tokenStart;
        /// <summary>
        /// Holds 2 for each open '{' and 3 for each open '['. BeginContainer pushes them, and state
        /// 11 pops one at each closing character and throws if the kind does not match. When it
        /// empties, the top-level value is complete.
        /// </summary>
        private IntStack containerStack = new IntStack();
        /// <summary>
        /// Created lazily by BeginContainer, only when no DOM is built. It stays null until the
        /// first container opens, and it is set back to null between records when it has no entries
        /// left.
        /// </summary>
        private PathStack pathStack = null;
        /// <summary>
        /// While parsing with buildDom, this is the node being filled rather than a fixed root. New
        /// nodes take it as parent, and EndValue attaches the finished node to its parent and steps
        /// back up to it. Path queries start absolute paths here.
        /// </summary>
        protected internal PathNode domRoot = null;
        /// <summary>
        /// Selection cursor moved by SelectNode. FindNode resolves relative paths from it, and
        /// GetCurrentValue reads from it.
        /// </summary>
        protected internal PathNode currentNode = null;
        /// <summary>
        /// Index of the next buffer character for ParseNext. Several states step it back by one so
        /// that the character just read is examined again by the next state.
        /// </summary>
        private int position = 0;
        /// <summary>
        /// Current ParseNext state. ResetParser sets it to 0, the start state; 13 means a complete
        /// top-level value has been read.
        /// </summary>
        private int state = 0;
        /// <summary>
        /// Text fed so far. With cacheContent off, the text before the current token is dropped on
        /// each feed. Tokens, decoded strings and GetCurrentValue all slice it by absolute index,
        /// so those indices depend on that policy.
        /// </summary>
        private StringBuilder buffer = null;
        private string currentPath = "";
        /// <summary>
        /// Number of upcoming characters inside a string that are skipped as part of an escape: 1
        /// after a backslash, then 4 when that character is 'u'. This stops `\"` from ending the
        /// string.
        /// </summary>
        private int escapeCount = 0;
        /// <summary>
        /// Bit 1 enables stripQuotes and bit 2 enables unescape, both applied in DecodeString. With
        /// 0, tokens are reported exactly as they appear in the buffer.
        /// </summary>
        private int parseFlags = 0;
        private bool stripQuotes = false;
        private bool unescape = false;
        private int parseMode = 0;
        private bool buildDom = false;
        private bool normalizePath = true;
        /// <summary>
        /// Character processed by the previous ParseNext call. The closing-bracket handling uses it
        /// to spot containers that close right after '{', '[' or ','.
        /// </summary>
        private char lastChar = '\0';
        /// <summary>
        /// Set when the input starts with '('. State 12 accepts one matching ')' after the value.
        /// </summary>
        private bool inParentheses = false;
        /// <summary>
        /// Set when the top-level value is a string or a literal rather than an object or array.
        /// The end of such a string then goes straight to state 13 instead of state 11.
        /// </summary>
        private bool scalarRoot = false;
        private bool ignoreExtraChars = false;
        private bool emitEvents = false;
        private bool searchDescendants = false;
        /// <summary>
        /// When true, the buffer keeps all input, so offsets stored in nodes stay valid for
        /// GetCurrentValue. When false, each feed drops the already consumed prefix.
        /// </summary>
        private bool cacheContent = true;
        private bool normalizeValues = false;
        private bool sendOutput = false;
        private bool ignoreEmptyText = false;
        private bool trackLocation = false;
        /// <summary>
        /// Updated only when trackLocation is set. Both hold the type and name of the innermost
        /// named entry; the name is empty when the top of pathStack is "{" or "[".
        /// </summary>
        private string locationName = "";
        private int locationType = 0;
        /// <summary>
        /// Delimiters matched character by character in states 14 and 15; only the inputFormat 2
        /// path reaches those states.
        /// </summary>
        private string recordStart = "";
        private string recordEnd = "";
        /// <summary>
        /// Tracks progress through recordStart or recordEnd. Its X() value indexes the next
        /// delimiter character to compare, q(ch) is called for each matching character, and L() is
        /// called on reset and whenever a new match begins.
        /// </summary>
        private DistinguishedNameReader delimiterMatch = new DistinguishedNameReader();
        private int inputFormat = 0;
        /// <summary>
        /// Marks that the current record's completion has not yet been handled at state 13. That
        /// handling runs only while this is true and then clears it, so NotifyEndRecord fires once
        /// per record.
        /// </summary>
        private bool atRecordStart = true;
        private IFilterControl listener = null;
        /// <summary>
        /// Scratch space that AppendRange copies through, at most 100 characters at a time.
        /// </summary>
        private char[] copyBuffer = new char[100];
        /// <summary>
        /// The owner becomes the listener only when it implements IFilterControl; otherwise every
        /// Notify method does nothing.
        /// </summary>
        public JsonStreamParser(object owner, object context) : base(context)
        {
            if (owner is IFilterControl)
            {
                listener = (IFilterControl)owner;
            }
            ResetParser();
        }

        /// <summary>
        /// Clears the state of one parse: positions, stacks, the buffer and the tree. Configuration
        /// flags, inputFormat, atRecordStart and currentPath are left alone; HasPendingState resets
        /// those as well.
        /// </summary>
        private void ResetParser()
        {
            lastChar = '\0';
            escapeCount = 0;
            position = 0;
            state = 0;
            inParentheses = false;
            scalarRoot = false;
            containerStack.Clear();
            pathStack = null;
            tokenStart = 1;
            buffer = new StringBuilder();
            domRoot = null;
            currentNode = null;
            delimiterMatch.L();
            SetStateMessage("utf-8");
        }

        /// <summary>
        /// Full reset: ResetParser, then input format 0, a fresh record, an empty current path and
        /// no recorded exception.
        /// </summary>
        public void HasPendingState()
        {
            ResetParser();
            inputFormat = 0;
            atRecordStart = true;
            currentPath = "";
            RecordException((Exception)null);
        }

        public void IsPollingEnabled()
        {
            HasPendingState();
        }

        /// <summary>
        /// Handles the "CacheContent" setting and passes any other setting to the base class. When
        /// config.a() is true it returns the current value as text; otherwise it stores config.M()
        /// and returns an empty string.
        /// </summary>
        protected internal override string ApplyConfig(ConfigReader config)
        {
            if (config.Y("CacheContent"))
            {
                if (config.a())
                {
                    return "" + GetRetainBuffer();
                }
                SetRetainBuffer(config.M());
                return "";
            }
            return base.ApplyConfig(config);
        }

        public int GetInputFormat()
        {
            return inputFormat;
        }

        /// <summary>
        /// Accepts only 0 to 3. A nonzero format is rejected while ignoreExtraChars is true,
        /// because those formats handle characters after a value themselves at state 13.
        /// </summary>
        public void SetInputFormat(int value)
        {
            if (value < 0 || value > 3)
                throw new ErrorCodeException(202, "Invalid InputFormat value.");
            if (ignoreExtraChars && value != 0)
                throw new ErrorCodeException(202, "IgnoreExtraChars must be False when InputFormat is set to a non-zero value.");
            inputFormat = value;
        }

        public string GetRecordStart()
        {
            return recordStart;
        }

        public void SetRecordStart(string value)
        {
            recordStart = value;
        }

        public string GetRecordEnd()
        {
            return recordEnd;
        }

        public void SetRecordEnd(string value)
        {
            recordEnd = value;
        }

        public bool GetBuildDom()
        {
            return buildDom;
        }

        public void SetBuildDom(bool value)
        {
            buildDom = value;
        }

        public void SetRetainBuffer(bool value)
        {
            cacheContent = value;
        }

        /// <summary>
        /// True only when parseFlags is exactly 3. For example, 7 has both bits set but reports
        /// false.
        /// </summary>
        public bool GetBothFlags()
        {
            return parseFlags == 3;
        }

        public void SetBothFlags(bool value)
        {
            SetParseFlags(value ? 3 : 0);
        }

        public int GetParseFlags()
        {
            return parseFlags;
        }

        /// <summary>
        /// Derives the two DecodeString switches from the bits. For example, 2 turns on unescape
        /// and leaves stripQuotes off.
        /// </summary>
        public void SetParseFlags(int value)
        {
            parseFlags = value;
            stripQuotes = (parseFlags & 1) == 1;
            unescape = (parseFlags & 2) == 2;
        }

        public int GetParseMode()
        {
            return parseMode;
        }

        public void SetParseMode(int value)
        {
            parseMode = value;
        }

        public bool GetIgnoreExtraChars()
        {
            return ignoreExtraChars;
        }

        public void SetIgnoreExtraChars(bool value)
        {
            ignoreExtraChars = value;
        }

        public bool GetEmitEvents()
        {
            return emitEvents;
        }

        public void SetEmitEvents(bool value)
        {
            emitEvents = value;
        }

        public bool GetNormalizeValues()
        {
            return normalizeValues;
        }

        public void SetNormalizeValues(bool value)
        {
            normalizeValues = value;
        }

        public bool GetSearchDescendants()
        {
            return searchDescendants;
        }

        public void SetSearchDescendants(bool value)
        {
            searchDescendants = value;
        }

        public bool GetSendOutput()
        {
            return sendOutput;
        }

        public void SetSendOutput(bool value)
        {
            sendOutput = value;
        }

        public bool GetIgnoreEmptyText()
        {
            return ignoreEmptyText;
        }

        public void SetIgnoreEmptyText(bool value)
        {
            ignoreEmptyText = value;
        }

        public bool GetTrackLocation()
        {
            return trackLocation;
        }

        public void SetTrackLocation(bool value)
        {
            trackLocation = value;
        }

        public bool GetRetainBuffer()
        {
            return cacheContent;
        }

        /// <summary>
        /// Returns the type code recorded for the current position. Without a DOM this is
        /// pathStack.Mode(). With a DOM it is the value SetDepth stored on the selected node or the
        /// root, which parsing sets to the value's type code. With a DOM and no tree at all, it
        /// throws 10233.
        /// </summary>
        public int GetCurrentIndex()
        {
            if (!buildDom)
            {
                return pathStack.Mode();
            }
            else if (currentNode != null)
            {
                return currentNode.GetDepth();
            }
            else if (domRoot != null)
            {
                return domRoot.GetDepth();
            }
            throw new ErrorCodeException(10233, "Invalid XPath.");
        }

        /// <summary>
        /// Returns an empty list when nothing is selected, instead of null.
        /// </summary>
        public ObjectList GetMatchedNodes()
        {
            if (currentNode == null)
            {
                return new ObjectList();
            }
            return currentNode.Children();
        }

        public int GetMatchedCount()
        {
            if (currentNode == null)
            {
                return 0;
            }
            return currentNode.ChildCount();
        }

        /// <summary>
        /// Checks a path without moving the selection. An empty path, or "@" for JSON paths and "."
        /// otherwise, returns false, as does the absence of a tree.
        /// </summary>
        public bool HasPath(string path)
        {
            bool jsonPath = IsJsonPath(path);
            if (path == null || path.Equals("") || path.Equals(jsonPath ? "@" : "."))
            {
                return false;
            }
            else if (domRoot == null)
            {
                return false;
            }
            return FindNode(path, jsonPath) != null;
        }

        /// <summary>
        /// Empty and self paths are accepted without doing anything. Any other path must select a
        /// node or 10233 is thrown; SelectNode itself throws 10234 when there is no tree.
        /// </summary>
        public void RequirePath(string path)
        {
            bool jsonPath = IsJsonPath(path);
            if (path == null || path.Equals("") || path.Equals(jsonPath ? "@" : "."))
            {
            }
            else if (!SelectNode(path, jsonPath))
            {
                throw new ErrorCodeException(10233, "Invalid XPath.");
            }
        }

        /// <summary>
        /// Same as SelectNode, except that a missing tree returns false instead of throwing.
        /// </summary>
        public bool TrySelectPath(string path)
        {
            bool jsonPath = IsJsonPath(path);
            if (path == null || path.Equals("") || path.Equals(jsonPath ? "@" : "."))
            {
                return false;
            }
            else if (domRoot == null)
            {
                return false;
            }
            return SelectNode(path, jsonPath);
        }

        /// <summary>
        /// On a match it moves currentNode and sets currentPath, either to the node's own path
        /// string (normalizePath starts true) or to the text given. On a miss the selection and
        /// currentPath stay unchanged.
        /// </summary>
        public bool SelectNode(string path, bool jsonPath)
        {
            bool isEmpty = (path == null || path.Equals("") || path.Equals(jsonPath ? "@" : "."));
            if (isEmpty)
            {
                return false;
            }
            else if (domRoot == null)
            {
                throw new ErrorCodeException(10234, "DOM tree unavailable (set BuildDOM to true and reparse).");
            }
            PathNode node = FindNode(path, jsonPath);
            if (node != null)
            {
                currentNode = node;
                if (normalizePath)
                {
                    currentPath = node.ToPathString(jsonPath);
                }
                else
                {
                    currentPath = path;
                }
            }
            return (node != null);
        }

        /// <summary>
        /// Resolution starts at currentNode. It starts at domRoot instead when the path is absolute
        /// ('$' for JSON paths, '/' otherwise) or nothing is selected. For example, "/a/b" is split
        /// on '/' and resolved from the root. If the walker has no steps, or splitter.d() is false,
        /// the starting node itself is returned.
        /// </summary>
        public PathNode FindNode(string path, bool jsonPath)
        {
            PathNode node = currentNode;
            if (jsonPath)
            {
                PathWalker walker = new PathWalker();
                walker.Start(path);
                bool fromRoot = (path.StartsWith("$", System.StringComparison.Ordinal) || currentNode == null);
                if (fromRoot)
                {
                    node = domRoot;
                }
                if (walker.HasNext() && node != null)
                {
                    node = node.ResolvePath(walker);
                }
            }
            else
            {
                bool fromRoot = (path.StartsWith("/", System.StringComparison.Ordinal) || currentNode == null);
                PathSplitter splitter = new PathSplitter(path, "/");
                if (fromRoot)
                {
                    node = domRoot;
                }
                if (splitter.d() && node != null)
                {
                    node = node.SelectNode(splitter, fromRoot, searchDescendants);
                }
            }
            return node;
        }

        /// <summary>
        /// Only meaningful without a DOM; with buildDom it always returns an empty string.
        /// </summary>
        public string GetCurrentKey()
        {
            if (buildDom)
                return "";
            return pathStack.ToPath();
        }

        /// <summary>
        /// Normally returns the text accumulated on the selected node. When ignoreEmptyText is set,
        /// the content is empty and originalIndex is not below index, it slices the raw buffer from
        /// originalIndex to ordinal instead. That slice relies on cacheContent keeping those
        /// offsets valid.
        /// </summary>
        public string GetCurrentValue()
        {
            if (currentNode != null)
            {
                if (!ignoreEmptyText || currentNode.content.GetLength() > 0 || currentNode.originalIndex < currentNode.index)
                {
                    return currentNode.content.ToText();
                }
                return Slice(buffer, currentNode.originalIndex, currentNode.ordinal);
            }
            return "";
        }

        public void FeedText(string text)
        {
            ProcessText(text);
        }

        public void AppendChars(char[] chars, int offset, int count)
        {
            FeedChars(chars, offset, count);
        }

        /// <summary>
        /// With caching off, removing tokenStart - 1 characters keeps the partial token. For
        /// example, with 10 characters buffered and tokenStart 7, 6 are removed. tokenStart becomes
        /// 1, still addressing the token's first character, and position becomes 4, where the new
        /// text begins. The loop then steps ParseNext until position reaches the end of the
        /// appended text.
        /// </summary>
        public void ProcessText(string text)
        {
            int end;
            if (cacheContent)
            {
                buffer.Append(text);
            }
            else
            {
                buffer.Remove(0, tokenStart - 1);
                tokenStart = 1;
                position = buffer.Length;
                buffer.Append(text);
            }

            end = position + text.Length;
            while (end > position)
            {
                ParseNext();
            }
        }

        /// <summary>
        /// Does nothing for a null array, a negative offset or a count of zero or less. A count
        /// running past the array is clamped; for example, length 10, offset 8 and count 5 gives
        /// count 2. Otherwise it works like ProcessText.
        /// </summary>
        public void FeedChars(char[] chars, int offset, int count)
        {
            int end;
            if (chars != null && offset >= 0 && count > 0)
            {
                if (offset + count > chars.Length)
                {
                    count = chars.Length - offset;
                }
                if (cacheContent)
                {
                    buffer.Append(chars, offset, count);
                }
                else
                {
                    buffer.Remove(0, tokenStart - 1);
                    if (buffer.Capacity < buffer.Length + count)
                    {
                        buffer.EnsureCapacity(buffer.Length + count + 256);
                    }
                    tokenStart = 1;
                    position = buffer.Length;
                    buffer.Append(chars, offset, count);
                }

                end = position + count;
                while (end > position)
                {
                    ParseNext();
                }
            }
        }

        /// <summary>
        /// Performs one step per call: it reads the character at position, classifies it and
        /// advances position. Many states loop over further characters and return when the buffer
        /// runs out; state and tokenStart persist, so scanning resumes on the next feed. After the
        /// switch, state 13 decides how the next value or record begins.
        /// </summary>
        private void ParseNext()
        {
            char ch = buffer[position];
            int code;
            int kind;
            if (ch < 128)
            {
                kind = CharClass[ch];
            }
            else
            {
                kind = 8;
            }

            position++;
            switch (state)
            {
                case 0:
                {
                    // A byte order mark is skipped and the state stays 0, so the next character is
                    // checked again.
                    if (ch == '\uFEFF')
                    {
                        break;
                    }
                    else if (ch == '(')
                    {
                        inParentheses = true;
                        tokenStart = position;
                    }
                    else
                    {
                        // Any other character is stepped back so the next state reads it.
                        position--;
                    }

                    // Format 2 first requires the record start delimiter.
                    state = (inputFormat == 2 ? 14 : 1);
                    break;
                }

                case 14:
                {
                    // Class-1 characters before the delimiter are ignored, and a mismatching
                    // character throws. With an empty recordStart the match completes at once, and
                    // position is stepped back so state 1 re-reads the current character.
                    if ((delimiterMatch.X() == 0) && (kind == 1))
                    {
                        return;
                    }
                    else if (delimiterMatch.X() < recordStart.Length)
                    {
                        if (ch == recordStart[delimiterMatch.X()])
                        {
                            delimiterMatch.q(ch);
                        }
                        else
                        {
                            throw new ErrorCodeException(10232, "Invalid record start delimiter found.");
                        }
                    }

                    if (delimiterMatch.X() == recordStart.Length)
                    {
                        delimiterMatch.L();
                        state = 1;
                        if (recordStart.Length == 0)
                            position--;
                    }
                    break;
                }

                case 1:
                {
                    // Skips class-1 characters; if the buffer runs out, it returns and stays in
                    // state 1.
                    while (kind == 1)
                    {
                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                        kind = (ch < 128 ? CharClass[ch] : 8);
                    }

                    // Reports any skipped text through NotifyValue and then signals the start of a
                    // record, before the first value character is handled.
                    FlushToken(1);
                    NotifyBeginRecord();

                    if (ch == '{')
                    {
                        BeginContainer(true, 2);
                    }
                    else if (ch == '[')
                    {
                        BeginContainer(true, 3);
                    }
                    else
                    {
                        string token;
                        scalarRoot = true;
                        // A scalar top-level value begins at the character just read.
                        tokenStart = position - 1;
                        if (ch == '"')
                        {
                            if (buildDom)
                            {
                                domRoot = new PathNode(domRoot, tokenStart);
                                domRoot.SetDepth(2);
                            }
                            state = 7;
                        }
                        else if (kind == 2)
                        {
                            // Consumes a run of class-2 characters. If the buffer ends first,
                            // position is pushed one past the end so that position - 1, the
                            // exclusive end of the token, equals the buffer length.
                            do
                            {
                                if (position >= buffer.Length)
                                {
                                    position++;
                                    break;
                                }

                                ch = buffer[position++];
                                kind = ch < 128 ? CharClass[ch] : 8;
                            } while (kind == 2);
                            if (buildDom)
                            {
                                domRoot = new PathNode(domRoot, tokenStart);
                                domRoot.SetDepth(3);
                                domRoot.ordinal = position - 1;
                            }
                            // Type code 3 marks a class-2 run. SetValueType flushes it as a value
                            // token through FlushToken(0).
                            SetValueType(0, 3);
                            state = 13;
                        }
                        else
                        {
                            // Any other top-level scalar is read up to a class-1 character or the
                            // buffer end and must be exactly true, false or null. true and false
                            // get type code 4 and null gets 5; anything else throws.
                            do
                            {
                                if (position >= buffer.Length)
                                {
                                    position++;
                                    break;
                                }

                                ch = buffer[position++];
                                kind = (ch < 128 ? CharClass[ch] : 8);
                            } while (kind != 1);

                            token = CurrentToken();
                            if (token.Equals("true") || token.Equals("false") || token.Equals("null"))
                            {
                                if (buildDom)
                                {
                                    domRoot = new PathNode(domRoot, tokenStart);
                                    domRoot.SetDepth(token.Equals("null") ? 5 : 4);
                                    domRoot.ordinal = position - 1;
                                }
                                SetValueType(0, token.Equals("null") ? 5 : 4);
                                state = 13;
                            }
                            else
                            {
                                throw new ErrorCodeException(10232, "Invalid JSON markup.");
                            }
                        }
                    }

                    break;
                }

                // After '{' or ',' inside an object, expects a key's opening quote or '}'. A '}'
                // is stepped back and handed straight to state 11 in a recursive call, which
                // performs the close. escapeCount is cleared before the key is scanned.
                case 4:
                {
                    while (kind == 1)
                    {
                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                        kind = (ch < 128 ? CharClass[ch] : 8);
                    }

                    escapeCount = 0;
                    FlushToken(1);
                    if (ch == '}')
                    {
                        state = 11;
                        position--;
                        ParseNext();
                    }
                    else if (ch == '"')
                    {
                        state = 6;
                    }
                    else
                    {
                        throw new ErrorCodeException(10232, "Invalid JSON markup.");
                    }

                    break;
                }

                // Expects a value after ':' or an array opener. FlushToken leaves tokenStart one
                // past the current character, so decrementing it makes the token start at that
                // character. In DOM mode that index is also stored as originalIndex. A class-2
                // character goes to state 8 and '"' to state 7; '{' and '[' nest; ']' closes an
                // empty array through state 11; anything else is scanned as a literal in state 9.
                case 5:
                {
                    while (kind == 1)
                    {
                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                        kind = (ch < 128 ? CharClass[ch] : 8);
                    }

                    escapeCount = 0;
                    FlushToken(1);
                    if (buildDom)
                    {
                        domRoot.originalIndex = --tokenStart;
                    }
                    else
                    {
                        --tokenStart;
                    }

                    if (kind == 2)
                    {
                        state = 8;
                    }
                    else
                    {
                        switch (ch)
                        {
                            case '"':
                            {
                                state = 7;
                                break;
                            }

                            case '{':
                            {
                                BeginContainer(true, 2);
                                break;
                            }

                            case '[':
                            {
                                BeginContainer(true, 3);
                                break;
                            }

                            case ']':
                            {
                                state = 11;
                                position--;
                                ParseNext();
                                break;
                            }

                            case '\\':
                            default:
                            {
                                state = 9;
                                break;
                            }
                        }
                    }

                    break;
                }

                // After a key, only ':' may follow, apart from class-1 characters.
                case 10:
                {
                    while (kind == 1)
                    {
                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                        kind = (ch < 128 ? CharClass[ch] : 8);
                    }

                    FlushToken(1);
                    if (ch == ':')
                    {
                        state = 5;
                    }
                    else
                    {
                        throw new ErrorCodeException(10232, "Invalid JSON markup.");
                    }

                    break;
                }

                // After a value, ',' starts the next member or element of the same container:
                // isNew is false and the kind comes from the top of containerStack. '}' and ']'
                // pop and must match, and closing the outermost container moves to state 13.
                case 11:
                {
                    while (kind == 1)
                    {
                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                        kind = (ch < 128 ? CharClass[ch] : 8);
                    }

                    FlushToken(1);
                    switch (ch)
                    {
                        case ',':
                        {
                            BeginContainer(false, containerStack.Peek());
                            break;
                        }

                        case '}':
                        {
                            code = containerStack.Pop();
                            if (code != 2)
                            {
                                throw new ErrorCodeException(10232, "Invalid JSON markup.");
                            }

                            // For '{}' or '{...,}', BeginContainer has made a member node that
                            // never received a key, so the cursor steps back out of it before the
                            // object itself is finished.
                            if (buildDom && (lastChar == '{' || lastChar == ','))
                            {
                                domRoot = domRoot.Parent();
                            }

                            if (emitEvents)
                            {
                                // In event mode the "{" entry is left first. The enclosing key
                                // entry, if the top is not an array, is then left with type 0 so
                                // the member holding this object closes too.
                                LeaveName("}");
                                if (buildDom)
                                    EndValue(0);
                                else
                                {
                                    string top = pathStack.TopName();
                                    if (!top.Equals("["))
                                    {
                                        pathStack.SetMode(0);
                                        LeaveName(top);
                                    }
                                }
                            }
                            else
                                EndValue(0);

                            if (containerStack.Count() == 0)
                            {
                                state = 13;
                            }

                            break;
                        }

                        case ']':
                        {
                            code = containerStack.Pop();
                            if (code != 3)
                            {
                                throw new ErrorCodeException(10232, "Invalid JSON markup.");
                            }

                            // For '[]', no element was parsed. Without events, the "" entry that
                            // BeginContainer pushed for the first element is removed; with a DOM,
                            // the cursor steps back out of the unused element node.
                            if (lastChar == '[')
                            {
                                if (!emitEvents)
                                    LeaveName("");
                                if (buildDom)
                                    domRoot = domRoot.Parent();
                            }

                            if (emitEvents)
                            {
                                LeaveName("]");
                                if (buildDom)
                                {
                                    EndValue(1);
                                }
                                else
                                {
                                    string top = pathStack.TopName();
                                    if (!top.Equals("["))
                                    {
                                        if (normalizeValues && lastChar == '"')
                                        {
                                            pathStack.IncrementIndex();
                                        }

                                        pathStack.SetMode(1);
                                        LeaveName(top);
                                    }
                                }
                            }
                            else
                                EndValue(1);

                            if (containerStack.Count() == 0)
                            {
                                state = 13;
                            }

                            break;
                        }

                        default:
                        {
                            throw new ErrorCodeException(10232, "Invalid JSON markup.");
                        }
                    }

                    break;
                }

                // Scans a key up to its unescaped closing quote. For example, in `{"ab":` the
                // quote at 1 sets tokenStart to 2; the closing quote at 4 leaves position at 5,
                // and the slice 2..4 is `ab`. The name is set raw, or through DecodeString when
                // parseFlags is nonzero; FlushToken(2) pushes it, and state 10 expects ':'.
                case 6:
                {
                    while (true)
                    {
                        if (escapeCount == 0)
                        {
                            if (ch == '\\')
                            {
                                escapeCount = 1;
                            }
                            else if (ch == '"')
                            {
                                if (domRoot != null)
                                {
                                    domRoot.SetName(parseFlags == 0 ? CurrentToken() : DecodeString(buffer, tokenStart, position - 1));
                                }

                                FlushToken(2);
                                state = 10;
                                break;
                            }
                        }
                        else
                        {
                            // Counts down escape characters. A 'u' right after the backslash
                            // resets the count to 4, so its four hex digits are skipped as well.
                            escapeCount--;
                            if (ch == 'u')
                            {
                                escapeCount = 4;
                            }
                        }

                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                    }

                    break;
                }

                // Scans a string value. State 5 left tokenStart on the opening quote, and position
                // is raised past the closing quote, so the reported token includes both quotes.
                // For example, `"ab"` at 10..13 is sliced as 10..14; stripQuotes in DecodeString
                // can remove them.
                case 7:
                {
                    while (true)
                    {
                        if (escapeCount == 0)
                        {
                            if (ch == '\\')
                            {
                                escapeCount = 1;
                            }
                            else if (ch == '"')
                            {
                                position++;
                                SetValueType(0, 2);
                                if (scalarRoot)
                                {
                                    // A top-level string is complete: position moves back to just
                                    // after the closing quote, and the parser goes directly to
                                    // state 13.
                                    position--;
                                    if (buildDom)
                                        domRoot.ordinal = position;
                                    state = 13;
                                    break;
                                }

                                // An array element in event mode without a DOM has no entry of its
                                // own, so only the output is emitted and, with normalizeValues,
                                // the array index advances. Otherwise EndValue closes the element
                                // or member.
                                if (emitEvents && !buildDom && pathStack.TopName().Equals("["))
                                {
                                    if (normalizeValues)
                                        pathStack.IncrementIndex();
                                    LeaveName("");
                                }
                                else
                                    EndValue(2);

                                // The next ParseNext call resumes at the character after the
                                // closing quote, in state 11.
                                state = 11;
                                position--;
                                tokenStart = position;
                                break;
                            }
                        }
                        else
                        {
                            escapeCount--;
                            if (ch == 'u')
                            {
                                escapeCount = 4;
                            }
                        }

                        if (position >= buffer.Length)
                        {
                            return;
                        }

                        ch = buffer[position++];
                    }

                    break;
                }

                // Continues a class-2 run. A class-1 or class-4 character ends it: the value is
                // reported with type 3 and re-read in state 11. Further class-2 characters are
                // consumed, and the first other character is stepped back to be examined here
                // again. A class-8 character throws.
                case 8:
                {
                    if ((kind & 5) > 0)
                    {
                        SetValueType(0, 3);
                        if (emitEvents && !buildDom && pathStack.TopName().Equals("["))
                        {
                            if (normalizeValues)
                                pathStack.IncrementIndex();
                            LeaveName("");
                        }
                        else
                            EndValue(3);

                        state = 11;
                        position--;
                        tokenStart = position;
                    }
                    else if (kind == 2)
                    {
                        do
                        {
                            if (position >= buffer.Length)
                            {
                                return;
                            }

                            ch = buffer[position++];
                            kind = ch < 128 ? CharClass[ch] : 8;
                        } while (kind == 2);

                        position--;
                    }
                    else
                    {
                        throw new ErrorCodeException(10232, "Invalid JSON markup.");
                    }

                    break;
                }

                // Scans a literal until a class-1 or class-4 character, then checks it against
                // true, false and null with TextUtil.W. More characters are allowed only while
                // fewer than 5 have been read after tokenStart: reading the 'e' of "false" gives 4
                // and continues, while a sixth letter gives 5 and throws.
                case 9:
                {
                    if ((kind & 5) > 0)
                    {
                        string token = CurrentToken();
                        code = 0;
                        if (TextUtil.W(token, "true") || TextUtil.W(token, "false"))
                        {
                            code = 4;
                        }
                        else if (TextUtil.W(token, "null"))
                        {
                            code = 5;
                        }
                        else
                        {
                            throw new ErrorCodeException(10232, "Invalid JSON markup.");
                        }

                        SetValueType(0, code);
                        if (emitEvents && !buildDom && pathStack.TopName().Equals("["))
                        {
                            if (normalizeValues)
                                pathStack.IncrementIndex();
                            LeaveName("");
                        }
                        else
                            EndValue(code);

                        state = 11;
                        position--;
                        tokenStart = position;
                    }
                    else if ((position - tokenStart - 1) < 5)
                    {
                    }
                    else
                    {
                        throw new ErrorCodeException(10232, "Invalid JSON markup.");
                    }

                    break;
                }

                // Matches recordEnd character by character and signals the end of the record on a
                // full match. After that, class-1 characters are ignored. The first other
                // character resets the matcher, marks a new record and is stepped back. The parser
                // then goes to state 12 if it is a closing ')', or to state 14 for the next start
                // delimiter, dropping an empty pathStack.
                case 15:
                {
                    if (delimiterMatch.X() < recordEnd.Length)
                    {
                        if (ch == recordEnd[delimiterMatch.X()])
                        {
                            delimiterMatch.q(ch);
                        }
                        else
                        {
                            throw new ErrorCodeException(10232, "Invalid record end delimiter found.");
                        }

                        if (delimiterMatch.X() == recordEnd.Length)
                        {
                            NotifyEndRecord();
                        }
                    }
                    else if (kind != 1)
                    {
                        delimiterMatch.L();
                        atRecordStart = true;
                        position--;
                        if (inParentheses && ch == ')')
                        {
                            state = 12;
                        }
                        else
                        {
                            state = 14;
                            if (pathStack != null && pathStack.Depth() == 0)
                                pathStack = null;
                        }
                    }

                    break;
                }

                // Trailing content after the document: one ')' closes a leading '(' and class-1
                // characters pass. Anything else throws unless ignoreExtraChars is set.
                case 12:
                {
                    if (inParentheses && ch == ')')
                    {
                        inParentheses = false;
                    }
                    else if (!ignoreExtraChars && kind != 1)
                    {
                        throw new ErrorCodeException(10232, "Unexpected content found after end of JSON document.");
                    }

                    break;
                }
            }

            lastChar = ch;
            // The first pass through state 13 for a record ends it. Format 0 then allows only
            // trailing content (state 12). Formats 1 and 3 stay in 13 to wait for another value.
            // Format 2 ends the record at once only when there is no end delimiter; otherwise it
            // waits for state 15 to match the delimiter.
            if (state == 13)
            {
                if (atRecordStart)
                {
                    if (inputFormat == 1 || inputFormat == 3)
                    {
                        NotifyEndRecord();
                        atRecordStart = false;
                    }
                    else if (inputFormat == 2)
                    {
                        if (recordEnd.Length == 0)
                        {
                            NotifyEndRecord();
                            state = 15;
                        }

                        atRecordStart = false;
                    }
                    else if (inputFormat == 0)
                    {
                        NotifyEndRecord();
                        state = 12;
                    }
                }
                else
                {
                    // Later calls in state 13 consume one character each. In formats 1 and 3, ')'
                    // closes the parentheses, and any other non-class-1 character is stepped back
                    // to start a new value in state 1. In format 2 such a character leads to state
                    // 15.
                    if (inputFormat == 1 || inputFormat == 3)
                    {
                        if (inParentheses && ch == ')')
                        {
                            state = 12;
                            atRecordStart = true;
                        }
                        else if (kind != 1)
                        {
                            position--;
                            state = 1;
                            atRecordStart = true;
                            if (pathStack != null && pathStack.Depth() == 0)
                                pathStack = null;
                        }
                    }
                    else if (inputFormat == 2)
                    {
                        if (kind != 1)
                        {
                            position--;
                            state = 15;
                            atRecordStart = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The end index is exclusive.
        /// </summary>
        private string Slice(StringBuilder source, int start, int end)
        {
            return source.ToString(start, end - start);
        }

        /// <summary>
        /// Linear search in the range from start up to but not including end; returns -1 if the
        /// character is absent.
        /// </summary>
        private int IndexOfChar(char value, StringBuilder source, int start, int end)
        {
            int index = start;
            while (index < end)
            {
                if (value == source[index])
                    return index;
                index++;
            }

            return -1;
        }

        /// <summary>
        /// Copies through copyBuffer in chunks; 250 characters go across as 100, 100 and 50.
        /// </summary>
        private void AppendRange(StringBuilder target, StringBuilder source, int start, int end)
        {
            target.EnsureCapacity(target.Length + (end - start));
            while (start < end)
            {
                int count = Math.Min(end - start, copyBuffer.Length);
                source.CopyTo(start, copyBuffer, 0, count);
                target.Append(copyBuffer, 0, count);
                start += count;
            }
        }

        /// <summary>
        /// With stripQuotes, removes at most one quote from each end, so `"ab"` becomes ab; an
        /// empty range returns "". With unescape, the text between backslashes is copied as is, and
        /// each escape pair is translated. A backslash at the very end is kept, and unknown escapes
        /// keep both characters.
        /// </summary>
        private string DecodeString(StringBuilder source, int start, int end)
        {
            bool hasDigits;
            char escaped;
            byte[] bytes;
            if (stripQuotes)
            {
                if (start < end && source[start] == '"')
                    start++;
                if (start < end && source[end - 1] == '"')
                    end--;
            }

            if ((end - start) < 1)
                return "";
            if (unescape)
            {
                int slash = IndexOfChar('\\', source, start, end);
                if (slash < 0)
                    return Slice(source, start, end);
                StringBuilder result = new StringBuilder();
                for (; slash >= 0; slash = IndexOfChar('\\', source, start, end))
                {
                    if (start < slash)
                        AppendRange(result, source, start, slash);
                    // slash now indexes the escape letter, and start is set to resume after it.
                    slash++;
                    start = slash + 1;
                    if (slash >= end)
                    {
                        result.Append('\\');
                        break;
                    }

                    escaped = source[slash];
                    switch (escaped)
                    {
                        case '\"':
                        case '/':
                        case '\\':
                        {
                            result.Append(escaped);
                            break;
                        }

                        case 'b':
                        {
                            result.Append('\b');
                            break;
                        }

                        case 'f':
                        {
                            result.Append('\f');
                            break;
                        }

                        case 'n':
                        {
                            result.Append('\n');
                            break;
                        }

                        case 'r':
                        {
                            result.Append('\r');
                            break;
                        }

                        case 't':
                        {
                            result.Append('\t');
                            break;
                        }

                        case 'u':
                        {
                            hasDigits = slash + 4 < end;
                            if (hasDigits)
                            {
                                bytes = new byte[2];
                                bytes[0] = (byte)(int.Parse(Slice(source, slash + 1, slash + 3), System.Globalization.NumberStyles.HexNumber) & 255);
                                bytes[1] = (byte)(int.Parse(Slice(source, slash + 3, slash + 5), System.Globalization.NumberStyles.HexNumber) & 255);
                                result.Append((char)(((bytes[0] & 255) << 8) | ((bytes[1]) & 255)));
                                start += 4;
                            }
                            else
                            {
                                result.Append('\\');
                                result.Append(escaped);
                            }

                            break;
                        }

                        default:
                        {
                            result.Append('\\');
                            result.Append(escaped);
                            break;
                        }
                    }
                }

                if (start < end)
                    AppendRange(result, source, start, end);
                return result.ToString();
            }

            return Slice(source, start, end);
        }

        /// <summary>
        /// isNew is true for '{' and '[', and false for ',', which reuses the enclosing container's
        /// kind. The first container creates the "json" root node, or the PathStack with a "json"
        /// entry. An object opens a node for the coming member and goes to state 4. An array opens
        /// an unnamed node for the coming element, plus a "" entry per element when events are off,
        /// and goes to state 5.
        /// </summary>
        private void BeginContainer(bool isNew, int type)
        {
            if (isNew)
            {
                containerStack.Push(type);
            }

            if (buildDom)
            {
                if (domRoot == null)
                {
                    domRoot = new PathNode(domRoot, "json", position - 1);
                    EnterName("json");
                }
            }
            else if (pathStack == null)
            {
                pathStack = new PathStack();
                EnterName("json");
            }

            if (type == 2)
            {
                if (buildDom)
                {
                    domRoot = new PathNode(domRoot, position);
                }

                if (emitEvents)
                {
                    if (isNew)
                    {
                        // A container nested directly in an array counts as one of its elements,
                        // so with normalizeValues the array's index advances before the new entry
                        // is pushed.
                        if (!buildDom && normalizeValues)
                        {
                            if (pathStack.TopName().Equals("["))
                                pathStack.IncrementIndex();
                        }
                        EnterName("{");
                    }
                }

                state = 4;
            }
            else
            {
                if (buildDom)
                {
                    domRoot = new PathNode(domRoot, "", position);
                }

                if (emitEvents)
                {
                    if (isNew)
                    {
                        if (!buildDom && normalizeValues)
                        {
                            if (pathStack.TopName().Equals("["))
                                pathStack.IncrementIndex();
                        }
                        EnterName("[");
                    }
                }
                else
                    EnterName("");
                state = 5;
            }

            // The next token starts right after the opening character or comma.
            tokenStart = position;
        }

        /// <summary>
        /// With a DOM, records the end offset and type code on the node and reports its name. It
        /// then attaches the node to its parent and steps up, while the root, having no parent,
        /// stays. Without a DOM, it tags the top entry with the type and leaves it.
        /// </summary>
        private void EndValue(int type)
        {
            if (buildDom)
            {
                domRoot.ordinal = position;
                domRoot.SetDepth(type);
                NotifyText(domRoot.GetName());
                if (domRoot.Parent() != null)
                {
                    domRoot.Parent().AddChild(domRoot);
                    domRoot = domRoot.Parent();
                }
            }
            else
            {
                pathStack.SetMode(type);
                LeaveName(pathStack.TopName());
            }
        }

        /// <summary>
        /// Excludes the character just read, which is at position - 1.
        /// </summary>
        private string CurrentToken()
        {
            return Slice(buffer, tokenStart, position - 1);
        }

        /// <summary>
        /// Kind 0 reports a value token, raw or decoded depending on parseFlags, and adds it to the
        /// node content. Kind 1 reports skipped text. Kind 2 pushes a key name. The `&gt; 1` test
        /// skips empty tokens, since the token length is position - tokenStart - 1.
        /// </summary>
        private void FlushToken(int kind)
        {
            string token;
            switch (kind)
            {
                case 0:
                {
                    if (position - tokenStart > 1)
                    {
                        token = (parseFlags == 0 ? CurrentToken() : DecodeString(buffer, tokenStart, position - 1));
                        NotifyKey(token);
                        if (domRoot != null)
                        {
                            domRoot.content.AppendText(token);
                            if (ignoreEmptyText && domRoot.content.GetLength() == 0)
                            {
                                domRoot.originalIndex = 0;
                            }
                        }
                    }

                    break;
                }

                case 1:
                {
                    if (position - tokenStart > 1)
                    {
                        NotifyValue(CurrentToken());
                    }

                    break;
                }

                case 2:
                {
                    EnterName(CurrentToken());
                    break;
                }
            }

            tokenStart = position;
        }

        /// <summary>
        /// Without a DOM, tags the top entry with the type code and, when tracking, records the
        /// enclosing name, before the token is flushed.
        /// </summary>
        private void SetValueType(int kind, int type)
        {
            if (!buildDom && kind == 0 && pathStack != null)
            {
                pathStack.SetMode(type);
                if (trackLocation)
                {
                    locationType = type;
                    string top = pathStack.TopName();
                    locationName = (top.Equals("{") || top.Equals("[") ? "" : top);
                }
            }

            FlushToken(kind);
        }

        /// <summary>
        /// With normalizeValues the new entry's index starts at -1 for "[" and 0 otherwise.
        /// Location is tracked only for container entries: type 1 for '[' and 0 for '{', with the
        /// name at Depth() - 2.
        /// </summary>
        private void EnterName(string name)
        {
            if (!buildDom)
            {
                pathStack.Push(name);
                if (normalizeValues)
                    pathStack.SetIndex(name.Equals("[") ? -1 : 0);
                if (trackLocation)
                {
                    if (!name.Equals("{") && !name.Equals("["))
                        return;
                    locationType = name.Equals("[") ? 1 : 0;
                    pathStack.SetMode(locationType);
                    string parent = pathStack.NameAt(pathStack.Depth() - 2);
                    locationName = (parent.Equals("{") || parent.Equals("[") ? "" : parent);
                }
            }

            NotifyStart(name);
        }

        /// <summary>
        /// In event mode an entry is popped only when the name fits it: the same name, "]" over
        /// "[", or "}" over anything except "[". Otherwise it is always popped. With sendOutput the
        /// name is reported only when the stack has entries; without it, it is reported in every
        /// case at the end.
        /// </summary>
        private void LeaveName(string name)
        {
            if (!buildDom && pathStack.Depth() > 0)
            {
                if (emitEvents)
                {
                    if (sendOutput)
                        NotifyText(name);
                    string top = pathStack.TopName();
                    if (top.Equals(name) || (name.Equals("]") && top.Equals("[")) || (name.Equals("}") && !top.Equals("[")))
                    {
                        pathStack.Pop();
                    }
                }
                else
                {
                    if (sendOutput)
                        NotifyText(name);
                    pathStack.Pop();
                }

                if (trackLocation)
                {
                    if (!name.Equals("]") && !name.Equals("}"))
                        return;
                    locationType = name.Equals("]") ? 1 : 0;
                    pathStack.SetMode(locationType);
                    string top = pathStack.TopName();
                    locationName = (top.Equals("[") || top.Equals("{") ? "" : top);
                }
            }

            if (!sendOutput)
                NotifyText(name);
        }

        /// <summary>
        /// parseMode 2 forces JSON-path syntax; otherwise PathWalker.IsSimplePath decides between
        /// the two syntaxes.
        /// </summary>
        private bool IsJsonPath(string path)
        {
            if (parseMode == 2)
                return true;
            return PathWalker.IsSimplePath(path);
        }

        /// <summary>
        /// Each Notify method forwards to one listener callback and does nothing without a
        /// listener; value tokens go to Include.
        /// </summary>
        public void NotifyKey(string text)
        {
            if (listener != null)
            {
                listener.Include(text);
            }
        }

        /// <summary>
        /// Names and closing markers go to Exclude.
        /// </summary>
        public void NotifyText(string text)
        {
            if (listener != null)
            {
                listener.Exclude(text);
            }
        }

        public override void FireError(int code, string description)
        {
            if (listener != null)
            {
                listener.FireError(code, description);
            }
        }

        /// <summary>
        /// Skipped text between tokens goes to OnNameStart.
        /// </summary>
        public void NotifyValue(string text)
        {
            if (listener != null)
            {
                listener.OnNameStart(text);
            }
        }

        /// <summary>
        /// Names pushed by EnterName go to OnNameEnd.
        /// </summary>
        public void NotifyStart(string text)
        {
            if (listener != null)
            {
                listener.OnNameEnd(text);
            }
        }

        /// <summary>
        /// Record boundaries go to OnFlushStart and OnFlushEnd.
        /// </summary>
        public void NotifyBeginRecord()
        {
            if (listener != null)
            {
                listener.OnFlushStart();
            }
        }

        public void NotifyEndRecord()
        {
            if (listener != null)
            {
                listener.OnFlushEnd();
            }
        }

        /// <summary>
        /// Leading '-' characters set negative and leading zeros are skipped. The first other
        /// character fixes index, which steps back one when that character is '.', 'e' or 'E', so
        /// the zero before it is kept. Input of only zeros and '-' returns "0", so "-0" becomes
        /// "0". Otherwise the result is an optional '-' followed by reader.NN(index).
        /// </summary>
        public static string NormalizeNumber(string value)
        {
            StringBuilder result = new StringBuilder();
            DistinguishedNameReader reader = new DistinguishedNameReader();
            reader.W(value);
            reader.v();
            if (reader.X() == 0)
            {
                return reader.G();
            }

            bool negative = false, allZero = true;
            int index = 0;
            while (index < reader.X() && allZero)
            {
                char digit = reader.NX(index);
                if (digit == '-')
                {
                    negative = true;
                }
                else if (digit != '0')
                {
                    allZero = false;
                    if (digit == '.' || digit == 'e' || digit == 'E')
                        index--;
                    if (index < 0)
                        index = 0;
                    break;
                }

                index++;
            }

            if (allZero)
            {
                result.Append("0");
                return result.ToString();
            }

            if (negative)
                result.Append('-');
            result.Append(reader.NN(index));
            return result.ToString();
        }

        public static string EscapeJsonString(string value, bool escapeHigh, bool escapeSlash)
        {
            StringBuilder result = new StringBuilder();
            string hex = "0123456789ABCDEF";
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                if (c == '"' || c == '\\' || (escapeSlash && c == '/'))
                    result.Append('\\');
                if (c == '\b')
                {
                    result.Append("\\b");
                }
                else if (c == '\f')
                {
                    result.Append("\\f");
                }
                else if (c == '\n')
                {
                    result.Append("\\n");
                }
                else if (c == '\r')
                {
                    result.Append("\\r");
                }
                else if (c == '\t')
                {
                    result.Append("\\t");
                }
                else if ((c < 32) || (escapeHigh && (c > 126) && (c < 255)))
                {
                    result.Append("\\u00");
                    result.Append(hex[(c & 255) >> 4]);
                    result.Append(hex[c & 15]);
                }
                else
                    result.Append(c);
            }

            return result.ToString();
        }
    }
}
