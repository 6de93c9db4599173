/*
 * Composes a mail body from HTML and plain text. HTML arrives as a string, a stream or a file, and
 * ConvertHtml reads it in 4096-character blocks. Each block is either copied verbatim into
 * htmlText or fed to an XmlTokenizer. The tokenizer's callbacks rebuild the HTML, build a
 * plain-text version and register images and linked files under content IDs. On Send, RunAction
 * has CloseSession build the message once, then hands control to PerformAction(3) and deletes any
 * temp file. CloseSession writes a single body, a multipart/alternative pair or a multipart tree,
 * to a temp file or to memory. The state field, checked under SyncRoot, blocks a second Send while
 * one runs, and transfer callbacks are forwarded to an optional ITransferEvents owner.
 */
using System;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace Asn1Codec
{
    /// <summary>
    /// Builds MIME messages from HTML content with embedded resources and attachments.
    /// </summary>
    internal sealed class MhtmlComposer : SmtpClient, IFileEvents
    {
        #region Private settings

        /// <summary>
        /// Zero means idle; RunAction sets it to the running action code under SyncRoot and puts it
        /// back to zero in its finally block.
        /// </summary>
        private int state = 0;
        /// <summary>
        /// Chooses where CloseSession writes the MIME tree: a file at tempFilePath when true,
        /// otherwise an in-memory collector whose contents are appended to the body text.
        /// </summary>
        private bool useTempFile = true;
        /// <summary>
        /// When true, CloseSession calls X with the part's own k() value on every attachment before
        /// placing it in the part list.
        /// </summary>
        private bool overrideFilename = false;
        /// <summary>
        /// When false, ConvertHtml copies the raw HTML into htmlText and never runs the parser, so
        /// the callbacks never fill plainText. When true, the parser callbacks build both buffers.
        /// </summary>
        private bool htmlToPlainText = false;
        /// <summary>
        /// True between a PRE start tag and its end tag; AddPath then copies whitespace into the
        /// plain text unchanged instead of collapsing it.
        /// </summary>
        private bool inPreformatted = false;
        /// <summary>
        /// True between Style start and end tags; combined with removeStyleContent it makes AddPath
        /// drop text from both buffers.
        /// </summary>
        private bool inStyle = false;
        /// <summary>
        /// Set only after CloseSession finishes without throwing; RunAction skips rebuilding when
        /// it is set and clears it in every outcome.
        /// </summary>
        private bool messageBuilt = false;
        /// <summary>
        /// HREF of the most recent BASE tag in the current document; relative resource paths are
        /// joined to it and it decides whether they count as web URLs.
        /// </summary>
        private String baseUrl = "";
        /// <summary>
        /// When true, IMG SRC values with a data: URI are decoded into embedded image parts
        /// referenced by cid:; otherwise they are copied unchanged.
        /// </summary>
        private bool convertImageDataToCid = false;
        /// <summary>
        /// When true, text between Style tags is left out of both the HTML and the plain-text
        /// output.
        /// </summary>
        private bool removeStyleContent = false;

        /// <summary>
        /// Image resources in part order; CloseSession places them right after part 0, so their
        /// position decides their MIME part index.
        /// </summary>
        private ObjectList images = new ObjectList();	// of NativeImage
        /// <summary>
        /// Linked files such as style sheets; CloseSession places them after the images and
        /// attachments.
        /// </summary>
        private ObjectList links = new ObjectList();	// of LinkResource
        /// <summary>
        /// Attachment parts; a slot may be null until EnsureAttachment fills it with a new
        /// MimeEntity.
        /// </summary>
        private ObjectList attachments = new ObjectList();	// of Attachment

        /// <summary>
        /// Created by CloseSession when temp-file output is on, and deleted and set back to null in
        /// RunAction's finally block.
        /// </summary>
        protected internal FileHandle TempFile = null;	// the temp file to use

        /// <summary>
        /// Plain-text rendering, also returned and replaced by the GetBodyText and SetBodyText
        /// overrides.
        /// </summary>
        private TextBuffer plainText = null;
        /// <summary>
        /// Rebuilt HTML, with local resource references already rewritten to cid: URLs.
        /// </summary>
        private TextBuffer htmlText = null;
        /// <summary>
        /// Headers of the last built top-level MIME part, appended to the base headers by
        /// GetOtherHeaders and cleared by ClearFields.
        /// </summary>
        private String mimeHeaders = "";
        /// <summary>
        /// Base directory for relative resource paths in ResolvePath; SetOutputPath turns an empty
        /// value into ".".
        /// </summary>
        private String currentDirectory = "";
        /// <summary>
        /// HTML file read by ConvertHtml after any string or stream input, its text appended to the
        /// same buffers.
        /// </summary>
        private String htmlFile = "";
        /// <summary>
        /// Takes priority over htmlStream when not empty.
        /// </summary>
        private String htmlSource = "";
        private String tempFilePath = "";
        /// <summary>
        /// Passed to every text part CloseSession builds; readable and settable through the
        /// MessageTextEncoding setting.
        /// </summary>
        private int textEncoding = 1;
        /// <summary>
        /// When not empty, replaces the multipart/related or multipart/mixed type CloseSession
        /// would otherwise choose.
        /// </summary>
        private String outerContentType = "";
        private ByteStream htmlStream = null;

        /// <summary>
        /// Tokenizer created with this object as its callback target; its callbacks are the
        /// html2text methods below.
        /// </summary>
        private XmlTokenizer parser = null;

        /// <summary>
        /// Receiver of the forwarded transfer callbacks; may stay null, in which case every
        /// callback is dropped.
        /// </summary>
        private ITransferEvents events = null;

        #endregion

        /// <summary>
        /// Takes obj1 as the event receiver when it implements ITransferEvents, then sets every
        /// field to its default.
        /// </summary>
        public MhtmlComposer(Object obj1, Object obj2) : base(obj1, obj2)
        {
            if (obj1 is ITransferEvents)
            {
                this.events = (ITransferEvents)obj1;
            }
            Initialize();
        }

        /// <summary>
        /// Restores every setting to its default, replaces the resource lists and buffers, and
        /// creates a new tokenizer bound to this object and SyncRoot.
        /// </summary>
        private void Initialize()
        {
            state = 0;
            useTempFile = true;
            overrideFilename = false;
            htmlToPlainText = false;	// HTMLToPlainText is off by default.
            inPreformatted = false;
            inStyle = false;
            messageBuilt = false;
            baseUrl = "";

            images = new ObjectList();	// of NativeImage
            links = new ObjectList();	// of LinkResource
            attachments = new ObjectList();	// of Attachment

            TempFile = null;

            plainText = null;
            htmlText = null;
            this.mimeHeaders = "";
            currentDirectory = "";
            htmlFile = "";
            htmlSource = "";
            tempFilePath = "";
            textEncoding = 1;
            removeStyleContent = false;
            outerContentType = "";
            htmlStream = null;

            parser = null;

            plainText = new TextBuffer();
            htmlText = new TextBuffer();

            // The tokenizer shares SyncRoot and calls back into this instance, so text and tag
            // events land in plainText and htmlText.
            parser = new XmlTokenizer(this, SyncRoot);
            // Comments are passed through to RemovePath, which writes them back into the HTML.
            parser.ApplyConfigString("HTMLComments=true");
            // this component strictly defines valid HTML specifications while the
            // specifications and standards of HTML continues to change it's not practical 
            // to conform to the specification based on ValidateLessThanSign and maintain our sanity
            parser.ApplyConfigString("ValidateLessThanSign=false");
        }

        /// <summary>
        /// Reset goes through Initialize, so it also creates a fresh tokenizer and empty buffers.
        /// </summary>
        override public void Reset()
        {
            Initialize();
        }

        /// <summary>
        /// Releases the tokenizer before the base class disposes its own resources.
        /// </summary>
        override public void Dispose(bool finalize)
        {
            if (parser != null)
            {
                parser.Dispose();
            }
            base.Dispose(finalize);
        }

        /// <summary>
        /// Replaces the event receiver only when the new owner implements ITransferEvents;
        /// otherwise the previous receiver stays.
        /// </summary>
        override public void SetOwner(Object obj)
        {
            if (obj is ITransferEvents)
            {
                this.events = (ITransferEvents)obj;
            }
            base.SetOwner(obj);
        }
	
        /// <summary>
        /// Builds and sends the message synchronously on the calling thread.
        /// </summary>
        override public void Send()
        {
            this.RunAction(1);
        }

        /// <summary>
        /// Takes RunAction's zero branch, which calls rg() and returns without touching state.
        /// </summary>
        override public void Cancel()
        {
            this.RunAction(0);
        }

        override public int GetState()
        {
            return state;
        }

        /// <summary>
        /// Base headers followed by the MIME headers from the last CloseSession, so the outer
        /// part's Content-Type reaches the sent message.
        /// </summary>
        override public String GetOtherHeaders()
        {
            return base.GetOtherHeaders() + this.mimeHeaders;
        }

        /// <summary>
        /// Returns tempFilePath, the value that the TempFilePath setting reads.
        /// </summary>
        public String CloseOutput()
        {
            return tempFilePath;
        }

        /// <summary>
        /// Stores the path after passing it through TextUtil.k.
        /// </summary>
        public void SetTempFilePath(String value)
        {
            tempFilePath = TextUtil.k(value);
        }

        public String GetOuterContentType()
        {
            return outerContentType;
        }

        public void SetOuterContentType(String value)
        {
            outerContentType = value;
        }

        /// <summary>
        /// Returns the UseTempFile flag; the UseTempFile setting reads it through this method.
        /// </summary>
        public bool GetRecipients()
        {
            return useTempFile;
        }

        public void SetUseTempFile(bool value)
        {
            useTempFile = value;
        }

        /// <summary>
        /// CloseSession and RunAction call this to decide between temp-file and in-memory output.
        /// </summary>
        protected internal bool GetOutputPath()
        {
            return useTempFile;
        }

        /// <summary>
        /// Builds the outgoing body from plainText, htmlText, images, attachments and links. It
        /// always ends by closing the writer, and it sets messageBuilt only when every step
        /// succeeds.
        /// </summary>
        protected internal void CloseSession()
        {
            // At this point, we've already set up the individual fields based on
            // their means of input (set property or file).
            ByteStream writer = null;
            MimeBuilder mainpart;
            MimeBuilder htmlpart;
            int i;
            String curr;
            int lastpart;
            String contenttype;
            byte[] imgData;
            String cid;
            ObjectList parts;
            MimeEntity part;
            String fileext;

            try
            {
                // The temp file is opened before any part is built; an IOException here becomes
                // error 306.
                if (this.GetOutputPath())
                {
                    TempFile = FileHandle.Y(tempFilePath);
                    try
                    {
                        writer = new BufferedOutputStream(new FileWriteStream(TempFile));
                    }
                    catch (IOException)
                    {
                        throw new ErrorCodeException(306, "Error creating temporary file.");
                    }
                }
                else
                {
                    // In memory the parts are collected and later appended as text to the body.
                    writer = new ByteCollector();
                }

                htmlpart = null;
                mainpart = new MimeBuilder(null, SyncRoot);
                // One slot for the text or alternative block plus one per resource; for example 2
                // images, 1 attachment and 0 links give 4 slots (indexes 0 to 3) and MaxParts 7.
                lastpart = 1 + images.Y() + attachments.Y() + links.Y();  // html/plain/multipart/alternative + resources

                // With no resources and no HTML, no MIME tree is built: the plain text becomes the
                // body and nothing is written to the opened writer.
                if (lastpart == 1 && htmlText.GetLength() == 0)
                {
                    // complete single part message (no html)
                    base.SetBodyText(plainText.ToText());
                    // Stores the headers now, because this path skips the code that sets
                    // mimeHeaders.
                    StoreOtherHeaders(this.GetOtherHeaders());
                }
                else
                {
                    // start building the mail
                    mainpart.V("MaxParts=" + (lastpart + 3)); // 3 is for additional HTML parts
                    // clear any parts
                    mainpart.Z().Clear();
                    // Pre-creates one empty entity per slot so that the index-based setters below
                    // find an entry at every index from 0 to lastpart-1.
                    for (int c = 0; c < lastpart; c++)
                    {
                        // adding empty delimiters
                        mainpart.Z().Add(new MimeEntity());
                    }

                    // HTML present: text/plain goes first and text/html second, because in
                    // multipart/alternative the last part is the preferred rendering.
                    if (htmlText.GetLength() > 0)  // html part exists
                    {
                        // add htmlpart and plainpart as boundaries multipart/alternative
                        htmlpart = new MimeBuilder(null, SyncRoot);
                        htmlpart.Z().Add(new MimeEntity());
                        htmlpart.Z().Add(new MimeEntity());

                        htmlpart.b(GetStateCode());
                        htmlpart.q("multipart/alternative");

                        htmlpart.l(0, MimeUtil.d(plainText.ToText()));
                        htmlpart.s(0, "text/plain");
                        htmlpart.F(0, textEncoding);

                        htmlpart.l(1, MimeUtil.d(htmlText.ToText()));
                        htmlpart.F(1, textEncoding);
                        htmlpart.s(1, "text/html");

                        // The charset parameter is added to both text parts only when MimeUtil.J()
                        // returns a non-empty name.
                        contenttype = MimeUtil.J();
                        if (contenttype.Length > 0)
                        {
                            htmlpart.U(0, "charset=\"" + contenttype + "\"");
                            htmlpart.U(1, "charset=\"" + contenttype + "\"");
                        }

                        // With resources present, the whole alternative block becomes part 0 of
                        // the outer message, carrying its own headers.
                        if (lastpart > 1)
                        {
                            htmlpart.q();
                            mainpart.l(0, htmlpart.I());
                            mainpart.F(0, 4);
                            mainpart.Y(0, htmlpart.F());
                        }
                        else
                        {
                            // Not multipart so don't use MIME encoding.	
                            htmlpart.b(writer);
                            // Without resources the alternative block is the entire message, so
                            // its headers become the message headers and its output goes straight
                            // to the writer.
                            this.mimeHeaders = htmlpart.F();
                            // Preamble for clients that cannot read MIME; the parts written to the
                            // writer follow it.
                            base.SetBodyText("\r\nThis is a message encoded in MIME format.\r\n\r\n");
                            // With a temp file, the send step reads the body from that file.
                            if (this.GetOutputPath())
                                SetInputPath(TempFile.F());
                        }
                    }
                    else
                    {
                        // No HTML but resources exist, so the plain text alone fills part 0 ahead
                        // of the resource parts.
                        if (lastpart > 1)
                        {
                            if (MimeUtil.J().Length != 0)
                            {
                                mainpart.U(0, "charset=\"" + MimeUtil.J() + "\"");
                            }
                            // Falls back to an empty byte array when plainText is null.
                            mainpart.l(0, (plainText == null) ? SecurityProviderBase.EmptyBytes : MimeUtil.d(plainText.ToText()));
                            mainpart.s(0, "text/plain");
                            mainpart.F(0, textEncoding);
                        }
                        else
                            base.SetBodyText(plainText.ToText());
                    }

                    if (lastpart > 1)
                    {

                        // outerContentType wins; otherwise any image makes the message
                        // multipart/related so cid: references resolve, and otherwise it is
                        // multipart/mixed.
                        if (outerContentType.Length > 0)
                            mainpart.q(outerContentType);
                        else if (images.Y() > 0)
                            mainpart.q("multipart/related");
                        else
                            mainpart.q("multipart/mixed");

                        // Resource parts start at index 1 because part 0 holds the text or
                        // alternative block.
                        i = 1;
                        // Images with bytes in memory, from data: URIs, are embedded directly and
                        // fall back to image/bmp when their type string is empty. Other images are
                        // read from disk after their path is resolved and checked.
                        for (int x = 0; x < images.Y(); x++)
                        {

                            curr = this.GetImage(x).X();
                            curr = ResolvePath(curr);
                            imgData = this.GetImage(x).d();
                            if (imgData != null && imgData.Length > 0)
                            {
                                mainpart.l(i, ((NativeImage)images.F(x)).d());
                                mainpart.s(i, this.GetImage(x).U().Length > 0 ? this.GetImage(x).U() : "image/bmp");
                            }
                            else
                            {
                                // Throws error 303 before the part is made to refer to a missing
                                // file.
                                this.EnsureFileExists(curr);
                                mainpart.q(i, curr);
                            }
                            // Content-ID values are wrapped in angle brackets; the same ID without
                            // brackets was written into the HTML as cid:.
                            cid = this.GetImage(x).n();
                            mainpart.J(i, "<" + cid + ">");
                            mainpart.X(i, "inline");
                            i++;
                        }

                        // Each attachment object is placed into the part list at the next index
                        // after the images.
                        for (int a = 0; a < this.GetInputLength(); a++)
                        {
                            parts = mainpart.Z();
                            part = (MimeEntity)attachments.e(a);
                            if (overrideFilename)
                            {
                                part.X(part.k());
                            }
                            parts.i(part, i);
                            i++;
                        }

                        // AddLink is given a valid index here, so AddResource skips its lookup and
                        // just returns that entry's existing content ID.
                        for (int a = 0; a < links.Y(); a++)
                        {
                            curr = GetLinkFile(a);
                            cid = AddLink(a, curr);
                            curr = ResolvePath(curr);
                            this.EnsureFileExists(curr);
                            mainpart.q(i, curr);
                            mainpart.J(i, "<" + cid + ">");
                            mainpart.F(i, 2);

                            // Determine if file is CSS
                            fileext = "";
                            // The extension runs from the last dot; the match against ".css" is
                            // exact and case-sensitive, so "site.css" becomes text/css while
                            // "site.CSS" takes the link's own content type.
                            if (curr.LastIndexOf(".", System.StringComparison.Ordinal) >= 0)
                                fileext = TextUtil.X(curr, curr.LastIndexOf(".", System.StringComparison.Ordinal));

                            if (fileext.Equals(".css"))
                            {
                                mainpart.F(i, 1);
                                mainpart.s(i, "text/css");
                            }
                            else
                            {
                                mainpart.F(i, 2);
                                mainpart.s(i, GetLinkContentType(a));
                            }
                            i++;
                        }

                        // Writes the whole tree to the writer, then keeps its headers for
                        // GetOtherHeaders and sets the non-MIME preamble as the body.
                        mainpart.b(writer);
                        this.mimeHeaders = mainpart.F();
                        base.SetBodyText("\r\nThis is a message encoded in MIME format.\r\n\r\n");
                        if (this.GetOutputPath())
                            SetInputPath(TempFile.F());
                    }
                }
                // In memory, the collected MIME output is appended to whatever body text was set
                // above.
                if (!GetOutputPath())
                    base.SetBodyText(base.GetBodyText() + TextUtil.kc(((ByteCollector)writer).t()));
                // Reached only when nothing threw; after an exception the next Send rebuilds from
                // scratch.
                messageBuilt = true;
            }
            finally
            {
                // The writer is closed on every path; a close failure is ignored so it cannot hide
                // an earlier exception.
                if (writer != null)
                {
                    try
                    {
                        writer.u();
                    }
                    catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Action 0 cancels, action 1 builds and sends, and any other value does nothing.
        /// </summary>
        private void RunAction(int action)
        {
            if (action == 0)
            {
                rg();
                return;
            }
            else if (action != 1)
            {
                return;
            }

            // Create the mail.
            lock (SyncRoot)
            {
                // Check and set happen under one lock, so two threads calling Send cannot both
                // pass; the second gets error 166.
                if (state != 0)
                {
                    throw new ErrorCodeException(166, "Busy performing current action.");
                }

                ResetState();

                state = action;
            }

            try
            {
                // CloseSession runs only when no message is already built; sending is then handed
                // to PerformAction(3).
                if (!messageBuilt)
                {
                    this.CloseSession();
                }
                this.PerformAction(3);
            }
            finally
            {
                // Cleared even on failure, so the next Send always rebuilds from current content.
                messageBuilt = false;

                // The temp file lives only for one send. A failed delete is passed to ReportError
                // with error 304 instead of being thrown from the finally block.
                if (TempFile != null)
                {
                    // This is the temp file for the message body,
                    // we need to delete it.
                    try
                    {
                        TempFile.N();
                    }
                    catch (Exception)
                    {
                        ReportError(new ErrorCodeException(304, "Could not delete temporary file \"" + TempFile.M() + "\"."));
                    }
                    TempFile = null;
                }

                lock (SyncRoot)
                {
                    // State goes back to zero before rr() and ThrowAndClearErrors, so an exception
                    // from them still leaves the component idle.
                    state = 0;
                    rr();
                    ThrowAndClearErrors();
                }
            }
        }

        /// <summary>
        /// Empties the attachment list and the stored MIME headers along with the base fields.
        /// </summary>
        override protected internal void ClearFields()
        {
            if (attachments != null)
                attachments.Clear();
            base.ClearFields();
            this.mimeHeaders = "";
        }

        /// <summary>
        /// Handles named settings. When id.a() is true a branch returns the current value as a
        /// string; otherwise it stores a value read from id and returns "". Names not matched here
        /// go to the base class.
        /// </summary>
        override protected internal String GetProperty(ConfigReader id)
        {
            int attindex;
            if (id.Y("CurrentDirectory"))
            {
                if (id.a()) return GetCurrentDirectory();
                // Goes through SetOutputPath, so an empty value becomes ".".
                SetOutputPath(id.N());
            }
            else if (id.Y("TempFilePath"))
            {
                if (id.a()) return CloseOutput();
                SetTempFilePath(id.N());
            }
            else if (id.Y("OuterMimeContentType"))
            {
                if (id.a()) return GetOuterContentType();
                SetOuterContentType(id.N());
            }
            else if (id.Y("OverrideFilename"))
            {
                // OverrideFilename reads and writes overrideFilename through
                // Get/SetEncodeAttachments.
                if (id.a()) return string.Concat("", (Object)(this.GetEncodeAttachments()));
                SetEncodeAttachments(id.M());
            }
            else if (id.Y("AttachmentType"))
            {
                // The attachment index comes from the setting itself through id.F().
                attindex = id.F();
                if (id.a()) return ((MimeEntity)attachments.e(attindex)).I();
                ((MimeEntity)attachments.e(attindex)).h(id.N());
            }
            else if (id.Y("MessageTextEncoding"))
            {
                if (id.a()) return string.Concat("", (Object)(textEncoding));
                textEncoding = id.Y();
            }
            else if (id.Y("HTMLComments"))
            {
                // Handled entirely by the tokenizer, both read and write.
                return parser.ApplyConfig(id);
            }
            else if (id.Y("UseTempFile"))
            {
                if (id.a()) return string.Concat("", (Object)(this.GetRecipients()));
                SetUseTempFile(id.M());
            }
            else if (id.Y("AttachmentEncoding"))
            {
                attindex = id.F();
                if (id.a()) return string.Concat("", (Object)(((MimeEntity)attachments.e(attindex)).d()));
                ((MimeEntity)attachments.e(attindex)).Y(id.Y());
            }
            else if (id.Y("ConvertImgData2CID"))
            {
                if (id.a()) return "" + convertImageDataToCid;
                convertImageDataToCid = id.M();
            }
            else if (id.Y("RemoveStyleContent"))
            {
                if (id.a()) return "" + removeStyleContent;
                removeStyleContent = id.M();
            }
            else
            {
                return base.GetProperty(id);
            }
            return "";
        }

        /// <summary>
        /// Setting a stream reconverts at once; the stream is read only when htmlSource is empty.
        /// </summary>
        public void SetHtmlStream(ByteStream value)
        {
            htmlStream = value;
            this.ConvertHtml();
        }

        /// <summary>
        /// Throws error 303 naming the file when the FileHandle check reports it absent.
        /// </summary>
        private void EnsureFileExists(String filename)
        {
            FileHandle file = new FileHandle(filename);
            if (!file.h())
                throw new ErrorCodeException(303, "File '" + filename + "' does not exist.");
        }
  
        /// <summary>
        /// Returns the live attachment list itself, so changes made through it affect the next
        /// build.
        /// </summary>
        public ObjectList GetBccAddresses()
        {
            return attachments;
        }

        /// <summary>
        /// Never returns null for a valid index; an empty slot is filled first.
        /// </summary>
        public MimeEntity GetAttachment(int index)
        {
            EnsureAttachment(index);
            return (MimeEntity)attachments.F(index);
        }

        /// <summary>
        /// Throws error 202 for an index outside the list and replaces a null slot with a new
        /// MimeEntity.
        /// </summary>
        internal void EnsureAttachment(int index)
        {
            if (index < 0 || index >= attachments.Y())
            {
                throw new ErrorCodeException(202, "Invalid AttachmentIndex.");
            }
            if (attachments.F(index) == null)
            {
                attachments.i(new MimeEntity(), index);
            }
        }

        public int GetInputLength()
        {
            return attachments.Y();
        }

        /// <summary>
        /// Negative counts are ignored.
        /// </summary>
        private void SetAttachmentCount(int index)
        {
            if (index >= 0) attachments.I(index);
        }

        public bool GetEncodeAttachments()
        {
            return overrideFilename;
        }

        public void SetEncodeAttachments(bool value)
        {
            overrideFilename = value;
        }

        /// <summary>
        /// Grows the list by one and sets the value on the new last entry; for example, with 2
        /// attachments the count becomes 3 and index 2 receives the value.
        /// </summary>
        public void AddAttachment(string value)
        {
            SetAttachmentCount(this.GetInputLength() + 1);
            this.GetAttachment(this.GetInputLength() - 1).G(value);
        }

        /// <summary>
        /// Called at the start of every conversion so resources from earlier HTML are not sent with
        /// new content.
        /// </summary>
        private void ClearResources()
        {
            images.Clear();
            links.Clear();
        }

        /// <summary>
        /// Rebuilds both buffers and both resource lists from scratch, reading in order the string
        /// or stream and then the file. It runs whenever a new HTML source is set.
        /// </summary>
        private void ConvertHtml()
        {
            ClearResources();

            // Convert HTML to text
            plainText.Truncate(0);
            htmlText.Truncate(0);
            inPreformatted = false;
            inStyle = false;
            baseUrl = "";
            // Resets the tokenizer so that tags left open in earlier input do not carry into this
            // document.
            parser.CloseInput();
            parser.SetStateMessage(GetStateMessage());

            ByteStream file;
            int n;
            char[] bytesIn = new char[4096];

            try
            {
                // The string takes priority; the stream is read only when no string is set.
                if (htmlSource.Length > 0 || htmlStream != null)
                {
                    TextReader reader;
                    if (htmlSource.Length > 0)
                        reader = new StringReader(htmlSource);
                    else
                        reader = NetworkHelper.CreateTextReader(htmlStream, MimeUtil.J());

                    while ((n = reader.Read(bytesIn, 0, bytesIn.Length)) > 0)
                    {
                        if (htmlToPlainText)
                        {
                            parser.AppendChars(bytesIn, 0, n);
                        }
                        else
                        {
                            htmlText.AppendCharsRange(bytesIn, 0, n);
                        }
                    }

                }

                // The file is read even when a string or stream was read, and its text is appended
                // after theirs.
                if (htmlFile.Length > 0)
                {
                    file = null;
                    try
                    {
                        file = new BufferedInputStream(new FileReadStream(htmlFile));
                        TextReader reader = NetworkHelper.CreateTextReader(file, MimeUtil.J());

                        while ((n = reader.Read(bytesIn, 0, bytesIn.Length)) > 0)
                        {
                            if (htmlToPlainText)
                            {
                                parser.AppendChars(bytesIn, 0, n);
                            }
                            else
                            {
                                htmlText.AppendCharsRange(bytesIn, 0, n);
                            }
                        }
                    }
                    finally
                    {
                        // Closing failures are swallowed so they cannot replace a read error.
                        try
                        {
                            if (file != null)
                                file.u();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Any IOException from the string, stream or file reading becomes error 305.
                throw new ErrorCodeException(305, "Cannot read file.");
            }

            // Signals end of input to the tokenizer so callbacks for any trailing content fire
            // before the buffers are used.
            parser.ValidateEndState(false);
        }

        public NativeImage GetImage(int index)
        {
            this.EnsureImage(index);
            return (NativeImage)images.F(index);
        }

        /// <summary>
        /// Throws error 202 for an index outside the list and fills a null slot with a new
        /// NativeImage.
        /// </summary>
        internal void EnsureImage(int index)
        {
            if (index < 0 || index >= images.Y())
            {
                throw new ErrorCodeException(202, "Inavlid ImageIndex.");
            }
            if (images.F(index) == null)
            {
                images.i(new NativeImage(), index);
            }
        }

        public ObjectList GetImages()
        {
            return images;
        }

        public String GetHtmlBody()
        {
            return htmlText.ToText();
        }

        /// <summary>
        /// Sets htmlSource and reconverts at once, discarding the previous resources and text.
        /// </summary>
        public void ExtractHeaderBlock(String value)
        {
            htmlSource = value;
            ConvertHtml(); // reconvert
        }

        public String GetCurrentDirectory()
        {
            return currentDirectory;
        }

        /// <summary>
        /// An empty directory is stored as ".", so ResolvePath always joins against a non-empty
        /// base.
        /// </summary>
        public void SetOutputPath(String value)
        {
            if (value.Equals(""))
            {
                value = ".";
            }
            currentDirectory = value;
        }
        /// <summary>
        /// Trimmed rooted paths are returned as given; others are joined to currentDirectory, so
        /// "img/a.png" with "." becomes the path FileHandle builds from "." and "img/a.png".
        /// </summary>
        private String ResolvePath(String file)
        {
            file = file.Trim();
            if (Path.IsPathRooted(file))
            {
                return file;
            }
            else
                return new FileHandle(currentDirectory, file).F();
        }

        /// <summary>
        /// Letters and digits are kept; any other character is replaced by its integer code, so the
        /// ID has no separators or brackets that would break a Content-ID header.
        /// </summary>
        private String EncodeContentId(String fileName)
        {
            // Converts all non-alnum chars to unicode values
            TextBuffer s = new TextBuffer();
            for (int i = 0; i < fileName.Length; ++i)
            {
                char c = fileName[i];
                if (char.IsLetterOrDigit(c))
                    s.AppendChar(c);
                else
                    s.AppendObject((int)c);
            }
            return s.ToText();
        }

        /// <summary>
        /// Linear search comparing each entry's b() value to file with exact string equality;
        /// returns -1 when nothing matches.
        /// </summary>
        private int FindResource(String file, ObjectList ifiles)
        {
            for (int i = 0; i < ifiles.Y(); i++)
            {
                if (((LinkResource)ifiles.F(i)).b().Equals(file)) return i;
            }
            return -1;
        }

        /// <summary>
        /// An index of -1 or one past the end triggers a search by path, so the same file is
        /// registered once. A new entry gets a MIME type from the extension starting at the first
        /// dot, and a missing content ID is created from the path.
        /// </summary>
        private String AddResource(int aindex, ObjectList ifiles, String file)
        {
            file = TextUtil.n(3, file);
            String ext;
            if (aindex == -1 || aindex >= ifiles.Y())
            {
                aindex = this.FindResource(file, ifiles);
            }
            if (aindex == -1)
            {
                ext = file.IndexOf(".", System.StringComparison.Ordinal) >= 0 ? TextUtil.X(file, file.IndexOf(".", System.StringComparison.Ordinal)) : "";
                if (TextUtil.W(ext, ".GIF"))
                    ifiles.Add(new NativeImage(file, this.EncodeContentId(file), "image/gif"));
                else if (TextUtil.W(ext, ".JPG") || TextUtil.W(ext, ".JPEG"))
                    ifiles.Add(new NativeImage(file, this.EncodeContentId(file), "image/jpeg"));
                else if (TextUtil.W(ext, ".PNG"))
                    ifiles.Add(new NativeImage(file, this.EncodeContentId(file), "image/png"));
                else if (TextUtil.W(ext, ".BMP"))
                    ifiles.Add(new NativeImage(file, this.EncodeContentId(file), "image/bmp"));
                else
                    ifiles.Add(new NativeImage(file, this.EncodeContentId(file), "application/binary"));

                aindex = ifiles.Y() - 1;
            }
            var cid = ((NativeImage)ifiles.F(aindex)).n();
            if (cid == null)
                ((NativeImage)ifiles.F(aindex)).d(cid = this.EncodeContentId(file));
            return cid;
        }

        /// <summary>
        /// Accepts only base64 data: URIs that have a ';' after the type and a ',' after the
        /// encoding token; anything else returns "". For "data:image/png;base64,...", contentType
        /// is "image/png" and the bytes after the comma are decoded.
        /// </summary>
        private String AddDataImage(String src)
        {
            /* data:[<MIME-type>][;charset=<encoding>][;base64],<data> */
            int pos;
            String contentType;
            String dataSrc;
            byte[] data;
            String cidHeader;
            int index;
            if (!src.StartsWith("data:", System.StringComparison.Ordinal))
                return "";

            src = TextUtil.X(src, "data:".Length);
            pos = src.IndexOf(";", System.StringComparison.Ordinal);
            if (pos < 0)
                return "";

            contentType = TextUtil.l(src, 0, pos);
            src = TextUtil.X(src, pos + 1).Trim();

            pos = src.IndexOf(",", System.StringComparison.Ordinal);
            if (pos < 0)
                return "";

            dataSrc = TextUtil.l(src, 0, pos).Trim();
            src = TextUtil.X(src, pos + 1).Trim();

            if (!TextUtil.W(dataSrc, "base64"))
                return "";

            data = TextUtil.c(src);
            // The ID combines the encoded type with a SHA-1 of the bytes, so identical inline
            // images share one part.
            cidHeader = "data-" + this.EncodeContentId(contentType) + "-sha1-" + TextUtil.kg(HashHelper.ComputeSha1(data));
            // A matching earlier entry is reused and its content ID returned instead of adding a
            // duplicate.
            index = this.FindResource(cidHeader, images);
            if (index >= 0)
            {
                return ((NativeImage)images.e(index)).n();
            }

            images.Add(new NativeImage(data, cidHeader, contentType));
            return cidHeader;
        }

        private String AddImage(int aindex, String file)
        {
            return this.AddResource(aindex, images, file);
        }

        private String AddLink(int aindex, String file)
        {
            return this.AddResource(aindex, links, file);
        }

        private String GetLinkFile(int index)
        {
            return ((LinkResource)links.F(index)).b();
        }

        private String GetLinkContentType(int index)
        {
            return ((LinkResource)links.F(index)).U();
        }

        #region Plain text methods

        /// <summary>
        /// Overrides the base body text with the plain-text buffer; CloseSession uses
        /// base.SetBodyText, so its preamble does not land here.
        /// </summary>
        public override String GetBodyText()
        {
            return plainText.ToText();
        }

        /// <summary>
        /// Replaces the plain text; a null value leaves it empty.
        /// </summary>
        public override void SetBodyText(String value)
        {
            plainText.Truncate(0);
            if (value != null) plainText.AppendText(value);
        }

        #endregion Plain text methods

        /// <summary>
        /// Reads htmlToPlainText: when false, ConvertHtml copies the raw HTML and skips the
        /// tokenizer.
        /// </summary>
        public bool GetBypassParser()
        {
            return htmlToPlainText;
        }

        public void SetBypassParser(bool value)
        {
            htmlToPlainText = value;
        }

        /// <summary>
        /// Joins baseUrl and a resource path, returning either one when the other is empty and
        /// newdir unchanged when it has a drive letter. For example "images" and "a.gif" give
        /// "images/a.gif".
        /// </summary>
        private static String CombinePath(String curr, String newdir)
        {
            if (TextUtil.ky(curr)) return newdir;
            if (TextUtil.ky(newdir)) return curr;
            // Check that newdir is not an absolute path
            if (newdir.Length > 1 && newdir[1] == ':')	// windows path
            {
                return newdir;
            }
            // A leading separator cuts curr after its first '/' (or, if it has none, its first
            // '\') and drops the separator from newdir; "dir\sub" and "\x.png" give "dir\x.png".
            if (newdir.StartsWith("/", System.StringComparison.Ordinal) || newdir.StartsWith("\\", System.StringComparison.Ordinal))	// linux|windows ftp site absolute path
            {
                int lastPos = curr.IndexOf("/", System.StringComparison.Ordinal);
                if (lastPos < 0) lastPos = curr.IndexOf("\\", System.StringComparison.Ordinal);
                if (lastPos >= 0) curr = TextUtil.l(curr, 0, lastPos + 1);
                newdir = TextUtil.X(newdir, 1);
            }

            if (!(curr.EndsWith("/", System.StringComparison.Ordinal) || curr.EndsWith("\\", System.StringComparison.Ordinal)))
                curr += "/";

            return curr + newdir;
        }


        #region Callback methods

        /// <summary>
        /// Forwarded to TransferStart; lastcmd is not passed on.
        /// </summary>
        override public void OnMessage(String msg, int err, String isoerr, String lastcmd)
        {
            if (this.events != null) this.events.TransferStart(msg, err, isoerr);

        }

        override public void OnReply(int dyn, String val)
        {
            if (this.events != null) this.events.TransferResult(dyn, val);
        }

        override public void OnStateChanged(int size)
        {
            if (this.events != null) this.events.TransferEnd(size);
        }

        /// <summary>
        /// Keeps the block as the last response bytes before reporting progress with the percentage
        /// computed by ChunkBuffers[progress].
        /// </summary>
        override public void OnBlock(int progress, long offset, byte[] data)
        {
            base.lastResponseBytes = data;
            if (this.events != null) this.events.TransferProgress(progress, offset, ChunkBuffers[progress].ComputePercent(offset));
        }

        override public void OnProgress(int len)
        {
            if (this.events != null) this.events.TransferCount(len);
        }

        override public void FireError(int errCode, String description)
        {
            if (this.events != null) this.events.TransferError(errCode, description);
        }

        #endregion Callback methods

        #region html2text interface methods

        /// <summary>
        /// Text callback. Whitespace is written to HTML unchanged but collapses to one space in
        /// plain text outside PRE; "a  \n b" gives plain "a b". The placeholder characters from
        /// ListFiles become entities in HTML and literal characters in text.
        /// </summary>
        public void AddPath(String chars)
        {
            Boolean wsAdded = false;
            char c;
            // Seeds the whitespace flag from the last plain-text character so runs split across
            // callbacks still collapse.
            if (plainText.GetLength() > 0)
            {
                c = TextUtil.i(plainText, plainText.GetLength() - 1);
                if (c == ' ' || c == '\n')
                {
                    wsAdded = true;
                }
            }

            // prevent the inclusion of styling information
            if (removeStyleContent == true && inStyle == true)
                return;

            int pos = 0;
            String buff = chars;
            while (pos < buff.Length)
            {
                char cc = buff[pos];
                switch (cc)
                {
                    case ' ':
                    case '\t':
                    case '\r':
                    case '\n':
                        {
                            htmlText.AppendChar(cc);

                            if (inPreformatted == true)
                            {
                                plainText.AppendChar(cc);
                            }
                            else
                            {
                                if (wsAdded)
                                {
                                    // This break leaves only the switch; the loop moves on, so the
                                    // extra whitespace stays in HTML but not in plain text.
                                    break;
                                }

                                plainText.AppendChar(' ');
                            }
                            wsAdded = true;
                            break;
                        }

                    // Lib::Language::XML::INTERNAL_LT,	
                    case (char)1:
                        {
                            plainText.AppendChar('<');
                            wsAdded = false;
                            htmlText.AppendText("&lt;");
                            break;
                        }

                    // Lib::Language::XML::INTERNAL_GT,
                    case (char)2:
                        {
                            plainText.AppendChar('>');
                            wsAdded = false;
                            htmlText.AppendText("&gt;");
                            break;
                        }

                    // Lib::Language::XML::INTERNAL_AMP,
                    case (char)3:
                        {
                            plainText.AppendChar('&');
                            wsAdded = false;
                            htmlText.AppendText("&amp;");
                            break;
                        }

                    // Lib::Language::XML::INTERNAL_NBSP,
                    case (char)4:
                        {
                            // A non-breaking space counts as whitespace, so ordinary whitespace
                            // right after it is collapsed into it.
                            plainText.AppendChar(' ');
                            wsAdded = true;
                            htmlText.AppendText("&nbsp;");
                            break;
                        }

                    // Lib::Language::XML::INTERNAL_QUOTE,
                    case (char)5:
                        {
                            plainText.AppendChar('"');
                            wsAdded = false;
                            htmlText.AppendText("&quot;");
                            break;
                        }

                    default:
                        {
                            plainText.AppendChar(cc);
                            wsAdded = false;
                            htmlText.AppendChar(cc);
                            break;
                        }
                }

                ++pos;
            }
        }

        public void SetTarget(String chars, String TrailingOriginal)
        {
        }

        public void SetRoot(String chars)
        {
        }

        /// <summary>
        /// Writes value into the HTML unchanged and makes sure the plain text ends with a separator
        /// before whatever follows.
        /// </summary>
        public void DeleteFile(String value)
        {
            char c;
            if (plainText.GetLength() > 0)
            {
                c = TextUtil.i(plainText, plainText.GetLength() - 1);
                if (c != ' ' && c != '\n') plainText.AppendChar(' ');
            }
            htmlText.AppendText(value);
        }

        /// <summary>
        /// Maps the five entity names to placeholder characters 1 to 5 in val[0], which AddPath and
        /// SetCopyOptions turn back into entities. Any other name leaves val[0] as it was.
        /// </summary>
        public void ListFiles(string data, String[] val)
        {
            if (TextUtil.W(data, "lt"))
            {
                val[0] = "" + (char)1;
            }
            else if (TextUtil.W(data, "gt"))
            {
                val[0] = "" + (char)2;
            }
            else if (TextUtil.W(data, "amp"))
            {
                val[0] = "" + (char)3;
            }
            else if (TextUtil.W(data, "nbsp"))
            {
                val[0] = "" + (char)4;
            }
            else if (TextUtil.W(data, "quot"))
            {
                val[0] = "" + (char)5;
            }
        }

        /// <summary>
        /// Start-tag callback. It rewrites the tag and its attributes into the HTML and turns local
        /// IMG, LINK and BODY references into cid: URLs that register resources. It also adds line
        /// breaks or indentation to the plain text for block tags.
        /// </summary>
        public void SetCopyOptions(String document, String origTag, String cleanTag, bool IsComplete)
        {
            htmlText.AppendText("<").AppendText(cleanTag);

            bool imgtag = TextUtil.W(cleanTag, "IMG");
            bool linktag = TextUtil.W(cleanTag, "LINK");
            bool bodytag = TextUtil.W(cleanTag, "BODY");
            bool basetag = TextUtil.W(cleanTag, "BASE");

            if (TextUtil.W(cleanTag, "PRE"))
                inPreformatted = true;

            if (TextUtil.W(cleanTag, "Style"))
                inStyle = true;

            for (int i = 0; i < parser.attributes.Y(); i++)
            {
                PrefixedAttribute curr = (PrefixedAttribute)parser.attributes.F(i);
                String name = curr.GetName();
                String value = curr.GetRawValue();

                if (value.ToLower(CultureInfo.InvariantCulture).StartsWith("file:///", System.StringComparison.Ordinal))
                {
                    value = TextUtil.X(value, "file:///".Length); // "file:///".length() == 8
                }
                htmlText.AppendText(" " + name);
                if (value.Length > 0)
                {
                    // A value is a web URL if it contains "://", or if it is relative, not a data:
                    // URI, and the current BASE URL contains "://"; web URLs are never embedded.
                    bool isWebURL = (value.IndexOf("://", System.StringComparison.Ordinal) >= 0);
                    if (!isWebURL && !TextUtil.ky(baseUrl) && !value.StartsWith("data:", System.StringComparison.Ordinal))
                        isWebURL = baseUrl.IndexOf("://", System.StringComparison.Ordinal) >= 0;

                    // Single quotes are used when the value contains a double quote after its
                    // first character.
                    char delimiter = (value.IndexOf("\"", System.StringComparison.Ordinal) > 0) ? '\'' : '"';

                    htmlText.AppendText("=" + delimiter);

                    // Local IMG sources are embedded; a data: source is converted only when
                    // convertImageDataToCid is set, and a failed conversion reports an error and
                    // writes no value.
                    if ((imgtag && !isWebURL) && TextUtil.W(name, "SRC"))
                    {
                        if (value.StartsWith("data:", System.StringComparison.Ordinal))
                        {
                            if (this.convertImageDataToCid)
                            {
                                var cid = this.AddDataImage(value);
                                if (TextUtil.ky(cid))
                                    FireError(0, "Failed to convert IMG data to CID: " + value);
                                else
                                    htmlText.AppendText("cid:" + cid);
                            }
                            else
                            {
                                htmlText.AppendText(value);
                            }
                        }
                        else
                            htmlText.AppendText("cid:" + this.AddImage(-1, CombinePath(baseUrl, value)));
                    }
                    else if ((linktag && !isWebURL) && TextUtil.W(name, "HREF") && value[0] != '/')
                    {
                        // we need to handle / in URL as the css folder directory isn't specified in the relative path shown
                        htmlText.AppendText("cid:" + this.AddLink(-1, CombinePath(baseUrl, value)));
                    }
                    else if ((bodytag && !isWebURL) && TextUtil.W(name, "BACKGROUND"))
                    {
                        if (this.IsImageFile(value))
                            htmlText.AppendText("cid:" + this.AddImage(-1, CombinePath(baseUrl, value)));
                        else
                            htmlText.AppendText("cid:" + this.AddLink(-1, CombinePath(baseUrl, value)));
                    }
                    else if (basetag && TextUtil.W(name, "HREF"))
                    {
                        baseUrl = value;
                        htmlText.AppendText(value);
                    }
                    else
                    {
                        // Other attribute values are copied with placeholder characters turned
                        // back into entities.
                        char[] cvalue = value.ToCharArray();

                        for (int x = 0; x < cvalue.Length; x++)
                        {
                            switch (cvalue[x])
                            {
                                case (char)1:
                                    {
                                        htmlText.AppendText("&lt;");
                                        break;
                                    }

                                case (char)2:
                                    {
                                        htmlText.AppendText("&gt;");
                                        break;
                                    }

                                case (char)3:
                                    {
                                        htmlText.AppendText("&amp;");
                                        break;
                                    }

                                case (char)4:
                                    {
                                        htmlText.AppendText("&nbsp;");
                                        break;
                                    }

                                case (char)5:
                                    {
                                        htmlText.AppendText("&quot;");
                                        break;
                                    }

                                default:
                                    {
                                        htmlText.AppendChar(cvalue[x]);
                                        break;
                                    }
                            }
                        }
                    }

                    htmlText.AppendChar(delimiter);
                }
            }

            htmlText.AppendText(">");

            // P adds a blank line and block tags add one line break; LI, DT and DD also get the
            // two-space indent below.
            if (TextUtil.W(cleanTag, "P"))
            {
                plainText.AppendText("\r\n\r\n");
            }
            else if (TextUtil.W(cleanTag, "BR") || TextUtil.W(cleanTag, "LI") || TextUtil.W(cleanTag, "DT") || TextUtil.W(cleanTag, "DD") || TextUtil.W(cleanTag, "UL") ||
                TextUtil.W(cleanTag, "H1") || TextUtil.W(cleanTag, "H2") || TextUtil.W(cleanTag, "H3") || TextUtil.W(cleanTag, "H4") || TextUtil.W(cleanTag, "H5") || TextUtil.W(cleanTag, "H6") || TextUtil.W(cleanTag, "H7") || TextUtil.W(cleanTag, "H8") || TextUtil.W(cleanTag, "H9") ||
                TextUtil.W(cleanTag, "DIV") || TextUtil.W(cleanTag, "OL") || TextUtil.W(cleanTag, "TR"))
            {
                plainText.AppendText("\r\n");
            }

            if (TextUtil.W(cleanTag, "TD") || TextUtil.W(cleanTag, "TH") || TextUtil.W(cleanTag, "LI") || TextUtil.W(cleanTag, "DT") || TextUtil.W(cleanTag, "DD"))
            {
                plainText.AppendText("  ");
            }
        }

        /// <summary>
        /// End-tag callback: clears the PRE and Style flags and writes a closing tag only when
        /// IsComplete is false.
        /// </summary>
        public void SetOptions(String document, String origTag, String cleanTag, bool IsComplete)
        {
            if (TextUtil.W(cleanTag, "PRE"))
            {
                inPreformatted = false;
            }

            if (TextUtil.W(cleanTag, "Style"))
            {
                inStyle = false;
            }

            if (!IsComplete)
            {
                htmlText.AppendText("</" + cleanTag + ">");
            }
        }

        /// <summary>
        /// Writes processing-instruction data back into the HTML.
        /// </summary>
        public void CreateFolder(String data)
        {
            htmlText.AppendText("<?" + data + ">");
        }

        /// <summary>
        /// Writes comment text back into the HTML unchanged.
        /// </summary>
        public void RemovePath(String data)
        {
            htmlText.AppendText("<!--" + data + "-->");
        }

        /// <summary>
        /// Tags starting with "if" or equal to "endif" are written as &lt;![tag]&gt;; others are
        /// written with their data as &lt;![ tag [data]]&gt;.
        /// </summary>
        public void SetMode(String tag, String data)
        {
            if (tag.ToLower(CultureInfo.InvariantCulture).StartsWith("if", System.StringComparison.Ordinal) || TextUtil.W(tag, "endif"))
            {
                htmlText.AppendText("<![" + tag + "]>");
            }
            else
            {
                htmlText.AppendText("<![ " + tag + " [" + data + "]]>");
            }
        }

        /// <summary>
        /// Writes declaration data back into the HTML.
        /// </summary>
        public void RenameFile(String data)
        {
            htmlText.AppendText("<!" + data + ">");
        }

        /// <summary>
        /// Case-insensitive check of the trimmed name against five image extensions.
        /// </summary>
        private bool IsImageFile(String file)
        {
            file = file.ToLower(CultureInfo.InvariantCulture).Trim();
            if (file.EndsWith(".jpg", System.StringComparison.Ordinal) || file.EndsWith(".bmp", System.StringComparison.Ordinal) || file.EndsWith(".png", System.StringComparison.Ordinal) ||
                file.EndsWith(".gif", System.StringComparison.Ordinal) || file.EndsWith(".jpeg", System.StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }
        #endregion html2text interface methods
    }
}
