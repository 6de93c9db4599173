/*
 * Tokenizes XML pushed in as text chunks. Each AppendText or AppendChars call adds the chunk to
 * textBuffer, and Scan, a character-level state machine, runs from the saved position to the new
 * end. A token can therefore span chunks: the scanner returns mid-token and resumes on the next
 * call, because state and all the offset fields persist between calls. As each token completes,
 * handlers such as FlushText, StartElement, EndElement and HandleComment report it to an optional
 * IFileEvents sink. When buildDom is set they also grow an XmlNode tree, which SelectNode and
 * TrySelect walk with slash-separated paths; with checkStructure set, open elements and namespace
 * scopes are tracked so mismatched tags and unknown prefixes raise ErrorCodeException. CloseInput
 * flushes pending text and resets everything for the next document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Asn1Codec
{
    /// <summary>
    /// Parse offsets, the buffer and the DOM cursor are instance fields shared by the scanner and
    /// every handler, so an instance tokenizes one input stream at a time and must be reset through
    /// CloseInput before the next one.
    /// </summary>
    internal sealed class XmlTokenizer : SecurityProviderBase
    {
        /// <summary>
        /// Group 1 captures a pseudo-attribute name and group 2 an optional opening quote, which
        /// the trailing backreference matches again. Group 3 captures the value: the text up to the
        /// matching quote, or a run of word characters when the value is unquoted.
        /// HandleXmlDeclaration reads only groups 1 and 3, so version="1.0" yields the name version
        /// and the value 1.0.
        /// </summary>
        private static PatternMatcher declarationPattern = new PatternMatcher("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");

        /// <summary>
        /// Holds one byte per UTF-16 code unit, and each byte is a set of flag bits: 1 marks
        /// whitespace, 2 a character that may start a name, and 4 one that may continue a name. The
        /// table is shared by every instance; an instance that needs different flags works on a
        /// private copy (see EnsureOwnCharClasses).
        /// </summary>
        public static byte[] charClassTable = new byte[65536];

        /// <summary>
        /// Flags are ORed in, so a character can carry several of them. Every name-start character
        /// also gets bit 4, which lets the name loops test NameCharFlag alone for the whole name,
        /// while the start test in StateTagOpen checks bit 2 only on the first character.
        /// </summary>
        static XmlTokenizer()
        {
            // The whitespace characters get only bit 1, so they end names and attribute values.
            charClassTable[(int)(' ')] |= (byte)1;
            charClassTable[(int)('\t')] |= (byte)1;
            charClassTable[(int)('\n')] |= (byte)1;
            charClassTable[(int)('\r')] |= (byte)1;
            charClassTable[(int)('\f')] |= (byte)1;
            // Colon counts as a name character, so a qualified name such as a:b scans as one
            // token; ParseElementName and GetLocalName split it later.
            charClassTable[(int)(':')] |= (byte)(2 | 4);
            charClassTable[(int)('_')] |= (byte)(2 | 4);
            // Letters get both bits, so they may open and continue a name.
            for (int i = (int)'A'; i <= (int)'Z'; i++) charClassTable[i] |= 2 | 4;
            for (int i = (int)'a'; i <= (int)'z'; i++) charClassTable[i] |= 2 | 4;
            // Further code-point ranges, given here as decimal bounds, receive the same two bits
            // as letters.
            for (int i = 192; i <= 214; i++) charClassTable[i] |= 2 | 4;
            for (int i = 216; i <= 246; i++) charClassTable[i] |= 2 | 4;
            for (int i = 248; i <= 767; i++) charClassTable[i] |= 2 | 4;
            for (int i = 880; i <= 893; i++) charClassTable[i] |= 2 | 4;
            for (int i = 895; i <= 8191; i++) charClassTable[i] |= 2 | 4;
            for (int i = 8204; i <= 8205; i++) charClassTable[i] |= 2 | 4;
            for (int i = 8304; i <= 8591; i++) charClassTable[i] |= 2 | 4;
            for (int i = 11264; i <= 12271; i++) charClassTable[i] |= 2 | 4;
            for (int i = 12289; i <= 55295; i++) charClassTable[i] |= 2 | 4;
            for (int i = 63744; i <= 64975; i++) charClassTable[i] |= 2 | 4;
            for (int i = 65008; i <= 65533; i++) charClassTable[i] |= 2 | 4;
            // Characters from here on get bit 4 only: they may appear after the first character of
            // a name but not start it. For example, 1a fails the start test, while a1 is accepted.
            charClassTable[(int)('-')] |= (byte)4;
            charClassTable[(int)('.')] |= (byte)4;
            charClassTable[183] |= (byte)4;
            // Digits are continuation-only by default; SetAllowLeadingDigit adds bit 2 to them in
            // an instance copy.
            for (int i = (int)'0'; i <= (int)'9'; i++) charClassTable[i] |= (byte)4;
            for (int i = 768; i <= 879; i++) charClassTable[i] |= (byte)4;
            for (int i = 8255; i <= 8256; i++) charClassTable[i] |= (byte)4;
        }

        /// <summary>
        /// Starts out pointing at the shared table. EnsureOwnCharClasses swaps in a private copy
        /// before any change, so flag edits never reach other instances.
        /// </summary>
        private byte[] charClasses = charClassTable;

        /// <summary>
        /// Holds one of the State constants. It survives between Parse calls, which is what lets a
        /// token span appended chunks; 0 is StateText.
        /// </summary>
        private int state = 0;

        /// <summary>
        /// Bit values matching the entries of charClassTable.
        /// </summary>
        private const int WhitespaceFlag = 1;
        private const int NameStartFlag = 2;
        private const int NameCharFlag = 4;

        /// <summary>
        /// States of the Scan machine. StateIdle follows a completed markup token and skips
        /// whitespace before the next text. The Entity states remember which value or text state to
        /// return to once the entity name ends.
        /// </summary>
        private const int StateText = 0;
        private const int StateTagName = 1;
        private const int StateTagOpen = 2;
        private const int StateInTag = 3;
        private const int StateAttributeName = 4;
        private const int StateAfterAttributeName = 5;
        private const int StateBeforeAttributeValue = 6;
        private const int StateUnquotedValue = 7;
        private const int StateIdle = 8;
        private const int StateSingleQuotedValue = 11;
        private const int StateDoubleQuotedValue = 12;
        private const int StateEndTagName = 13;
        private const int StateTextEntity = 14;
        private const int StateUnquotedEntity = 15;
        private const int StateSingleQuotedEntity = 16;
        private const int StateDoubleQuotedEntity = 17;
        private const int StateEndTagTail = 18;
        private const int StateCommentStart = 19;
        private const int StateComment = 20;
        private const int StateProcessingInstruction = 21;
        private const int StateMarkupDeclaration = 22;
        private const int StateDocType = 23;
        private const int StateCData = 24;
        private const int StateMarkedSection = 25;
        private const int StateDocTypeSingleQuote = 26;
        private const int StateDocTypeDoubleQuote = 27;
        private const int StateDocTypeSubset = 28;
        private const int StateEndTagSpace = 29;
        private const int StateCommentDash = 30;
        private const int StateCommentDashDash = 31;

        /// <summary>
        /// Bits of prefixOptions. When a bit is set, an unresolvable prefix is reported through
        /// FireError and given an empty namespace; when it is clear, an ErrorCodeException is
        /// thrown.
        /// </summary>
        private const int IgnoreBadAttributePrefixesFlag = 1;
        private const int IgnoreBadElementPrefixesFlag = 2;

        /// <summary>
        /// Modes for FlushText. Content reports the whole pending span as text, and Whitespace
        /// reports it as whitespace. Trimmed reports the text and its trailing whitespace
        /// separately. Line reports the trimmed text and keeps the trailing whitespace pending.
        /// </summary>
        private const int FlushContent = 0;
        private const int FlushWhitespace = 1;
        private const int FlushTrimmed = 2;
        private const int FlushLine = 3;

        /// <summary>
        /// Codes carried by ErrorCodeException and by FireError.
        /// </summary>
        private const int ErrorUnbalancedTag = 201;
        private const int ErrorUnknownElementPrefix = 202;
        private const int ErrorUnknownAttributePrefix = 203;
        private const int ErrorInvalidXml = 204;
        private const int ErrorInvalidEndState = 205;
        private const int ErrorUnbalancedDocument = 206;
        private const int ErrorInvalidXPath = 207;
        private const int ErrorDomUnavailable = 210;

        /// <summary>
        /// Recreated by Reset. Its H method receives the buffer and a start and end offset, and its
        /// result becomes the element, attribute or end-tag name.
        /// </summary>
        private NameTable nameTable = null;

        /// <summary>
        /// Set by EndElementName. StartElement reads it, and so does EndElement for self-closing
        /// tags, whose name is not rescanned.
        /// </summary>
        private String elementName = null;

        private String attributeName = null;

        /// <summary>
        /// Holds the input not yet discarded by CompactBuffer. Every int offset field below is an
        /// index into this builder, so any removal from its front must rebase them all.
        /// </summary>
        protected internal StringBuilder textBuffer = null;

        /// <summary>
        /// Enables the openElements list, the namespace scopes and elementStack, and makes
        /// IsLenient false unless allowReservedCharacters is set.
        /// </summary>
        private bool checkStructure = false;

        private bool buildDom = false;

        /// <summary>
        /// When true, all appended input is kept, so the node spans used by GetCurrentNodeValue
        /// stay valid. When false, CompactBuffer drops consumed text before each append and
        /// GetCurrentNodeValue returns an empty string.
        /// </summary>
        private bool cacheContent = true;

        /// <summary>
        /// Used only when IsLenient is false: a '&lt;' that does not begin a tag then throws
        /// instead of being kept as text.
        /// </summary>
        private bool validateLessThanSign = true;

        /// <summary>
        /// Makes IsLenient true even when checkStructure is set, which suppresses the strict
        /// character checks.
        /// </summary>
        private bool allowReservedCharacters = false;

        /// <summary>
        /// Changes how StateCommentDashDash treats a character after "--": another '-' or
        /// whitespace is accepted instead of causing an error.
        /// </summary>
        private bool htmlComments = false;

        /// <summary>
        /// Under checkStructure, receives each start tag's qualified name. EndElement compares the
        /// end tag's name against it and throws on a mismatch.
        /// </summary>
        protected internal ObjectList openElements = null;

        private NamespaceScope namespaceScope = null;

        /// <summary>
        /// Namespace declarations collected for the element being parsed. These are handed to the
        /// XmlNode constructor, and TrySelect replaces the list with the selected node's.
        /// </summary>
        protected internal ObjectList namespaceList = null;

        /// <summary>
        /// When true, each declaration from DeclareNamespace or an xmlns attribute is also appended
        /// to namespaceList.
        /// </summary>
        private bool keepNamespaceDeclarations = true;

        /// <summary>
        /// Set by TrySelect on a successful selection and cleared by CloseInput.
        /// </summary>
        private String currentXPath = "";

        /// <summary>
        /// When true, TrySelect stores the selected node's own GetPath() rather than the path text
        /// it was given.
        /// </summary>
        private bool resolveXPathOnSet = true;

        /// <summary>
        /// Attributes of the tag being scanned. A fresh list is created at each '&lt;' unless
        /// declareAttributes is set. TrySelect points this field at the selected node's attributes.
        /// </summary>
        protected internal ObjectList attributes = null;

        protected internal XmlNode rootNode = null;

        protected internal XmlNode currentNode = null;

        /// <summary>
        /// Together with lastSelectedPath this caches the last SelectNode result, which is reused
        /// only for an identical absolute path. Both append methods clear the path, because new
        /// input can change the tree.
        /// </summary>
        private XmlNode lastSelectedNode = null;

        private String lastSelectedPath = null;

        /// <summary>
        /// Both bits are set by default, so unknown prefixes are tolerated unless a caller turns
        /// this off.
        /// </summary>
        private int prefixOptions = IgnoreBadAttributePrefixesFlag | IgnoreBadElementPrefixesFlag;

        /// <summary>
        /// When true, StateText flushes text at every newline using FlushLine, so text events
        /// arrive line by line.
        /// </summary>
        private bool splitAtLineBreaks = true;

        /// <summary>
        /// Set by StartElement when TextUtil.W matches a six-character name against "SCRIPT". While
        /// it is set, a '&lt;' followed by anything but an end tag is treated as text; EndElement
        /// clears it on the matching end tag.
        /// </summary>
        private bool insideScript = false;

        /// <summary>
        /// Keeps whitespace that StateIdle would otherwise report as a separate event at the head
        /// of the following text. It also makes EndElement store whitespace-only content as node
        /// text.
        /// </summary>
        private bool preserveWhitespace = false;

        private bool errorOnEmptyAttr = false;

        /// <summary>
        /// Index in textBuffer of the next character Scan will read. Scan returns only when
        /// position equals the end it was given, so between calls position sits at the end of the
        /// buffer.
        /// </summary>
        private int position = 0;

        /// <summary>
        /// rawStart and rawEnd bound the raw text of the latest token. Handlers set rawStart to
        /// rawEnd once a token is reported, GetTokenValue returns the span, and CompactBuffer may
        /// discard everything before rawStart.
        /// </summary>
        private int rawStart = 0;

        private int rawEnd = 0;

        /// <summary>
        /// Total number of characters CompactBuffer has removed from the front. Adding it to a
        /// buffer index gives the offset in the whole input.
        /// </summary>
        private int bufferOffset = 0;

        /// <summary>
        /// textStart and textEnd bound the pending character data; FlushText reports the span when
        /// it is non-empty and then marks it consumed.
        /// </summary>
        private int textStart = 0;

        private int textEnd = 0;

        /// <summary>
        /// Accumulates an attribute value made of raw pieces and expanded entities, once
        /// valueHasEntities is set.
        /// </summary>
        private TextBuffer valueBuffer = new TextBuffer();

        /// <summary>
        /// valueStart and valueEnd are reused for tag names, attribute names and values, comment
        /// text, processing-instruction text, doctype text and marked-section keywords, whichever
        /// token is current.
        /// </summary>
        private int valueStart = 0;

        private int valueEnd = 0;

        /// <summary>
        /// When set, GetStateCode returns valueBuffer plus the raw tail after the last entity,
        /// instead of the raw span alone. EndAttribute clears it.
        /// </summary>
        private bool valueHasEntities = false;

        /// <summary>
        /// entityStart and entityEnd bound the entity name between the '&amp;' and its terminating
        /// character.
        /// </summary>
        private int entityStart = 0;

        private int entityEnd = 0;

        /// <summary>
        /// Buffer index of the '&lt;' of the most recent tag, taken as position - 2 when the
        /// character after '&lt;' is read.
        /// </summary>
        private int elementOffset = 0;

        /// <summary>
        /// Stays null unless the constructor's sink implements IFileEvents. Every Raise method and
        /// FireError do nothing while it is null.
        /// </summary>
        private IFileEvents events = null;

        /// <summary>
        /// When true, Parse calls ThrowAndClearErrors after scanning each chunk.
        /// </summary>
        private bool checkPendingException = true;

        private bool allowLeadingDigit = false;

        /// <summary>
        /// When true, '&amp;' in character data and in quoted attribute values is kept as a literal
        /// character; an unquoted value still enters the entity state.
        /// </summary>
        private bool treatEntityAsText = false;

        /// <summary>
        /// When false, the paths that do not build an ElementInfo through GetElementInfo report
        /// names without their prefix, using GetLocalName.
        /// </summary>
        private bool qualifiedNames = true;

        /// <summary>
        /// When true, ExpandEntity skips RaiseEntityReference, so the sink cannot rewrite
        /// expansions.
        /// </summary>
        private bool disableEntityEvents = false;

        /// <summary>
        /// When true, attributes go to RaiseAttributeDeclared instead of the attributes list. The
        /// list is then neither replaced at '&lt;' nor cleared after an XML declaration.
        /// </summary>
        private bool declareAttributes = false;

        /// <summary>
        /// A value of 1 makes ExpandEntity resolve predefined and numeric references even when no
        /// DOM is built.
        /// </summary>
        private int stringProcessingOptions = 0;

        /// <summary>
        /// Receives the encoding pseudo-attribute found by HandleXmlDeclaration.
        /// </summary>
        private String declaredEncoding = "";

        /// <summary>
        /// Under checkStructure, holds the ElementInfo of each open start tag. GetElementInfo pops
        /// the top entry to reuse its namespace resolution at the end tag, and DeclareNamespace
        /// patches the entries.
        /// </summary>
        private Stack<ElementInfo> elementStack = new Stack<ElementInfo>();

        /// <summary>
        /// The sink is kept only if it implements IFileEvents; any other object leaves events null
        /// and suppresses all events. Initialize must run before any parsing because it creates the
        /// collections that Reset clears.
        /// </summary>
        public XmlTokenizer(Object eventSink, Object owner)
            : base(owner)
        {
            if (eventSink is IFileEvents)
                events = (IFileEvents)eventSink;
            Initialize();
        }

        /// <summary>
        /// Drops the references to the parse structures and the DOM before the base class releases
        /// its own resources.
        /// </summary>
        public override void ReleaseResources(bool disposing)
        {
            openElements = null;
            namespaceScope = null;
            attributes = null;
            namespaceList = null;
            nameTable = null;
            rootNode = null;
            currentNode = null;
            textBuffer = null;
            base.ReleaseResources(disposing);
        }

        /// <summary>
        /// Each setting name is tested in turn. When config.a() is true the current value is
        /// returned as text; otherwise it is assigned from config.M(), config.N() or config.Y(),
        /// and an empty string is returned. XContents, RawText and CurrentElementOffset respond
        /// only when config.a() is true, and HasXPath only when it is false; in the other case
        /// these names fall through to the remaining tests and finally to base.ApplyConfig.
        /// </summary>
        protected internal override string ApplyConfig(ConfigReader config)
        {
            if (config.Y("IgnoreBadAttributePrefixes"))
            {
                if (config.a())
                    return "" + GetIgnoreBadAttributePrefixes();

                SetIgnoreBadAttributePrefixes(config.M());
            }
            else if (config.Y("IgnoreBadElementPrefixes"))
            {
                if (config.a())
                    return "" + GetIgnoreBadElementPrefixes();
                SetIgnoreBadElementPrefixes(config.M());
            }
            else if (config.Y("CacheContent"))
            {
                // CacheContent is backed by cacheContent through GetEmitContent and
                // SetEmitContent.
                if (config.a())
                    return "" + GetEmitContent();
                SetEmitContent(config.M());
            }
            else if (config.Y("DisableEvalEntityEvent"))
            {
                // DisableEvalEntityEvent is backed by disableEntityEvents, which HasPendingState
                // returns.
                if (config.a())
                    return "" + HasPendingState();
                SetEntityEventsDisabled(config.M());
            }
            else if (config.Y("HTMLComments"))
            {
                if (config.a())
                    return "" + htmlComments;
                htmlComments = config.M();
            }
            else if (config.Y("ResolveXPathOnSet"))
            {
                if (config.a())
                    return "" + resolveXPathOnSet;
                resolveXPathOnSet = config.M();
            }
            else if (config.Y("CustomNamespace"))
            {
                if (config.a())
                    return "";
                // The value goes to DeclareNamespace, which expects prefix and URI joined by the
                // first colon.
                DeclareNamespace(config.N());
            }
            else if (config.Y("PreserveWhitespace"))
            {
                if (config.a())
                    return "" + preserveWhitespace;
                preserveWhitespace = config.M();
            }
            else if (config.Y("ErrorOnEmptyAttr"))
            {
                if (config.a())
                    return "" + errorOnEmptyAttr;
                errorOnEmptyAttr = config.M();
            }
            else if (config.Y("HasXPath") && !config.a())
                return "" + ContainsPath(config.N());
            else if (config.Y("CheckPendingException"))
            {
                if (config.a())
                    return "" + checkPendingException;
                checkPendingException = config.M();
            }
            else if (config.Y("AllowLeadingDigit"))
            {
                if (config.a())
                    return "" + GetAllowLeadingDigit();
                SetAllowLeadingDigit(config.M());
            }
            else if (config.Y("XContents") && config.a())
                return GetCurrentNodeValue();
            else if (config.Y("RawText") && config.a())
                return GetTokenValue();
            else if (config.Y("StringProcessingOptions"))
            {
                // StringProcessingOptions is backed by stringProcessingOptions through
                // GetEntityMode and SetEntityMode.
                if (config.a())
                    return "" + GetEntityMode();
                SetEntityMode(config.Y());
            }
            else if (config.Y("CurrentElementOffset") && config.a())
            {
                // Without caching, the buffer front has been trimmed, so bufferOffset is added to
                // make the offset absolute. For example, after 100 compacted characters a '<' at
                // buffer index 5 reports 105.
                if (!cacheContent)
                    return "" + (bufferOffset + elementOffset);

                return "" + elementOffset;
            }
            else if (config.Y("ValidateLessThanSign"))
            {
                if (config.a())
                    return "" + validateLessThanSign;
                validateLessThanSign = config.M();
            }
            else if (config.Y("AllowReservedCharacters"))
            {
                if (config.a())
                    return allowReservedCharacters ? "True" : "False";
                allowReservedCharacters = config.M();
            }
            else if (config.Y("TreatEntityAsText"))
            {
                // TreatEntityAsText is read through IsRunningOnMono, which returns
                // treatEntityAsText.
                if (config.a())
                    return "" + IsRunningOnMono();
                SetTreatEntityAsText(config.M());
            }
            else
                return base.ApplyConfig(config);

            return "";
        }

        /// <summary>
        /// Returns the treatEntityAsText flag.
        /// </summary>
        protected internal bool IsRunningOnMono()
        {
            return this.treatEntityAsText;
        }

        protected internal void SetTreatEntityAsText(bool value)
        {
            this.treatEntityAsText = value;
        }

        /// <summary>
        /// Returns the disableEntityEvents flag.
        /// </summary>
        protected internal bool HasPendingState()
        {
            return this.disableEntityEvents;
        }

        protected internal void SetEntityEventsDisabled(bool value)
        {
            this.disableEntityEvents = value;
        }

        /// <summary>
        /// Returns stringProcessingOptions; ExpandEntity resolves references when it is 1.
        /// </summary>
        protected internal int GetEntityMode()
        {
            return this.stringProcessingOptions;
        }

        protected internal void SetEntityMode(int value)
        {
            this.stringProcessingOptions = value;
        }

        /// <summary>
        /// A value without a colon does nothing. Otherwise the index of the first colon is passed
        /// to TextUtil.l and TextUtil.X to obtain the prefix and the URI.
        /// </summary>
        public void DeclareNamespace(string value)
        {
            int index = value.IndexOf(":", StringComparison.Ordinal);
            if (index > -1)
            {
                string prefix = TextUtil.l(value, 0, index);
                string uri = TextUtil.X(value, index + 1);
                NamespaceDeclaration declaration = new NamespaceDeclaration(uri, prefix);
                if (keepNamespaceDeclarations)
                    namespaceList.Add(declaration);

                // While elements are open, each stacked ElementInfo whose K equals the prefix and
                // whose i is empty gets i set to the URI. With no open element, the declaration
                // goes to namespaceScope.R instead.
                int count = elementStack.Count;
                if (count > 0)
                {
                    IEnumerator enumerator = elementStack.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        ElementInfo info = (ElementInfo)enumerator.Current;
                        if (info.K.Equals(prefix) && info.i.Equals(""))
                            info.i = uri;
                    }
                }
                else
                    namespaceScope.R(declaration);
            }
        }

        public void SetIgnoreBadAttributePrefixes(bool value)
        {
            // Sets or clears only its own bit, leaving the element-prefix bit unchanged.
            prefixOptions = value ? prefixOptions | IgnoreBadAttributePrefixesFlag : prefixOptions & ~IgnoreBadAttributePrefixesFlag;
        }

        public bool GetIgnoreBadAttributePrefixes()
        {
            return (prefixOptions & IgnoreBadAttributePrefixesFlag) != 0;
        }

        public void SetIgnoreBadElementPrefixes(bool value)
        {
            prefixOptions = value ? prefixOptions | IgnoreBadElementPrefixesFlag : prefixOptions & ~IgnoreBadElementPrefixesFlag;
        }

        public bool GetIgnoreBadElementPrefixes()
        {
            return (prefixOptions & IgnoreBadElementPrefixesFlag) != 0;
        }

        /// <summary>
        /// Returns the raw text of the latest token. Its offsets are buffer-relative, so the result
        /// reflects the buffer as it stands after any compaction.
        /// </summary>
        public string GetTokenValue()
        {
            return textBuffer.ToString(rawStart, rawEnd - rawStart);
        }

        /// <summary>
        /// Returns the pending character data between textStart and textEnd; FlushText and
        /// HandleMarkedSection take their text from here.
        /// </summary>
        public string IsWindowsPlatform()
        {
            return textBuffer.ToString(textStart, textEnd - textStart);
        }

        /// <summary>
        /// Returns the raw value span without entity expansion; comments, doctypes, namespace URIs
        /// and marked-section keywords use it.
        /// </summary>
        public string GetMarkupValue()
        {
            return textBuffer.ToString(valueStart, valueEnd - valueStart);
        }

        /// <summary>
        /// Builds an attribute value. If entities occurred, valueBuffer already holds the raw text
        /// before each entity plus its expansion, and the raw tail after the last entity is
        /// appended here. For x&amp;amp;y in quotes, "x" and the expansion are buffered at the ';',
        /// the tail "y" is added at the closing quote, and the result is x&amp;y when references
        /// are resolved.
        /// </summary>
        public string GetStateCode()
        {
            if (valueHasEntities)
            {
                if (valueStart < valueEnd)
                    valueBuffer.AppendText(textBuffer.ToString(valueStart, valueEnd - valueStart));

                return valueBuffer.ToText();
            }

            // An empty or inverted span, as for a valueless attribute, gives an empty string.
            if (valueEnd <= valueStart)
                return "";

            return textBuffer.ToString(valueStart, valueEnd - valueStart);
        }

        public String GetRangeText(int start, int end)
        {
            return textBuffer.ToString(start, end - start);
        }

        /// <summary>
        /// Creates the collections once; Reset then clears them and zeroes every offset.
        /// </summary>
        private void Initialize()
        {
            openElements = new ObjectList();
            namespaceScope = new NamespaceScope();
            attributes = new ObjectList();
            namespaceList = new ObjectList();
            Reset();
        }

        /// <summary>
        /// Returns the scanner to StateText at offset 0. A new textBuffer and nameTable are
        /// created, so any buffered input is discarded.
        /// </summary>
        private void Reset()
        {
            state = 0;
            insideScript = false;
            elementName = "";
            attributeName = "";
            position = 0;
            elementOffset = 0;
            rawStart = 0;
            rawEnd = 0;
            bufferOffset = 0;
            textStart = 0;
            textEnd = 0;
            valueStart = 0;
            valueEnd = 0;
            entityStart = 0;
            entityEnd = 0;
            openElements.Clear();
            namespaceScope.R();
            rootNode = null;
            currentNode = null;
            attributes.Clear();
            namespaceList.Clear();
            nameTable = new NameTable();
            textBuffer = new StringBuilder();
            SetStateMessage("utf-8");
        }

        /// <summary>
        /// Feeds the string straight into AppendText, so it is parsed as input.
        /// </summary>
        public void ApplyConfigString(string text)
        {
            AppendText(text);
        }

        /// <summary>
        /// Same as CloseInput.
        /// </summary>
        public void Close()
        {
            CloseInput();
        }

        public void SetEmitContent(bool value)
        {
            cacheContent = value;
        }

        public bool GetEmitContent()
        {
            return cacheContent;
        }

        public ObjectList GetAttributes()
        {
            return attributes;
        }

        internal void AddAttribute(String name, String namespaceUri, String prefix, String value)
        {
            attributes.Add(new PrefixedAttribute(name, namespaceUri, prefix, value));
        }

        public bool GetAllowLeadingDigit()
        {
            return allowLeadingDigit;
        }

        /// <summary>
        /// Copies the shared table first, so only this instance lets digits 0 to 9 (char codes 48
        /// to 57) start a name.
        /// </summary>
        public void SetAllowLeadingDigit(bool value)
        {
            if (value)
            {
                EnsureOwnCharClasses();

                for (int i = 48; i < 58; i++)
                    charClasses[i] |= (byte)2;
            }

            allowLeadingDigit = value;
        }

        /// <summary>
        /// A DOM requires both namespace resolution and the full buffer, since node spans index it,
        /// so enabling it forces checkStructure and cacheContent. Disabling it turns off caching
        /// but leaves checkStructure as it was.
        /// </summary>
        public void SetBuildDom(bool value)
        {
            buildDom = value;
            if (value)
            {
                checkStructure = true;
                cacheContent = true;
            }
            else
                cacheContent = false;
        }

        /// <summary>
        /// Clears the selection cache, compacts the buffer before appending when caching is off,
        /// and then scans. Scan always leaves position at the old buffer end, so position + length
        /// is the new end.
        /// </summary>
        public void AppendText(String text)
        {
            lastSelectedPath = "";
            // When caching, nothing is discarded, so offsets recorded in DOM nodes stay valid.
            if (cacheContent)
            {
                textBuffer.Append(text);
            }
            else
            {
                CompactBuffer();
                textBuffer.Append(text);
            }

            int length = text.Length;
            Parse(position + length);
        }

        /// <summary>
        /// Ignores a null array or a negative offset, and clips count so it does not run past the
        /// array. For example, with a length of 10, offset 8 and count 5, only 2 characters are
        /// taken.
        /// </summary>
        public void AppendChars(char[] chars, int offset, int count)
        {
            if (chars == null || offset < 0)
                return;

            lastSelectedPath = "";
            if (offset + count > chars.Length)
                count = chars.Length - offset;

            if (cacheContent)
            {
                textBuffer.Append(chars, offset, count);
            }
            else
            {
                CompactBuffer();
                textBuffer.Append(chars, offset, count);
            }

            lastSelectedPath = "";
            Parse(position + count);
        }

        /// <summary>
        /// With no pending text and the scanner outside markup, everything from textStart to
        /// position counts as trailing text and is flushed as content. Reset then discards the
        /// buffer, and the selection state is cleared so the instance can take a new document.
        /// </summary>
        public void CloseInput()
        {
            if (!(textStart < textEnd || (state != StateIdle && state != StateText && state != StateTextEntity)))
                textEnd = position;

            FlushText(FlushContent);
            Reset();
            currentXPath = "";
            lastSelectedPath = "";
            lastSelectedNode = null;
            RecordException((Exception)null);
        }

        /// <summary>
        /// Ends a document without resetting. Trailing text is flushed in trimmed form, so trailing
        /// whitespace becomes its own event. The checks then run in order: elements still open
        /// under checkStructure, no DOM node when one is required, and input that ended inside
        /// markup, for example mid-tag or mid-comment.
        /// </summary>
        internal void ValidateEndState(bool requireDom)
        {
            rawEnd = position;
            if (!(textStart < textEnd || (state != StateIdle && state != StateText && state != StateTextEntity)))
                textEnd = position;

            FlushText(FlushTrimmed);
            if (checkStructure && openElements.Y() > 0)
                throw new ErrorCodeException(ErrorUnbalancedDocument, "Document contains unbalanced elements.");

            if (buildDom && requireDom && currentNode == null)
                throw new ErrorCodeException(ErrorDomUnavailable, "DOM tree unavailable: no XML markup was found in input text.");

            if (state != StateText && state != StateIdle)
                throw new ErrorCodeException(ErrorInvalidEndState, "Invalid end state for parser.");
        }

        /// <summary>
        /// A node's depth and position hold the buffer offsets of its span, and EndElement sets
        /// position to the '&lt;' of the end tag. The text is returned only when content is cached,
        /// since compaction would make those offsets meaningless.
        /// </summary>
        public String GetCurrentNodeValue()
        {
            if (currentNode != null && cacheContent)
                return GetSpanText(currentNode.depth, currentNode.position);

            return "";
        }

        public String GetSpanText(int start, int end)
        {
            return textBuffer.ToString(start, end - start);
        }

        /// <summary>
        /// Returns 0 when there is no current node, otherwise the current node's child count.
        /// </summary>
        public int GetCurrentNodeIndex()
        {
            if (currentNode == null)
                return 0;

            return currentNode.GetChildCount();
        }

        public String GetCurrentNodeContent()
        {
            if (currentNode == null)
                return "";

            return currentNode.innerText.ToString();
        }

        /// <summary>
        /// Returns false for an empty path, for ".", or when no DOM exists; otherwise it tests
        /// SelectNode's result without moving currentNode.
        /// </summary>
        public bool ContainsPath(String path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
                return false;

            if (rootNode == null)
                return false;

            return SelectNode(path) != null;
        }

        /// <summary>
        /// An identical absolute path returns the cached node, which may be null for a miss. A
        /// leading slash is removed and the search starts at rootNode; a relative path starts at
        /// currentNode, or at rootNode when there is none. If splitter.d() is false, the starting
        /// node itself is returned.
        /// </summary>
        public XmlNode SelectNode(String path)
        {
            if (path.Equals(lastSelectedPath) && lastSelectedPath.StartsWith("/", StringComparison.Ordinal))
                return lastSelectedNode;
            lastSelectedPath = path;
            bool absolute = false;
            if (path.StartsWith("/", StringComparison.Ordinal))
            {
                absolute = true;
                path = TextUtil.X(path, 1);
            }

            XmlNode node = null;
            if (!absolute && currentNode != null)
                node = currentNode;
            else
                node = rootNode;

            PathSplitter splitter = new PathSplitter(path, "/");
            if (splitter.d() && node != null)
                node = node.SelectNodes(splitter, absolute);

            // Misses are cached as null too, so a repeated absolute path that found nothing is not
            // searched again until the cache is cleared.
            lastSelectedNode = node;

            return node;
        }

        /// <summary>
        /// An empty path or "." is accepted without checking. Any other path must select a node,
        /// and because TrySelect is used, a successful check also moves currentNode.
        /// </summary>
        public void ValidateXPath(String path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
                return;

            if (TrySelect(path) == false)
                throw new ErrorCodeException(ErrorInvalidXPath, "Invalid XPath.");
        }

        /// <summary>
        /// Unlike ContainsPath, this throws when no DOM has been built. On success the current
        /// node, its attributes and its namespace list replace the parser's own, so GetAttributes
        /// and GetCurrentNodeContent then describe the selected element.
        /// </summary>
        public bool TrySelect(String path)
        {
            if (path == null || path.Equals("") || path.Equals("."))
                return false;

            if (rootNode == null)
                throw new ErrorCodeException(ErrorDomUnavailable, "DOM tree unavailable (set BuildDOM to true and reparse).");

            XmlNode node = SelectNode(path);
            if (node != null)
            {
                currentNode = node;
                attributes = currentNode.attributes;
                namespaceList = currentNode.namespaces;
                if (resolveXPathOnSet)
                {
                    path = node.GetPath();
                }
                currentXPath = path;
            }
            return node != null;
        }

        /// <summary>
        /// Strict checks apply only when structure checking is on and reserved characters are not
        /// allowed.
        /// </summary>
        private bool IsLenient()
        {
            return checkStructure == false || allowReservedCharacters == true;
        }

        /// <summary>
        /// Reports an expanded entity as text and adds it to the open node's innerText, then marks
        /// the raw and text spans consumed. An empty expansion reports nothing and leaves the spans
        /// unchanged.
        /// </summary>
        private void EmitEntityText(String text)
        {
            if (text.Length <= 0)
                return;
            RaiseText(text);

            if (buildDom && currentNode != null)
            {
                currentNode.innerText += text;
            }
            rawStart = rawEnd;
            textStart = textEnd;
        }

        /// <summary>
        /// With nothing pending, textStart moves up to position, except when the scanner is idle
        /// and whitespace is not preserved; in that case it stays at the start of the whitespace
        /// run that StateIdle is skipping.
        /// </summary>
        private void FlushText(int mode)
        {
            if (textStart >= textEnd)
            {
                if (preserveWhitespace || state != StateIdle)
                    textStart = position;
                return;
            }

            String text;
            int end;
            switch (mode)
            {
            // The whole span is reported as text and is also added to the open DOM node's
            // innerText.
            case FlushContent:
                text = IsWindowsPlatform();
                RaiseText(text);

                if (buildDom && currentNode != null)
                {
                    currentNode.innerText += text;
                }
                break;
            case FlushWhitespace:
                RaiseWhitespace(IsWindowsPlatform());
                break;
            // Trailing whitespace is split off, unless preserveWhitespace is set, and reported as
            // a whitespace event after the text. For example, "ab  " gives the text "ab" and the
            // whitespace "  ". Only the text part goes into innerText.
            case FlushTrimmed:
                end = textEnd;

                if (!preserveWhitespace)
                {
                    while (end > textStart && (charClasses[textBuffer[end - 1]] & WhitespaceFlag) != 0) end--;
                }

                if (end > textStart)
                {
                    text = textBuffer.ToString(textStart, end - textStart);

                    RaiseText(text);
                    if (buildDom && currentNode != null)
                    {
                        currentNode.innerText += text;
                    }
                }
                if (end < textEnd)
                {
                    RaiseWhitespace(textBuffer.ToString(end, textEnd - end));
                }
                break;
            // Trailing whitespace, including the newline that triggered the flush, is always
            // trimmed but not reported. Setting textStart to the trim point keeps it pending, so
            // it leads the next span. For example, "ab\ncd" reports "ab" and leaves "\ncd". The
            // early return skips the shared reset below.
            case FlushLine:
                end = textEnd;
                while (end > textStart && (charClasses[textBuffer[end - 1]] & WhitespaceFlag) != 0) end--;
                if (end > textStart)
                {
                    text = textBuffer.ToString(textStart, end - textStart);

                    RaiseText(text);
                    rawStart = rawEnd;

                    if (buildDom && currentNode != null)
                    {
                        currentNode.innerText += text;
                    }
                }
                textStart = end;
                return;
            }
            // The shared end for the other modes marks the raw token and the pending text
            // consumed.
            rawStart = rawEnd;
            textStart = textEnd;
        }

        /// <summary>
        /// Compares the name in place without allocating a string, and appends one character for
        /// the five predefined names. A name starting with '#' is numeric: after "#x" the rest goes
        /// to TextUtil.kI, otherwise it is parsed as decimal, so "#65" appends 'A'. If parsing
        /// fails or the name is unknown, nothing is appended, and ExpandEntity falls back to the
        /// literal text.
        /// </summary>
        private void ResolveEntity(StringBuilder source, int start, int end, TextBuffer output)
        {
            int length = end - start;
            if (length == 2 && source[start] == 'l' && (source[start + 1] == 't'))
            {
                output.AppendChar('<');
                return;
            }

            if (length == 2 && source[start] == 'g' && (source[start + 1] == 't'))
            {
                output.AppendChar('>');
                return;
            }

            if (length == 3 && source[start] == 'a' && (source[start + 1] == 'm') && (source[start + 2] == 'p'))
            {
                output.AppendChar('&');
                return;
            }

            if (length == 4 && source[start] == 'a' && (source[start + 1] == 'p') && (source[start + 2] == 'o') && (source[start + 3] == 's'))
            {
                output.AppendChar('\'');
                return;
            }

            if (length == 4 && source[start] == 'q' && (source[start + 1] == 'u') && (source[start + 2] == 'o') && (source[start + 3] == 't'))
            {
                output.AppendChar('"');
                return;
            }

            if (length > 0 && source[start] == '#')
            {
                try
                {
                    if (source[start + 1] == 'x')
                        output.AppendChar((char)TextUtil.kI(source.ToString(start + 2, end - (start + 2))));
                    else
                        output.AppendChar((char)int.Parse(source.ToString(start + 1, end - (start + 1))));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// References are resolved only when a DOM is built or stringProcessingOptions is 1.
        /// Otherwise, or when resolution yields nothing, the result is '&amp;' plus the name,
        /// followed by ';' only if ';' terminated it: "&amp;foo;" stays "&amp;foo;", while
        /// "&amp;foo " gives "&amp;foo". The sink may then rewrite the result.
        /// </summary>
        private string ExpandEntity(char terminator)
        {
            TextBuffer result = new TextBuffer(16);
            if (buildDom || stringProcessingOptions == 1)
                ResolveEntity(textBuffer, entityStart, entityEnd, result);

            if (result.GetLength() == 0)
            {
                String name = GetRangeText(entityStart, entityEnd);
                // In strict mode, a name for which TextUtil.ky returns true is rejected. The
                // message quotes the character just before the name, which is the '&'.
                if (!IsLenient() && TextUtil.ky(name) == true)
                    throw new ErrorCodeException(ErrorInvalidXml, "Unescaped character " + textBuffer[entityStart - 1] + " in the XML");

                result.AppendChar('&');
                result.AppendText(name);
                if (terminator == ';')
                    result.AppendChar(terminator);
            }

            if (disableEntityEvents == false)
            {
                String name = GetRangeText(entityStart, entityEnd);
                RaiseEntityReference(name, result);
            }
            return result.ToText();
        }

        /// <summary>
        /// The tag name spans valueStart to valueEnd. Under checkStructure, namespaceScope and
        /// openElements are updated here, at the name and before any attribute is read, and
        /// EndElement later compares the end tag's name with openElements.b().
        /// </summary>
        private void EndElementName()
        {
            elementName = nameTable.H(textBuffer, valueStart, valueEnd);
            valueStart = position;
            attributeName = "";
            if (checkStructure)
            {
                namespaceScope.V();
                openElements.p(elementName);
            }
        }

        /// <summary>
        /// valueStart moves to position so the value, or the next token, starts after the name.
        /// </summary>
        private void EndAttributeName()
        {
            attributeName = nameTable.H(textBuffer, valueStart, valueEnd);
            valueStart = position;
        }

        /// <summary>
        /// Handles an attribute in one of three ways. Under checkStructure, a name starting with
        /// xmlns declares a namespace: the prefix is the part after the colon, or empty for plain
        /// xmlns, so xmlns:a declares prefix a. Otherwise, with declareAttributes set, the
        /// attribute goes to RaiseAttributeDeclared. In all other cases it is resolved to prefix,
        /// local name and namespace and appended to the attributes list.
        /// </summary>
        private void EndAttribute() {
            ElementInfo info = null;
            if (checkStructure && attributeName.StartsWith("xmlns", StringComparison.Ordinal)) {
                String prefix = "";
                int index = attributeName.IndexOf(":", StringComparison.Ordinal);
                if (index > 0)
                    prefix = TextUtil.X(attributeName, index + 1);

                String uri = GetMarkupValue();
                NamespaceDeclaration declaration = new NamespaceDeclaration(uri, prefix);
                if (keepNamespaceDeclarations) {
                    namespaceList.Add(declaration);
                }

                namespaceScope.R(declaration);
                for (int i = 0; i < attributes.Y(); i++) {
                    PrefixedAttribute attribute = (PrefixedAttribute)attributes.e(i);
                    if (attribute != null && prefix.Equals(attribute.GetPrefix())) {
                        attribute.SetValue(uri);
                    }
                }

                RaiseNamespaceDeclaration(prefix, uri);
            } else if (declareAttributes) {
                RaiseAttributeDeclared(attributeName, GetStateCode());
            } else {
                try {
                    info = ParseAttributeName(attributeName);
                }
                catch (ErrorCodeException) {
                    if (!GetIgnoreBadAttributePrefixes())
                        throw;
                    info = new ElementInfo(attributeName);
                }

                AddAttribute(info.b, info.i, info.K, GetStateCode());
            }

            // Clears the per-attribute state so the next attribute starts clean; leaving
            // valueHasEntities set would make GetStateCode reuse the old valueBuffer.
            attributeName = "";
            valueStart = position;
            valueHasEntities = false;
        }

        /// <summary>
        /// A self-closing tag raises both a start and an end event. Any entries pushed onto the
        /// structure stacks are popped again at once.
        /// </summary>
        private void HandleEmptyElement()
        {
            StartElement(true);
            EndElement(true);
        }

        /// <summary>
        /// With a DOM or structure checking, an ElementInfo is built: through GetElementInfo, which
        /// pushes onto elementStack, when checking, or directly otherwise. Its i and b values go to
        /// the start event. With a DOM, a new node is created under currentNode and becomes
        /// current; the first node created becomes rootNode.
        /// </summary>
        private void StartElement(bool isEmpty)
        {
            if (elementName.Length == 6 && TextUtil.W("SCRIPT", elementName))
                insideScript = true;

            ElementInfo info;
            if (buildDom || checkStructure)
            {
                if (checkStructure)
                    info = GetElementInfo(elementName, true);
                else
                    info = new ElementInfo(qualifiedNames ? elementName : GetLocalName(elementName));
                RaiseElementStart(info.i, info.b, elementName, isEmpty);
                if (buildDom)
                {
                    currentNode = new XmlNode(currentNode, info, attributes, namespaceList, elementOffset, position);
                    if (currentNode.GetParent() == null)
                        rootNode = currentNode;
                    else
                        currentNode.GetParent().AppendChild(currentNode);

                    // A cached miss would otherwise hide the node just added, so the cached path
                    // is cleared when a non-empty path found nothing.
                    if (lastSelectedNode == null && lastSelectedPath != null && lastSelectedPath.Length > 0)
                        lastSelectedPath = "";
                }
            }
            else
                RaiseElementStart("", qualifiedNames ? elementName : GetLocalName(elementName), elementName, isEmpty);

            // The raw tag text is consumed once the start event has fired.
            rawStart = rawEnd;
        }

        /// <summary>
        /// Pending text is flushed first, so it is attributed to this element before its end event.
        /// An end tag's name is read from valueStart to valueEnd as set by the end-tag states; a
        /// self-closing tag reuses elementName.
        /// </summary>
        private void EndElement(bool isEmpty)
        {
            FlushText(FlushContent);
            String name;
            if (isEmpty)
                name = elementName;
            else
                name = nameTable.H(textBuffer, valueStart, valueEnd);

            if (insideScript && TextUtil.W(name, "SCRIPT"))
                insideScript = false;

            if (buildDom || checkStructure)
            {
                ElementInfo info;
                if (checkStructure)
                    info = GetElementInfo(name, false);
                else
                    info = new ElementInfo(qualifiedNames ? name : GetLocalName(name));

                // The node's end offset is recorded. Its content ends at the end tag's '<', or at
                // its own start for a self-closing tag, which gives it zero length.
                if (buildDom && currentNode != null)
                {
                    currentNode.endIndex = position;
                    if (isEmpty)
                        currentNode.position = currentNode.depth;
                    else
                        currentNode.position = elementOffset;
                    // With whitespace preserved, whitespace-only content reaches the sink as
                    // whitespace events rather than innerText, so it is copied from the buffer
                    // into the node here, but only when every character of the span is whitespace.
                    if (preserveWhitespace && (currentNode.GetText().Length == 0))
                    {
                        if (currentNode.position > currentNode.depth)
                        {
                            bool allWhitespace = true;
                            for (int i = currentNode.depth; (i < currentNode.position && allWhitespace); i++)
                            {
                                if ((charClasses[textBuffer[i]] & WhitespaceFlag) == 0)
                                    allWhitespace = false;
                            }
                            String content = GetSpanText(currentNode.depth, currentNode.position);
                            if (allWhitespace == true)
                                currentNode.SetText(content);
                        }
                    }
                }

                // The parent is captured before the end event and becomes current after it. When
                // there is no parent, currentNode stays on the closing node.
                XmlNode parent = currentNode == null ? null : currentNode.GetParent();

                RaiseElementEnd(info.i, info.b, name, isEmpty);

                if (buildDom && parent != null)
                    currentNode = parent;

                // An end tag with no open element, or one that differs from the last opened name,
                // throws. Otherwise the last entry is removed, each declaration returned by
                // namespaceScope.p() is reported through RaiseAttribute with its value, and
                // namespaceScope.c() is called.
                if (checkStructure)
                {
                    if (openElements.a() || !name.Equals(openElements.b())) {
                        throw new ErrorCodeException(ErrorUnbalancedTag, "Unbalanced element tag: " + name);
                    }

                    openElements.t(openElements.Y() - 1);
                    List<NamespaceDeclaration> declarations = namespaceScope.p();
                    if (declarations != null)
                    {
                        NamespaceDeclaration declaration = null;

                        for (int i = 0; i < declarations.Count; i++)
                        {
                            declaration = declarations[i];
                            RaiseAttribute(declaration.GetValue());
                        }
                    }
                    namespaceScope.c();
                }
            }
            else
                RaiseElementEnd("", qualifiedNames ? name : GetLocalName(name), name, isEmpty);

            // The next name or value starts after this tag, and the raw span is consumed.
            valueStart = position;
            rawStart = rawEnd;
        }

        /// <summary>
        /// Text before the comment is flushed first so events keep document order. The comment text
        /// comes from the value span set in StateCommentDashDash.
        /// </summary>
        private void HandleComment()
        {
            FlushText(FlushContent);
            RaiseComment(GetMarkupValue());
            rawStart = rawEnd;
        }

        /// <summary>
        /// Handles every "&lt;?...?&gt;" instruction, whose value span lies between "&lt;?" and
        /// "?&gt;". Text after the first space is matched against declarationPattern, so xml
        /// version="1.0" encoding="utf-8" yields the pseudo-attributes version and encoding and
        /// sets declaredEncoding to utf-8. Unless declareAttributes is set, the pairs sit in the
        /// attributes list while RaiseXmlDeclaration runs and are cleared afterwards.
        /// </summary>
        private void HandleXmlDeclaration()
        {
            FlushText(FlushContent);
            String declaration;
            if (valueStart < valueEnd)
                declaration = GetRangeText(valueStart, valueEnd);
            else
                declaration = "";

            int index = declaration.IndexOf(" ", StringComparison.Ordinal);
            if (index > -1)
            {
                String pseudoAttributes = TextUtil.X(declaration, index + 1);
                RegexReplacer match = declarationPattern.I(pseudoAttributes);
                if (match.HasMatches())
                {
                    do
                    {
                        String name = match.GetGroupValue(1);
                        String value = match.GetGroupValue(3);
                        if (TextUtil.W(name, "encoding")) {
                            this.declaredEncoding = value;
                        }

                        if (declareAttributes == true)
                        {
                            this.RaiseAttributeDeclared(name, value);
                        }
                        else
                        {
                            attributes.Add(new PrefixedAttribute(name, "", "", value));
                        }
                    } while (match.MoveToNextMatch());
                }
            }

            RaiseXmlDeclaration(declaration);

            if (declareAttributes == false) {
                attributes.Clear();
            }
            rawStart = rawEnd;
            valueStart = position;
        }

        /// <summary>
        /// The doctype text is what lies between "&lt;!" and the closing '&gt;', for example
        /// DOCTYPE html.
        /// </summary>
        private void HandleDocType()
        {
            FlushText(FlushContent);
            RaiseDocType(GetMarkupValue());
            rawStart = rawEnd;
        }

        /// <summary>
        /// The keyword is the text between "&lt;![" and the next '[', and the content runs up to
        /// "]]&gt;". For &lt;![CDATA[x]]&gt; the keyword is CDATA and the content is x. Only CDATA
        /// content is added to the node's innerText, and both text and value restart after the
        /// section.
        /// </summary>
        private void HandleMarkedSection()
        {
            String keyword = GetMarkupValue();
            String content = "";
            if (textEnd > textStart)
                content = IsWindowsPlatform();

            RaiseProcessingInstruction(keyword.Trim(), content);

            if (buildDom && (keyword.Equals("CDATA") && currentNode != null))
            {
                currentNode.innerText += content;
            }
            rawStart = rawEnd;
            textStart = position;
            valueStart = position;
        }

        /// <summary>
        /// For a start tag, the name is resolved and pushed. For an end tag, an empty stack throws
        /// the unbalanced-tag error. The top entry is popped and reused when its e equals the name;
        /// otherwise the name is resolved anew and the stack is left unchanged.
        /// </summary>
        private ElementInfo GetElementInfo(String name, bool isStart)
        {
            ElementInfo info = null;
            if (isStart)
            {
                info = ParseElementName(name);
                elementStack.Push(info);
            }
            else
            {
                try {
                    info = elementStack.Peek();
                } catch (Exception)  {
                    throw new ErrorCodeException(ErrorUnbalancedTag, "Unbalanced element tag: " + name);
                }

                if (info.e.Equals(name))
                    elementStack.Pop();
                else
                    info = ParseElementName(name);
            }
            return info;
        }

        /// <summary>
        /// The name is split at its first colon only when the index is greater than 0, so a name
        /// that begins with ':' has an empty prefix. The prefix is then resolved through
        /// LookupElementNamespace.
        /// </summary>
        private ElementInfo ParseElementName(String name)
        {
            String qualifiedName = name;
            int index = qualifiedName.IndexOf(':');
            String localName = null, prefix = null;
            if (index > 0)
            {
                localName = TextUtil.X(qualifiedName, index + 1);
                prefix = TextUtil.l(qualifiedName, 0, index);
            }
            else
            {
                localName = qualifiedName;
                prefix = "";
            }
            String uri = LookupElementNamespace(prefix);
            return new ElementInfo(prefix, localName, uri, name);
        }

        /// <summary>
        /// An unknown prefix throws unless element prefixes are tolerated; in that case FireError
        /// reports it and the namespace is empty.
        /// </summary>
        private String LookupElementNamespace(String prefix)
        {
            NamespaceDeclaration declaration = namespaceScope.U(prefix);
            if (declaration == null)
            {
                String message = "Unknown element prefix (can't find namespace).";
                if (!GetIgnoreBadElementPrefixes())
                {
                    throw new ErrorCodeException(ErrorUnknownElementPrefix, message);
                }
                FireError(ErrorUnknownElementPrefix, message);
                return "";
            }

            return declaration.GetValue();
        }

        /// <summary>
        /// An empty prefix returns "" without a lookup, so unprefixed attributes never raise a
        /// prefix error.
        /// </summary>
        private String LookupAttributeNamespace(String prefix)
        {
            if (prefix == null || prefix.Length == 0)
                return "";

            NamespaceDeclaration declaration = namespaceScope.U(prefix);
            if (declaration == null)
            {
                String message = "Unknown attribute prefix (can't find namespace).";
                if (!GetIgnoreBadAttributePrefixes())
                {
                    throw new ErrorCodeException(ErrorUnknownAttributePrefix, message);
                }
                FireError(ErrorUnknownAttributePrefix, message);
                return "";
            }

            return declaration.GetValue();
        }

        /// <summary>
        /// Returns the text after the first colon, or the whole name when the colon is missing or
        /// leading.
        /// </summary>
        private String GetLocalName(String name)
        {
            int index = name.IndexOf(':');
            if (index > 0)
            {
                return TextUtil.X(name, index + 1);
            }

            return name;
        }

        /// <summary>
        /// Discards consumed text from the front of the buffer and rebases every offset by the
        /// removed amount. In StateText with pending text that began before rawStart, the cut is
        /// made at textStart so the pending text survives; rawStart is moved to match, so the
        /// rebasing below subtracts the same amount. Otherwise the cut is at rawStart, clamped to
        /// the buffer length.
        /// </summary>
        private void CompactBuffer()
        {
            if (state == StateText && textStart < rawStart)
            {
                textBuffer.Remove(0, textStart);
                rawStart = textStart;
                bufferOffset += textStart;
            }
            else if (rawStart > 0)
            {
                int count = rawStart < textBuffer.Length ? rawStart : textBuffer.Length;
                textBuffer.Remove(0, count);
                bufferOffset += count;
            }

            if (rawStart > 0)
            {
                // Offsets that fall before the cut clamp to 0. For example, with a cut at 60,
                // position 100 becomes 40 and a valueStart of 70 becomes 10.
                valueStart = valueStart < rawStart ? 0 : valueStart - rawStart;
                valueEnd = valueEnd < rawStart ? 0 : valueEnd - rawStart;

                textStart = textStart < rawStart ? 0 : textStart - rawStart;
                textEnd = textEnd < rawStart ? 0 : textEnd - rawStart;

                rawEnd = rawEnd < rawStart ? 0 : rawEnd - rawStart;
                position = position < rawStart ? 0 : position - rawStart;

                elementOffset = elementOffset < rawStart ? 0 : elementOffset - rawStart;
                entityStart = entityStart < rawStart ? 0 : entityStart - rawStart;
                entityEnd = entityEnd < rawStart ? 0 : entityEnd - rawStart;

                // An open node's content start, its depth, is rebased only while the node is
                // unfinished, that is, while its position is still 0. This keeps the whitespace
                // check in EndElement pointing into the compacted buffer.
                if (preserveWhitespace && buildDom && currentNode != null && currentNode.position == 0 && currentNode.depth >= rawStart)
                {
                    currentNode.depth -= rawStart;
                }
                rawStart = 0;
            }
        }

        /// <summary>
        /// Splits the name at its first colon when the index is greater than 0 and resolves the
        /// prefix. An unknown prefix may throw from LookupAttributeNamespace; EndAttribute catches
        /// that when attribute prefixes are tolerated.
        /// </summary>
        private ElementInfo ParseAttributeName(String name)
        {
            String localName = name;
            String uri = "";
            String prefix = "";

            int index = name.IndexOf(':');
            if (index > 0)
            {
                prefix = TextUtil.l(name, 0, index);
                if (prefix.Equals("xml"))
                {
                    uri = "http://www.w3.org/XML/1998/namespace";
                }

                localName = TextUtil.X(name, index + 1);
            }

            uri = LookupAttributeNamespace(prefix);
            return new ElementInfo(prefix, localName, uri, name);
        }

        /// <summary>
        /// Scans up to end, then, if checkPendingException is set, calls ThrowAndClearErrors once
        /// per appended chunk.
        /// </summary>
        private void Parse(int end)
        {
            Scan(end);

            if (checkPendingException)
                ThrowAndClearErrors();
        }

        /// <summary>
        /// Each outer iteration reads one character. Inner loops consume runs of characters and
        /// return as soon as position reaches end, leaving state set so the next chunk continues
        /// the same token. Three states are handled before the switch because they can change state
        /// for the same character. The pattern "position--; continue" steps back so a character is
        /// scanned again in a new state.
        /// </summary>
        private void Scan(int end)
        {
            string expanded;

            while (position != end)
            {
                char ch = textBuffer[position];
                position++;

                // Skips whitespace after markup. On '<', or when whitespace is not preserved, the
                // skipped run is flushed as a whitespace event and text restarts at the current
                // character. With whitespace preserved and a non-'<' character, the run stays at
                // the head of the text span.
                if (state == StateIdle)
                {
                    while ((charClasses[ch] & WhitespaceFlag) != 0)
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    if (ch == '<' || !preserveWhitespace)
                    {
                        rawEnd = position - 1;
                        textEnd = position - 1;
                        valueStart = position - 1;
                        FlushText(FlushWhitespace);
                    }
                    state = StateText;
                }
                else if (state == StateTagOpen)
                {
                    elementOffset = position - 2;
                    if ((charClasses[ch] & NameStartFlag) == 0 && ch != '/' && ch != '?' && ch != '!')
                    {
                        textStart = position - 2;
                        state = StateText;
                        position--;

                        if (!IsLenient() && validateLessThanSign && textBuffer[position - 1] == '<')
                            throw new ErrorCodeException(ErrorInvalidXml, "Unescaped character < in the XML");

                        continue;
                    }

                    state = StateTagName;
                }
                else if (state == StateEndTagName)
                {
                    if (textBuffer[position - 2] == '/' && (charClasses[ch] & NameStartFlag) == 0)
                    {
                        textStart--;
                        state = StateText;
                        position--;
                        continue;
                    }

                    while ((charClasses[ch] & NameCharFlag) != 0)
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    state = StateEndTagSpace;
                    valueEnd = position - 1;
                }

                switch (state)
                {
                // Runs through character data. An '&' ends the pending text before it and starts
                // an entity, unless treatEntityAsText is set. A '<' flushes the text in trimmed
                // form and opens a tag with a fresh attribute list. A newline, when
                // splitAtLineBreaks is set, flushes the line so far.
                case StateText:
                    while (true)
                    {
                        if (ch == '&')
                        {
                            if (!treatEntityAsText)
                            {
                                textEnd = position - 1;
                                entityStart = position;
                                state = StateTextEntity;
                                break;
                            }
                        }
                        else if (ch == '<')
                        {
                            rawEnd = position - 1;
                            textEnd = position - 1;
                            valueStart = position;
                            FlushText(FlushTrimmed);

                            state = StateTagOpen;
                            if (!declareAttributes)
                                attributes = new ObjectList();
                            break;
                        }
                        else if (ch == '\n' && splitAtLineBreaks)
                        {
                            rawEnd = position;
                            textEnd = position;
                            FlushText(FlushLine);
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // The entity name runs over name characters and '#', and the first other character
                // terminates it. Text before the '&' is flushed first, then the expansion is
                // reported as text. A terminator other than ';' is stepped back so it is scanned
                // again as text: in "&amp x", the space starts the next text span.
                case StateTextEntity:
                    while ((charClasses[ch] & NameCharFlag) != 0 || ch == '#')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    rawEnd = position;
                    entityEnd = position - 1;
                    FlushText(FlushContent);
                    expanded = ExpandEntity(ch);
                    textEnd = position;
                    EmitEntityText(expanded);
                    state = StateText;

                    if (ch != ';')
                    {
                        textStart--;
                        position--;
                    }
                    break;
                // Adds to valueBuffer the raw value gathered before the '&' and then the
                // expansion. After a ';', the raw value restarts past it; any other terminator is
                // scanned again as part of the unquoted value.
                case StateUnquotedEntity:
                    while ((charClasses[ch] & NameCharFlag) != 0 || ch == '#')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    rawEnd = position;
                    entityEnd = position - 1;
                    expanded = ExpandEntity(ch);

                    if (valueEnd > valueStart)
                        valueBuffer.AppendText(GetRangeText(valueStart, valueEnd));

                    valueBuffer.AppendText(expanded);
                    state = StateUnquotedValue;

                    if (ch != ';')
                        position--;
                    else
                        valueStart = position;
                    break;
                // Buffers the raw piece before the '&' and the expansion, then restarts the raw
                // span at the terminator. After ';' the span restarts past it. Otherwise the
                // terminator begins the tail, so 'a&b c' gives "a", then "&b", then the tail " c"
                // at the closing quote.
                case StateSingleQuotedEntity:
                    while ((charClasses[ch] & NameCharFlag) != 0 || ch == '#')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    rawEnd = position;
                    entityEnd = position - 1;
                    expanded = ExpandEntity(ch);
                    valueBuffer.AppendText(GetRangeText(valueStart, valueEnd));
                    valueBuffer.AppendText(expanded);
                    valueEnd = entityEnd;
                    valueStart = entityEnd;
                    state = StateSingleQuotedValue;

                    if (ch != ';')
                        position--;
                    else
                        valueStart = position;
                    break;
                // Same as the single-quoted case, but returns to the double-quoted value state.
                case StateDoubleQuotedEntity:
                    while ((charClasses[ch] & NameCharFlag) != 0 || ch == '#')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    rawEnd = position;
                    entityEnd = position - 1;
                    expanded = ExpandEntity(ch);
                    valueBuffer.AppendText(GetRangeText(valueStart, valueEnd));
                    valueBuffer.AppendText(expanded);
                    valueEnd = entityEnd;
                    valueStart = entityEnd;
                    state = StateDoubleQuotedValue;

                    if (ch != ';')
                        position--;
                    else
                        valueStart = position;
                    break;
                // Ends only at "?>", with the '?' checked by looking back one character. The value
                // span stops before the '?'.
                case StateProcessingInstruction:
                    while (true)
                    {
                        if (ch == '>' && textBuffer[position - 2] == '?')
                        {
                            rawEnd = position;
                            valueEnd = position - 2;

                            HandleXmlDeclaration();

                            state = StateIdle;
                            break;
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // Reached after "<!-" or, with HTML comments, after a further '-'. A second '-'
                // starts the comment text just after it; any other character makes this a
                // doctype-style declaration.
                case StateCommentStart:
                    if (ch == '-')
                    {
                        valueStart = position;
                        state = StateComment;
                    }
                    else
                        state = StateDocType;
                    break;
                // Skips to the next '-', which may begin the closing "--".
                case StateComment:
                    while (ch != '-')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    state = StateCommentDash;
                    break;
                // A single '-' inside a comment is ordinary text, so the scan returns to
                // StateComment.
                case StateCommentDash:
                    if (ch == '-')
                        state = StateCommentDashDash;
                    else
                        state = StateComment;
                    break;
                // After "--", strict mode requires '>', and the comment text excludes the two
                // dashes, so <!--hi--> gives "hi". With htmlComments, a further '-' returns to
                // StateCommentStart, and whitespace reports the comment up to the dashes.
                case StateCommentDashDash:
                    if (htmlComments)
                    {
                        if (ch == '-')
                        {
                            state = StateCommentStart;
                            break;
                        }
                        else if (char.IsWhiteSpace(ch))
                        {
                            if (textBuffer[position - 3] == '-' && (textBuffer[position - 2] == '-'))
                            {
                                rawEnd = position;
                                valueEnd = position - 3;

                                HandleComment();
                            }

                            break;
                        }
                    }

                    if (ch != '>')
                    {
                        throw new ErrorCodeException(ErrorInvalidXml, "Invalid XML: extra characters in comment declaration.");
                    }
                    rawEnd = position;
                    valueEnd = position - 3;

                    HandleComment();

                    textStart = position;

                    state = StateIdle;
                    break;
                // A '[' ends the keyword and starts the content. A "]>" closes a section that has
                // no content.
                case StateMarkedSection:
                    while (true)
                    {
                        if (ch == '[')
                        {
                            state = StateCData;
                            textStart = position;
                            valueEnd = position - 1;
                            break;
                        }

                        if (ch == '>' && (textBuffer[position - 2] == ']'))
                        {
                            rawEnd = position;
                            valueEnd = position - 2;

                            HandleMarkedSection();

                            state = StateText;
                            break;
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // Ends only at "]]>", detected by looking back two characters. The content
                // excludes those three characters. rawStart does not move meanwhile, so compaction
                // keeps the whole section.
                case StateCData:
                    while (true)
                    {
                        if ((ch == '>' && (textBuffer[position - 2] == ']')) && (textBuffer[position - 3] == ']'))
                        {
                            rawEnd = position;
                            textEnd = position - 3;

                            HandleMarkedSection();

                            state = StateText;
                            break;
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // Reached after "<!". '[' starts a marked section and '-' a possible comment;
                // "<!>" is skipped without an event; anything else is a doctype.
                case StateMarkupDeclaration:
                    if (ch == '[')
                    {
                        valueStart = position;
                        state = StateMarkedSection;
                    }
                    else if (ch == '-')
                        state = StateCommentStart;
                    else if (ch == '>')
                    {
                        textStart = position;
                        state = StateIdle;
                    }
                    else
                        state = StateDocType;
                    break;
                // Runs to the closing '>', but a bracketed subset or a quoted string is skipped in
                // its own state first, so a '>' inside either does not end the declaration. For
                // example, in <!DOCTYPE a [<!ENTITY b "x">]>, only the final '>' closes it.
                case StateDocType:
                    while (state == StateDocType)
                    {
                        if (ch == '>')
                        {
                            rawEnd = position;
                            valueEnd = position - 1;
                            HandleDocType();

                            state = StateIdle;
                        }
                        else if (ch == '[')
                            state = StateDocTypeSubset;
                        else if (ch == '"')
                            state = StateDocTypeDoubleQuote;
                        else if (ch == '\'')
                            state = StateDocTypeSingleQuote;
                        else
                        {
                            if (position == end)
                                return;
                            ch = textBuffer[position];
                            position++;
                        }
                    }
                    break;
                case StateDocTypeSubset:
                    while (ch != ']')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    state = StateDocType;
                    break;
                case StateDocTypeSingleQuote:
                    while (ch != '\'')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    state = StateDocType;
                    break;
                case StateDocTypeDoubleQuote:
                    while (ch != '"')
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    state = StateDocType;
                    break;
                // The first name character was already accepted by StateTagOpen, and this loop
                // reads the rest. The character that ends the name decides what follows: '!'
                // starts a declaration, '?' an instruction, and '/' directly after '<' an end tag.
                // Inside a script, the tag is treated as text. Otherwise the element name ends
                // here, and '>' completes the tag or attribute scanning begins.
                case StateTagName:
                    while ((charClasses[ch] & NameCharFlag) != 0)
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    rawEnd = position;
                    if (ch == '!')
                    {
                        valueStart = position;
                        FlushText(FlushContent);
                        state = StateMarkupDeclaration;
                    }
                    else if (ch == '?')
                    {
                        valueStart = position;
                        FlushText(FlushContent);
                        state = StateProcessingInstruction;
                    }
                    else if (ch == '/' && textBuffer[position - 2] == '<')
                    {
                        state = StateEndTagName;
                        valueStart = position;
                    }
                    else if (insideScript)
                    {
                        textStart--;
                        state = StateText;
                        position--;
                    }
                    else
                    {
                        valueEnd = position - 1;
                        EndElementName();

                        if (ch == '>')
                        {
                            textStart = position;
                            // "/>" is detected by looking back one character, so <a/> reaches this
                            // point through StateInTag, because the '/' first ended the name.
                            if (textBuffer[position - 2] == '/')
                                HandleEmptyElement();
                            else
                                StartElement(false);

                            state = StateIdle;
                        }
                        else
                            state = StateInTag;
                    }
                    break;
                // Whitespace and '/' between attributes are skipped, with the text start following
                // along. '>' completes the tag. Any other character starts an attribute name, and
                // in strict mode it must be able to start a name.
                case StateInTag:
                    while ((charClasses[ch] & WhitespaceFlag) != 0 || ch == '/')
                    {
                        textStart = position;
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    if (ch == '>')
                    {
                        rawEnd = position;
                        textStart = position;
                        if (textBuffer[position - 2] == '/')
                            HandleEmptyElement();
                        else
                            StartElement(false);

                        state = StateIdle;
                    }
                    else
                    {
                        if (!IsLenient() && (charClasses[ch] & NameStartFlag) == 0)
                            throw new ErrorCodeException(ErrorInvalidXml, "Invalid character " + ch + " used as the Attribute Name");

                        valueStart = position - 1;
                        state = StateAttributeName;
                    }
                    break;
                // The name ends at whitespace, '>', '=' or '/'. Whitespace may be followed by '=',
                // and '=' leads to the value. At '>' or '/' the attribute has no value: its value
                // span is empty, so <input disabled> yields disabled with an empty value.
                case StateAttributeName:
                    while (true)
                    {
                        bool isSpace = (charClasses[ch] & WhitespaceFlag) != 0;
                        bool isClose = ch == '>';
                        bool isEquals = ch == '=';
                        bool isSlash = ch == '/';

                        if (isSpace || isClose || isEquals || isSlash)
                        {
                            valueEnd = position - 1;
                            EndAttributeName();

                            if (isSpace)
                            {
                                state = StateAfterAttributeName;
                                valueStart = position;
                            }
                            else if (isEquals)
                                state = StateBeforeAttributeValue;
                            else
                            {
                                valueEnd = position - 1;
                                EndAttribute();

                                if (isClose)
                                {
                                    textStart = position;
                                    if (textBuffer[position - 2] == '/')
                                        HandleEmptyElement();
                                    else
                                        StartElement(false);

                                    state = StateIdle;
                                }
                                else
                                    state = StateAfterAttributeName;
                            }
                            break;
                        }

                        if (!IsLenient() && (charClasses[ch] & NameCharFlag) == 0)
                            throw new ErrorCodeException(ErrorInvalidXml, "Invalid character " + ch + " used as the Attribute Name");

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // After a name and whitespace: '>' ends a valueless attribute and the tag, '='
                // leads to the value, and any other character ends the valueless attribute and
                // starts the next name.
                case StateAfterAttributeName:
                    while ((charClasses[ch] & WhitespaceFlag) != 0)
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    valueStart = position - 1;
                    if (ch == '>')
                    {
                        rawEnd = position;
                        valueEnd = position - 1;
                        EndAttribute();
                        if (textBuffer[position - 2] == '/')
                            HandleEmptyElement();
                        else
                            StartElement(false);

                        state = StateIdle;
                    }
                    else if (ch == '=')
                        state = StateBeforeAttributeValue;
                    else
                    {
                        valueEnd = position - 1;
                        EndAttribute();
                        valueStart = position - 1;
                        state = StateAttributeName;
                    }
                    break;
                // A '>' right after '=' throws under checkStructure and otherwise gives an empty
                // value. The value of a quoted string starts after the quote. A leading '&' enters
                // the entity state with valueBuffer cleared. Any other character starts an
                // unquoted value.
                case StateBeforeAttributeValue:
                    while ((charClasses[ch] & WhitespaceFlag) != 0)
                    {
                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }

                    if (ch == '>')
                    {
                        if (checkStructure)
                            throw new ErrorCodeException(ErrorInvalidXml, "Invalid XML markup.");

                        rawEnd = position;
                        valueEnd = position - 1;
                        EndAttribute();
                        if (textBuffer[position - 2] == '/')
                            HandleEmptyElement();
                        else
                            StartElement(false);

                        state = StateIdle;
                    }
                    else if (ch == '\'')
                    {
                        state = StateSingleQuotedValue;
                        valueStart = position;
                    }
                    else if (ch == '"')
                    {
                        state = StateDoubleQuotedValue;
                        valueStart = position;
                    }
                    else if (ch == '&')
                    {
                        state = StateUnquotedEntity;
                        entityStart = position;
                        valueHasEntities = true;
                        valueBuffer.Truncate(0);
                    }
                    else
                    {
                        valueStart = position - 1;
                        state = StateUnquotedValue;
                    }
                    break;
                // An unquoted value ends at whitespace or '>'. A '/' just before the '>' is
                // excluded from the value and makes the element empty, so <a b=c/> gives value c
                // and a self-closing a.
                case StateUnquotedValue:
                    while (true)
                    {
                        bool isClose = ch == '>';
                        if (ch == '&')
                        {
                            if (!valueHasEntities)
                            {
                                valueHasEntities = true;
                                valueBuffer.Truncate(0);
                            }
                            valueEnd = position - 1;
                            state = StateUnquotedEntity;
                            entityStart = position;
                            break;
                        }

                        if ((charClasses[ch] & WhitespaceFlag) != 0 || isClose)
                        {
                            valueEnd = position - 1;
                            bool selfClosing = textBuffer[position - 2] == '/';
                            if (isClose && selfClosing)
                                valueEnd = position - 2;

                            rawEnd = position;
                            EndAttribute();

                            if (isClose)
                            {
                                textStart = position;
                                if (selfClosing)
                                    HandleEmptyElement();
                                else
                                    StartElement(false);

                                state = StateIdle;
                            }
                            else
                                state = StateInTag;
                            break;
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // The value runs to the matching quote. A '&' switches to entity handling unless
                // treatEntityAsText is set, and clears valueBuffer only on the first entity of the
                // value.
                case StateSingleQuotedValue:
                    while (true)
                    {
                        if (ch == '&')
                        {
                            if (!treatEntityAsText)
                            {
                                if (!valueHasEntities)
                                {
                                    valueHasEntities = true;
                                    valueBuffer.Truncate(0);
                                }
                                valueEnd = position - 1;
                                entityStart = position;
                                state = StateSingleQuotedEntity;
                                break;
                            }
                        }
                        else if (ch == '\'')
                        {
                            valueEnd = position - 1;
                            EndAttribute();
                            state = StateInTag;
                            break;
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                case StateDoubleQuotedValue:
                    while (true)
                    {
                        if (ch == '&')
                        {
                            if (!treatEntityAsText)
                            {
                                if (!valueHasEntities)
                                {
                                    valueHasEntities = true;
                                    valueBuffer.Truncate(0);
                                }
                                valueEnd = position - 1;
                                entityStart = position;
                                state = StateDoubleQuotedEntity;
                                break;
                            }
                        }
                        else if (ch == '"')
                        {
                            valueEnd = position - 1;
                            EndAttribute();
                            state = StateInTag;
                            break;
                        }

                        if (position == end)
                            return;
                        ch = textBuffer[position];
                        position++;
                    }
                    break;
                // Whitespace after an end-tag name is skipped. The first other character ends the
                // element. A '>' returns to StateIdle; anything else enters StateEndTagTail.
                case StateEndTagSpace:
                    if ((charClasses[ch] & WhitespaceFlag) == 0)
                    {
                        rawEnd = position;

                        EndElement(false);

                        if (ch == '>')
                            state = StateIdle;
                        else
                            state = StateEndTagTail;
                    }
                    break;
                // Extra characters in an end tag throw under checkStructure. Otherwise they are
                // skipped up to '>', after which scanning resumes in StateText instead of
                // StateIdle.
                case StateEndTagTail:
                    if (checkStructure)
                        throw new ErrorCodeException(ErrorInvalidXml, "Invalid XML markup.");

                    if (ch == '>')
                        state = StateText;
                    break;
                }
            }
        }

        /// <summary>
        /// Copy-on-write for the flag table. It runs only while the shared table is in use, and the
        /// copy is filled from charClassTable through ArrayCopier.Y.
        /// </summary>
        private void EnsureOwnCharClasses()
        {
            if (charClasses == charClassTable)
            {
                charClasses = new byte[charClassTable.Length];
                ArrayCopier.Y(charClassTable, 0, charClasses, 0, charClassTable.Length);
            }
        }

        /// <summary>
        /// Sends character data to the sink's AddPath. Like the other Raise methods here, it does
        /// nothing when no IFileEvents sink was supplied.
        /// </summary>
        public void RaiseText(string text)
        {
            if (events != null)
            {
                events.AddPath(text);
            }
        }

        /// <summary>
        /// Reports a namespace declaration from an xmlns attribute as a prefix and URI pair.
        /// </summary>
        public void RaiseNamespaceDeclaration(string prefix, string uri)
        {
            if (events != null)
            {
                events.SetTarget(prefix, uri);
            }
        }

        /// <summary>
        /// Called once for each namespace declaration value that EndElement takes from the closing
        /// scope.
        /// </summary>
        public void RaiseAttribute(string uri)
        {
            if (events != null)
            {
                events.SetRoot(uri);
            }
        }

        /// <summary>
        /// Sends whitespace split off by FlushText to the sink's DeleteFile.
        /// </summary>
        public void RaiseWhitespace(string text)
        {
            if (events != null)
            {
                events.DeleteFile(text);
            }
        }

        /// <summary>
        /// The sink receives the expansion in a one-element array and may replace the element. The
        /// result is copied back into value, which ExpandEntity then returns, so the sink's text is
        /// what gets emitted.
        /// </summary>
        public void RaiseEntityReference(string name, TextBuffer value)
        {
            if (events != null)
            {
                string[] values;
                values = new string[1];
                values[0] = value.ToText();

                events.ListFiles(name, values);

                value.Truncate(0);
                value.AppendText(values[0]);
            }
        }

        /// <summary>
        /// Sends the namespace, the name, the qualified name and the self-closing flag of a start
        /// tag.
        /// </summary>
        public void RaiseElementStart(string namespaceUri, string name, string qualifiedName, bool isEmpty)
        {
            if (events != null)
            {
                events.SetCopyOptions(namespaceUri, name, qualifiedName, isEmpty);
            }
        }

        /// <summary>
        /// Sends the same four values for an end tag. A self-closing element gets a start and an
        /// end call in a row.
        /// </summary>
        public void RaiseElementEnd(string namespaceUri, string name, string qualifiedName, bool isEmpty)
        {
            if (events != null)
            {
                events.SetOptions(namespaceUri, name, qualifiedName, isEmpty);
            }
        }

        public void RaiseAttributeDeclared(string name, string value)
        {
        }

        /// <summary>
        /// Receives the full instruction text, which runs from after "&lt;?" to before "?&gt;".
        /// </summary>
        public void RaiseXmlDeclaration(string text)
        {
            if (events != null)
            {
                events.CreateFolder(text);
            }
        }

        public void RaiseComment(String text)
        {
            if (events != null)
            {
                events.RemovePath(text);
            }
        }

        /// <summary>
        /// Receives the keyword, trimmed, and the content of a marked section.
        /// </summary>
        public void RaiseProcessingInstruction(String name, String text)
        {
            if (events != null)
            {
                events.SetMode(name, text);
            }
        }

        public void RaiseDocType(String text)
        {
            if (events != null)
            {
                events.RenameFile(text);
            }
        }

        /// <summary>
        /// Forwards the code and message to the sink. LookupElementNamespace and
        /// LookupAttributeNamespace use it for tolerated prefix errors, so they are reported
        /// without stopping the parse.
        /// </summary>
        public override void FireError(int code, string description)
        {
            if (events != null)
            {
                events.FireError(code, description);
            }
        }
    }
}
