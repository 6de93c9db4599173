/*
 * Drives an SMTP session: it connects, may upgrade the link with STARTTLS, authenticates with a
 * mechanism chosen by TransferMode, builds the message header block from the stored fields, and
 * sends the envelope commands, headers and body. Public entry points such as Send and Disconnect
 * go through PerformAction, which marks one action as busy under SyncRoot, runs it, then
 * disconnects unless yE() held beforehand or the action was a plain connect, and rethrows the
 * stored error. SendCommandAndCheckReply checks each reply, reading continuation lines and
 * throwing on codes other than 1xx, 2xx or 3xx. When queueStream is set, commands and data are
 * written to that stream with no connection and no reply checks. Traffic and progress are
 * forwarded to an optional IConnectionEvents owner.
 */
using System;
using System.IO;

namespace Asn1Codec
{
    internal class SmtpClient : ProtocolClient
    {
        /// <summary>
        /// Zero means idle; any other value is the action code PerformAction is running. It is read
        /// and written under SyncRoot so that only one action runs at a time.
        /// SendCommandAndCheckReply also reads it to detect an EXPN (action 5).
        /// </summary>
        private int currentAction = 0;
        /// <summary>
        /// Line length used for folding headers when foldHeaders is true, and always for the EXPN
        /// and VRFY arguments.
        /// </summary>
        private int maxHeaderLength = 72;
        private bool useEhlo = true;
        /// <summary>
        /// These three flags decide whether a failed RCPT TO aborts the send, one per recipient
        /// rank: To is 0, Cc is 1 and Bcc is 2. By default Bcc failures are only reported.
        /// </summary>
        private bool stopOnToErrors = true;
        private bool stopOnCcErrors = true;
        private bool stopOnBccErrors = false;
        private string fromAddress = "";
        private string replyTo = "";
        private string subject = "";
        private string otherHeaders = "";
        private string bodyText = "";
        private string helloName = "";
        private string customCommand = "";
        private string user = "";
        private string password = "";
        private string returnPath = "";
        /// <summary>
        /// When non-null, TransmitMessage writes every command and all message data into this
        /// stream instead of sending them, and PerformAction skips connecting.
        /// </summary>
        private ByteStream queueStream = null;
        private bool keepQueue = false;
        /// <summary>
        /// A null value means the body must be rebuilt from bodyText by GetBodyBytes; SetBodyText
        /// sets it to null.
        /// </summary>
        private byte[] bodyBytes = SecurityProviderBase.EmptyBytes;
        private string returnReceiptTo = "";
        private string dispositionNotificationTo = "";
        private int priority = 0;
        private int importance = 0;
        private int sensitivity = 0;
        private IConnectionEvents events = null;
        /// <summary>
        /// Holds the data of the most recent block reported through OnBlock; the read-only
        /// TransferText config key returns it as text.
        /// </summary>
        protected internal byte[] lastResponseBytes = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// The value "*" asks BuildHeaders to use a generated value kept in autoDate. Any other
        /// value is written verbatim, and an empty string suppresses the Date header. messageId and
        /// autoMessageId follow the same rule.
        /// </summary>
        private string date = "*";
        private string autoDate = "";
        private string messageId = "*";
        private string autoMessageId = "";
        private bool allowEmptyTo = false;
        /// <summary>
        /// One list holds To, Cc and Bcc entries, told apart by each MailboxAddress rank (0, 1, 2).
        /// The address setters and getters all work on this same list with their rank.
        /// </summary>
        private ObjectList recipients = new ObjectList();
        /// <summary>
        /// Parsed copy of the last header block BuildHeaders produced, rebuilt whenever
        /// messageHeaders changes.
        /// </summary>
        private ObjectList headerList = new ObjectList();
        private string messageHeaders = "";
        private bool foldHeaders = true;
        private bool sendRset = true;
        private string authorizationIdentity = "";
        private string messageIdAlgorithm = "SHA1";
        /// <summary>
        /// While true, SendCommandAndCheckReply reports "[hidden]" instead of the command text;
        /// SendHidden sets it and clears it again.
        /// </summary>
        private bool hideCommand = false;
        /// <summary>
        /// Events are wired only when the owner implements IConnectionEvents; otherwise every
        /// notification override below does nothing.
        /// </summary>
        public SmtpClient(object owner, object syncRoot) : base(owner, syncRoot)
        {
            if (owner is IConnectionEvents)
            {
                events = (IConnectionEvents)owner;
            }
            Initialize();
        }
        public override void Reset()
        {
            Initialize();
        }
        /// <summary>
        /// Restores every setting and per-message field to its default, so Reset returns the client
        /// to its constructed state, not just clearing the current message.
        /// </summary>
        private void Initialize()
        {
            currentAction = 0;
            maxHeaderLength = 72;
            this.useEhlo = true;
            this.stopOnToErrors = true;
            stopOnCcErrors = true;
            stopOnBccErrors = false;
            fromAddress = "";
            replyTo = "";
            subject = "";
            otherHeaders = "";
            bodyText = "";
            helloName = "";
            customCommand = "";
            user = "";
            password = "";
            returnPath = "";
            queueStream = null;
            keepQueue = false;
            bodyBytes = SecurityProviderBase.EmptyBytes;
            this.returnReceiptTo = "";
            this.dispositionNotificationTo = "";
            priority = 0;
            this.importance = 0;
            sensitivity = 0;
            date = "*";
            autoDate = "";
            this.messageId = "*";
            autoMessageId = "";
            allowEmptyTo = false;
            recipients = new ObjectList();
            headerList = new ObjectList();
            messageHeaders = "";
            foldHeaders = true;
            sendRset = true;
            authorizationIdentity = "";
            messageIdAlgorithm = "SHA1";
            gM(SecurityProviderBase.CrLfBytes);
            // Failures from these two calls are swallowed, so initialization finishes even if they
            // throw ErrorCodeException.
            try
            {
                gA(4096);
                gV(25);
            }
            catch (ErrorCodeException)
            {
            }
            // Runs after the field defaults above, so recipients is already a fresh list when
            // ClearFields empties it.
            ClearFields();
            base.ResultMode = 25;
        }
        public override void SetTransferMode(int mode)
        {
            if (mode == 6)
            {
                base.E = true;
            }
            base.SetTransferMode(mode);
        }
        /// <summary>
        /// Each config key is tested in turn. When a() returns true the branch returns the current
        /// value as text; otherwise it stores the value read from config and falls through to
        /// return an empty string. Keys that match nothing here go to base.ApplyConfig.
        /// </summary>
        protected internal override string ApplyConfig(ConfigReader config)
        {
            bool skip = !config.Y("KeepQueue");
            if (!skip)
            {
                skip = !config.a();
                if (!skip)
                {
                    // Booleans are returned through string concatenation, which gives "True" or
                    // "False".
                    return "" + keepQueue;
                }
                keepQueue = config.M();
            }
            else
            {
                skip = !config.Y("MaxHeaderLength");
                if (!skip)
                {
                    skip = !config.a();
                    if (!skip)
                    {
                        return "" + this.GetMaxLineLength();
                    }
                    this.SetMaxLineLength(config.Y());
                }
                else
                {
                    skip = !config.Y("AllowEmptyTo");
                    if (!skip)
                    {
                        skip = !config.a();
                        if (!skip)
                        {
                            return "" + this.GetAllowEmptyTo();
                        }
                        this.SetAllowEmptyTo(config.M());
                    }
                    else
                    {
                        skip = !config.Y("Hello");
                        if (!skip)
                        {
                            skip = !config.a();
                            if (!skip)
                            {
                                return "" + GetHelloName();
                            }
                            SetHelloName(config.N());
                        }
                        else
                        {
                            skip = !config.Y("StopOnBccErrors");
                            if (!skip)
                            {
                                skip = !config.a();
                                if (!skip)
                                {
                                    return "" + stopOnBccErrors;
                                }
                                stopOnBccErrors = config.M();
                            }
                            else
                            {
                                skip = !config.Y("StopOnToErrors");
                                if (!skip)
                                {
                                    skip = !config.a();
                                    if (!skip)
                                    {
                                        return "" + this.stopOnToErrors;
                                    }
                                    this.stopOnToErrors = config.M();
                                }
                                else
                                {
                                    skip = !config.Y("StopOnCcErrors");
                                    if (!skip)
                                    {
                                        skip = !config.a();
                                        if (!skip)
                                        {
                                            return "" + stopOnCcErrors;
                                        }
                                        stopOnCcErrors = config.M();
                                    }
                                    else
                                    {
                                        skip = !config.Y("OtherHeaders");
                                        if (!skip)
                                        {
                                            skip = !config.a();
                                            if (!skip)
                                            {
                                                return this.GetOtherHeaders();
                                            }
                                            SetOtherHeaders(config.G());
                                        }
                                        else
                                        {
                                            skip = !config.Y("ReturnPath");
                                            if (!skip)
                                            {
                                                skip = !config.a();
                                                if (!skip)
                                                {
                                                    return GetReturnPath();
                                                }
                                                this.SetReturnPath(config.G());
                                            }
                                            else
                                            {
                                                skip = !config.Y("FoldHeaders");
                                                if (!skip)
                                                {
                                                    skip = !config.a();
                                                    if (!skip)
                                                    {
                                                        return "" + foldHeaders;
                                                    }
                                                    foldHeaders = config.M();
                                                }
                                                else
                                                {
                                                    skip = !config.Y("AuthorizationIdentity");
                                                    if (!skip)
                                                    {
                                                        skip = !config.a();
                                                        if (!skip)
                                                        {
                                                            return "" + authorizationIdentity;
                                                        }
                                                        authorizationIdentity = config.N();
                                                    }
                                                    else
                                                    {
                                                        skip = !config.Y("MessageIdAlgorithm");
                                                        if (!skip)
                                                        {
                                                            skip = !config.a();
                                                            if (!skip)
                                                            {
                                                                return messageIdAlgorithm;
                                                            }
                                                            messageIdAlgorithm = config.N();
                                                        }
                                                        else
                                                        {
                                                            skip = !config.Y("SendRSET");
                                                            if (!skip)
                                                            {
                                                                skip = !config.a();
                                                                if (!skip)
                                                                {
                                                                    return "" + sendRset;
                                                                }
                                                                sendRset = config.M();
                                                            }
                                                            else
                                                            {
                                                                // MessageHeadersString and TransferText can only be
                                                                // read. If one of them is named but a() is false,
                                                                // the tests fail and the key ends up at
                                                                // base.ApplyConfig.
                                                                skip = !config.Y("MessageHeadersString") || !config.a();
                                                                if (!skip)
                                                                {
                                                                    // Reading this key builds the header block with
                                                                    // generate false, so any date or message ID shown is
                                                                    // the one kept from the last send, if there is one.
                                                                    return this.GetMessageHeaders();
                                                                }
                                                                skip = !config.Y("TransferText") || !config.a();
                                                                if (!skip)
                                                                {
                                                                    return TextUtil.kV(this.lastResponseBytes);
                                                                }
                                                                return base.ApplyConfig(config);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return "";
        }
        public override void Disconnect()
        {
            this.PerformAction(2);
        }
        public virtual void Send()
        {
            this.PerformAction(3);
        }
        /// <summary>
        /// Sends a line and reports both it and the reply, but checks no reply code; it is used to
        /// finish a failed XOAUTH2 exchange, where an error must not interrupt the required empty
        /// response.
        /// </summary>
        private void SendUnchecked(string command)
        {
            OnReply(0, command);
            this.SendCommand(command, "\r\n");
            OnReply(1, ResponseText);
        }
        internal void SendCommand(string command)
        {
            this.SendCommandAndCheckReply(command, null);
        }
        /// <summary>
        /// The try/finally clears the flag even when the command fails, so later commands are not
        /// hidden from the reply log.
        /// </summary>
        private void SendHidden(string command)
        {
            hideCommand = true;
            try
            {
                SendCommand(command);
            }
            finally
            {
                hideCommand = false;
            }
        }
        /// <summary>
        /// With a target stream the command plus CRLF is only written to that stream and no reply
        /// is read; IO failures become error 304. Otherwise the command is sent and replies are
        /// read in a loop. A reply starting with 3 returns at once. A reply starting with 2 returns
        /// unless its fourth character is '-', which marks a multi-line reply, so "250-SIZE" waits
        /// for more and "250 OK" returns. A reply starting with 1 keeps waiting. An empty reply or
        /// any other first digit throws error 161.
        /// </summary>
        internal void SendCommandAndCheckReply(string command, ByteStream target)
        {
            bool failed;
            int length;
            // A null command is not reported, and the reply loop still runs. This lets callers
            // check the server's first reply without naming a command.
            if (command != null) OnReply(0, hideCommand ? "[hidden]" : command);
            if (target != null)
            {
                try
                {
                    target.rr(TextUtil.kP(command + "\r\n"));
                }
                catch (IOException ex)
                {
                    throw new ErrorCodeException(304, ex.Message);
                }
            }
            else
            {
                this.SendCommand(command, "\r\n");
                failed = false;
                while (true)
                {
                    OnReply(1, ResponseText);
                    length = ResponseText.Length;
                    if (length > 0)
                    {
                        char code = ResponseText[0];
                        if (code == '3')
                        {
                            return;
                        }
                        if (code == '2')
                        {
                            bool continued = false;
                            if (length > 3)
                            {
                                // During EXPN each 2xx line, without its first four characters,
                                // goes to NotifyResponse, so every expanded address reaches the
                                // events owner.
                                if (currentAction == 5)
                                {
                                    this.NotifyResponse(TextUtil.X(ResponseText, 4));
                                }
                                continued = ResponseText[3] == '-';
                            }
                            if (!continued)
                            {
                                return;
                            }
                        }
                        else if (code != '1')
                        {
                            failed = true;
                        }
                    }
                    else
                    {
                        failed = true;
                    }
                    if (failed)
                    {
                        throw new ErrorCodeException(161, "SMTP protocol error. " + ResponseText + ".");
                    }
                    this.WaitForResponse();
                }
            }
        }
        /// <summary>
        /// When useEhlo is set, any exception from EHLO, including a rejecting reply, falls back to
        /// HELO with the same host name.
        /// </summary>
        private void SendHello(string hostName)
        {
            if (this.useEhlo)
            {
                try
                {
                    SendCommand("EHLO " + hostName);
                }
                catch (Exception)
                {
                    SendCommand("HELO " + hostName);
                }
            }
            else
            {
                SendCommand("HELO " + hostName);
            }
        }
        private string ExtractAddress(string address)
        {
            int start = address.IndexOf('<') + 1;
            int end = address.IndexOf('>');
            bool found = !(end == -1);
            if (!found)
            {
                end = address.Length;
            }
            found = end - start <= 256;
            if (!found)
            {
                end = start + 256;
            }
            return TextUtil.l(address, start, end);
        }
        private ObjectList ParseHeaderList(string headers)
        {
            ObjectList list = new ObjectList();
            HeaderCodec.Parse(list, headers);
            return list;
        }
        public string GetMessageHeaders()
        {
            BuildHeaders(false);
            return messageHeaders;
        }
        /// <summary>
        /// When foldHeaders is false the line length becomes int.MaxValue, so no limit is applied.
        /// Encoded headers give name and value separately to MimeUtil.e; unencoded ones give the
        /// joined text to MimeUtil.b.
        /// </summary>
        private string FormatHeader(string name, string value, bool encode)
        {
            int lineLength = foldHeaders ? maxHeaderLength : int.MaxValue;
            if (encode)
            {
                return MimeUtil.e(name, value, lineLength);
            }
            else
            {
                return MimeUtil.b(name + value, lineLength);
            }
        }
        /// <summary>
        /// messageIdAlgorithm selects the code passed to GenerateToken: 6 for "md5", 15 for
        /// "sha256", and 7 for anything else, including the default "SHA1". The token is combined
        /// with fromAddress and wrapped in angle brackets.
        /// </summary>
        private string GenerateMessageId()
        {
            int algorithm = 7;
            bool other = !TextUtil.W("md5", messageIdAlgorithm);
            if (!other) algorithm = 6;
            else
            {
                other = !TextUtil.W("sha256", messageIdAlgorithm);
                if (!other) algorithm = 15;
            }
            return "<" + AddressHelper2.NormalizeAddress(AddressHelper2.GenerateToken(this, algorithm), fromAddress) + ">";
        }
        /// <summary>
        /// With generate true (a real send), a new date and message ID are produced for fields set
        /// to "*". With generate false, the values kept from the last generation are reused, or the
        /// header is left out if none exists yet.
        /// </summary>
        public void BuildHeaders(bool generate)
        {
            TextBuffer headers;
            string toList;
            int contentTypeIndex;
            string dateText, messageIdText, ccList;
            bool hasContentType;
            // otherHeaders starting with CRLF replaces the generated block entirely. No To, From,
            // Date or other headers are built; the text after the first two characters, as
            // returned by TextUtil.X, becomes messageHeaders.
            if (this.GetOtherHeaders().StartsWith("\r\n", StringComparison.Ordinal))
            {
                messageHeaders = TextUtil.X(this.GetOtherHeaders(), 2);
                headerList = this.ParseHeaderList(messageHeaders);
            }
            else
            {
                headers = new TextBuffer();
                // ReceiveResponse returns the formatted rank-0 (To) addresses. Bcc addresses are
                // never written into headers; they only become RCPT TO commands.
                toList = ReceiveResponse();
                if (toList.Length > 0)
                {
                    headers.AppendText(FormatHeader("To: ", toList, true) + "\r\n");
                }
                if (fromAddress.Length > 0)
                {
                    headers.AppendText(FormatHeader("From: ", fromAddress, true) + "\r\n");
                }
                if (MimeUtil.J().Length > 0)
                {
                    // A default Content-Type is added only if otherHeaders does not already start
                    // a line with "content-type:", in any case. For "X-A: 1\r\nContent-Type: x"
                    // the match is at 8 and the CRLF before it is at 6, so 6+2 equals 8 and no
                    // default is added. For "X-N: content-type: y" the match is at 5 with no
                    // earlier CRLF, so -1+2 is not 5 and the default is added.
                    contentTypeIndex = this.GetOtherHeaders().ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("content-type:", StringComparison.Ordinal);
                    hasContentType = contentTypeIndex != -1 && (contentTypeIndex <= 0 || this.GetOtherHeaders().LastIndexOf("\r\n", contentTypeIndex, StringComparison.Ordinal) + 2 == contentTypeIndex);
                    if (!hasContentType)
                    {
                        headers.AppendText(FormatHeader("Content-Type: ", "text/plain; charset=" + MimeUtil.J(), false) + "\r\n");
                    }
                }
                if (subject.Length > 0)
                {
                    headers.AppendText(FormatHeader("Subject: ", subject, true) + "\r\n");
                }
                if (replyTo.Length > 0)
                {
                    headers.AppendText(FormatHeader("Reply-To: ", replyTo, true) + "\r\n");
                }
                dateText = "";
                if (date.Equals("*"))
                {
                    if (generate)
                    {
                        autoDate = DateValue.FormatDefault();
                    }
                    if (autoDate.Length > 0)
                    {
                        dateText = autoDate;
                    }
                }
                else
                {
                    dateText = date;
                }
                if (dateText.Length > 0)
                {
                    headers.AppendText(FormatHeader("Date: ", dateText, false) + "\r\n");
                }
                messageIdText = "";
                if (this.messageId.Equals("*"))
                {
                    if (generate)
                    {
                        autoMessageId = GenerateMessageId();
                    }
                    if (autoMessageId.Length > 0)
                    {
                        messageIdText = autoMessageId;
                    }
                }
                else
                {
                    messageIdText = this.messageId;
                }
                if (messageIdText.Length > 0)
                {
                    headers.AppendText(FormatHeader("Message-Id: ", messageIdText, false) + "\r\n");
                }
                ccList = GetCcAddresses();
                if (ccList.Length > 0)
                {
                    headers.AppendText(FormatHeader("Cc: ", ccList, true) + "\r\n");
                }
                // These two headers are written as they are, without folding or encoding.
                if (this.returnReceiptTo.Length > 0)
                {
                    headers.AppendText("Return-Receipt-To: " + this.returnReceiptTo + "\r\n");
                }
                if (this.dispositionNotificationTo.Length > 0)
                {
                    headers.AppendText("Disposition-Notification-To: " + this.dispositionNotificationTo + "\r\n");
                }

                // Only values 1 to 3 produce a header; 0, the default, and any other value add
                // nothing. The same holds for importance and sensitivity below.
                switch (priority)
                {
                    case 1:
                        headers.AppendText("Priority: Normal\r\n");
                        break;
                    case 2:
                        headers.AppendText("Priority: Urgent\r\n");
                        break;
                    case 3:
                        headers.AppendText("Priority: Non-Urgent\r\n");
                        break;
                }
                
                switch (this.importance)
                {
                    case 1:
                        headers.AppendText("Importance: High\r\n");
                        break;
                    case 2:
                        headers.AppendText("Importance: Normal\r\n");
                        break;
                    case 3:
                        headers.AppendText("Importance: Low\r\n");
                        break;
                }
                
                switch (sensitivity)
                {
                    case 1:
                        headers.AppendText("Sensitivity: Personal\r\n");
                        break;
                    case 2:
                        headers.AppendText("Sensitivity: Private\r\n");
                        break;
                    case 3:
                        headers.AppendText("Sensitivity: Company-Confidential\r\n");
                        break;
                }
                
                // otherHeaders is appended last and unchanged, so it must bring its own line
                // endings.
                if (this.GetOtherHeaders().Length > 0)
                {
                    headers.AppendText(this.GetOtherHeaders());
                }
                messageHeaders = headers.ToText();
                headerList = this.ParseHeaderList(messageHeaders);
            }
        }
        /// <summary>
        /// Checks that a sender and, unless allowEmptyTo is set, at least one rank-0 recipient
        /// exist before anything is sent. It then sends the envelope, the recipients, DATA, the
        /// header block and a blank line, the body, and the terminating dot line.
        /// </summary>
        private void TransmitMessage(string verb)
        {
            bool hasTo;
            int index;
            MailboxAddress recipient;
            string parameters;
            byte[] body;
            long fileLength, total;
            bool hasStream;
            ByteBuffer buffer;
            if (fromAddress.Length == 0)
            {
                throw new ErrorCodeException(164, "Please specify a sender (From).");
            }
            hasTo = false;
            for (index = 0; index < recipients.Y(); index++)
            {
                if (this.GetRecipient(index).GetRank() == 0)
                {
                    hasTo = true;
                    break;
                }
            }
            if (!(hasTo || allowEmptyTo))
            {
                throw new ErrorCodeException(165, "Please specify a recepient (To).");
            }
            // RSET is only sent on a live connection, since queued output gets no replies.
            if (queueStream == null)
            {
                if (sendRset) SendCommand("RSET");
            }
            // The envelope sender is returnPath when set, otherwise From, reduced to its bare
            // address by ExtractAddress.
            this.SendCommandAndCheckReply(verb + " FROM:<" + ExtractAddress(returnPath.Length > 0 ? returnPath : fromAddress) + ">", queueStream);
            for (index = 0; index < recipients.Y(); index++)
            {
                recipient = this.GetRecipient(index);
                // Recipients with an empty address are skipped, and their rank does not count
                // toward any error rule here.
                if (recipient.GetAddress().Length == 0)
                {
                    continue;
                }
                try
                {
                    // A non-empty recipient comment is appended after a space as extra RCPT TO
                    // parameters.
                    parameters = recipient.GetComment().Length > 0 ? " " + recipient.GetComment() : "";
                    this.SendCommandAndCheckReply("RCPT TO:<" + recipient.GetAddress() + ">" + parameters, queueStream);
                }
                catch (ErrorCodeException error)
                {
                    // A failure stops the send unless the flag for that rank is off. For example,
                    // a Bcc (rank 2) failure with stopOnBccErrors false is reported through
                    // ReportError and the loop goes on. A rank outside 0 to 2 always stops.
                    bool stop = (recipient.GetRank() != 0 || this.stopOnToErrors)
                        && (recipient.GetRank() != 1 || stopOnCcErrors)
                        && (recipient.GetRank() != 2 || stopOnBccErrors);
                    if (!stop)
                    {
                        ReportError(error);
                    }
                    else
                    {
                        throw error;
                    }
                }
            }
            // On a live connection DATA must get a 3xx reply, which SendCommandAndCheckReply
            // accepts and returns on.
            this.SendCommandAndCheckReply("DATA", queueStream);
            this.SendTextTo(this.GetMessageHeaders() + "\r\n", queueStream);
            body = this.GetBodyBytes();
            fileLength = base.GetInputLength();
            // The total counts the in-memory body plus the input file. A readable InputStream is
            // used only when there is no file, so the two sources never both come from input.
            total = fileLength + body.Length;
            hasStream = fileLength == 0 && InputStream != null && InputStream.b != null && InputStream.b.CanRead;
            if (total != 0 || hasStream)
            {
                ChunkBuffers[0].total = total;
                BytesTransferred = 0;
                OnStateChanged(0);
                // Only the in-memory body bytes pass through MailCharsetCodec.StuffDots here; the
                // file and stream parts are handed to StartTransfer and TransferFromStream as they
                // are.
                buffer = new ByteBuffer().U(body);
                SendBytesTo(MailCharsetCodec.StuffDots(buffer).U(), 2, queueStream);
                if (fileLength != 0)
                {
                    StartTransfer(InputPath, 2, 1, false, queueStream);
                }
                if (hasStream)
                {
                    // Exceptions from streaming the input are swallowed, so the message is still
                    // terminated with the dot line below.
                    try
                    {
                        TransferFromStream(InputStream, 2, 1, false, queueStream);
                    }
                    catch (Exception)
                    {
                    }
                }
                OnProgress(0);
            }
            // The CRLF before "." ends the last body line, so the dot line stands alone; the
            // server's reply to it is checked as usual.
            this.SendTextTo("\r\n", queueStream);
            this.SendCommandAndCheckReply(".", queueStream);
        }
        /// <summary>
        /// BuildHeaders(true) runs first so each send gets a fresh date and message ID when those
        /// fields are "*". Action 3 sends with MAIL, 7 with SAML, 8 with SOML and 9 with SEND; any
        /// other value sends nothing.
        /// </summary>
        private void SendMessage(int action)
        {
            BuildHeaders(true);
            
            switch (action)
            {
                case 8:
                    TransmitMessage("SOML");
                    break;
                case 7:
                    TransmitMessage("SAML");
                    break;
                case 9:
                    TransmitMessage("SEND");
                    break;
                case 3:
                    TransmitMessage("MAIL");
                    break;
            }
        }
        /// <summary>
        /// The To list is the EXPN argument, folded to maxHeaderLength; each reply line reaches
        /// NotifyResponse through the action-5 check in SendCommandAndCheckReply.
        /// </summary>
        private void Expand()
        {
            SendCommand(MimeUtil.e("EXPN ", ReceiveResponse(), maxHeaderLength));
        }
        /// <summary>
        /// After the VRFY reply passes the check, the whole recipient list, Cc and Bcc included, is
        /// replaced by one MailboxAddress built from the reply text.
        /// </summary>
        private void Verify()
        {
            SendCommand(MimeUtil.e("VRFY ", ReceiveResponse(), maxHeaderLength));
            recipients.Clear();
            recipients.Add(new MailboxAddress("", ResponseText, "", 0));
        }
        /// <summary>
        /// Clears only per-message data. Connection and session settings such as helloName, user,
        /// password, the stop flags, folding and queueStream stay as they are. bodyBytes becomes an
        /// empty array, not null, so the body reads back as empty.
        /// </summary>
        protected internal virtual void ClearFields()
        {
            autoMessageId = "";
            autoDate = "";
            returnPath = "";
            returnReceiptTo = "";
            dispositionNotificationTo = "";
            InputPath = "";
            bodyText = "";
            bodyBytes = SecurityProviderBase.EmptyBytes;
            otherHeaders = "";
            subject = "";
            replyTo = "";
            fromAddress = "";
            this.messageId = "*";
            date = "*";
            priority = 0;
            importance = 0;
            sensitivity = 0;
            recipients.Clear();
        }
        internal override void DetermineState()
        {
            afr = 3;
        }
        /// <summary>
        /// Does nothing when yE() returns true. Otherwise it connects, reads the first reply, sends
        /// the hello, may run STARTTLS, and then authenticates according to TransferMode. Any
        /// ErrorCodeException forces a disconnect before being rethrown.
        /// </summary>
        private void ConnectAndAuthenticate()
        {
            string hostName;
            bool greeted;
            MultiFormatCodec codec;
            string challenge, response, servicePrincipal;
            XOAuth2Mechanism xoauth;
            string details;
            PlainSaslMechanism plain;
            if (!yE())
            {
                // With no helloName set, the local host name is used in EHLO/HELO.
                hostName = helloName;
                if (helloName.Length == 0)
                {
                    hostName = NetworkHelper.GetHostName();
                }
                OnReply(2, "Connecting to mail server.");
                this.EnsureConnected();
                greeted = false;
                try
                {
                    bool startTls = false;
                    // For CD() 0, STARTTLS is used on the well-known submission ports 25 and 587
                    // and CF() is called on any other port. For 1, CF() is called before anything
                    // is read. For 2, STARTTLS is always used.
                    switch (CD())
                    {
                        case 0:
                            startTls = yV() == 25 || yV() == 587;
                            if (!startTls)
                            {
                                CF();
                            }
                            break;
                        case 1:
                            CF();
                            break;
                        case 2:
                            startTls = true;
                            break;
                    }
                    if (startTls)
                    {
                        // The greeting is checked and a hello sent before STARTTLS. The hello at
                        // the end of this block is then sent again after CF(), because an SMTP
                        // session starts over after STARTTLS. The greeted flag stops the first
                        // reply from being read twice.
                        SendCommand(null);
                        greeted = true;
                        this.SendHello(hostName);
                        SendCommand("STARTTLS");
                        CF();
                    }
                    if (!greeted)
                    {
                        SendCommand(null);
                    }
                    this.SendHello(hostName);
                    codec = new MultiFormatCodec(null, SyncRoot);
                    codec.SetMode(1);
                    codec.SetBase64LineBreak(false);
                    switch (TransferMode)
                    {
                        case 0:
                            // AUTH LOGIN is attempted only when both user and password are
                            // non-empty; otherwise this mode sends no AUTH command at all.
                            if (user.Length > 0 && password.Length > 0)
                            {
                                // The codec is set to base64 without line breaks. The user name is
                                // sent through SendCommand and so appears in the reply log, while
                                // the password goes through SendHidden.
                                SendCommand("AUTH LOGIN");
                                codec.WriteEscaped(TextUtil.kP(user));
                                codec.Run(2);
                                SendCommand(TextUtil.kV(codec.IsBlocking()));
                                codec.WriteEscaped(TextUtil.kP(password));
                                codec.Run(2);
                                SendHidden(TextUtil.kV(codec.IsBlocking()));
                            }
                            break;
                        case 1:
                            SendCommand("AUTH CRAM-MD5");
                            // The CRAM-MD5 challenge is the text after the first space of the 334
                            // reply, passed as bytes to BuildCramMd5Response along with the user
                            // and password.
                            challenge = TextUtil.X(ResponseText, ResponseText.IndexOf(" ", StringComparison.Ordinal) + 1);
                            response = TextUtil.kV(BuildCramMd5Response(TextUtil.kP(challenge), user, password));
                            SendHidden(response);
                            break;
                        case 2:
                            // NTLM takes two steps: the first token goes with the AUTH command,
                            // and the second is built from the server's reply text from its first
                            // space onward.
                            SendCommand("AUTH NTLM " + H("NTLM", user, password, yy(), ""));
                            SendHidden(H("NTLM", user, password, yy(), TextUtil.X(ResponseText, ResponseText.IndexOf(" ", StringComparison.Ordinal))));
                            break;
                        case 6:
                            servicePrincipal = Ca();
                            // A missing or empty principal from Ca() falls back to "SMTP/" plus
                            // yy().
                            if (servicePrincipal == null || servicePrincipal.Length == 0) servicePrincipal = "SMTP/" + yy();
                            SendHidden("AUTH GSSAPI " + H("Kerberos", user, password, servicePrincipal, ""));
                            SendHidden(d(TextUtil.X(ResponseText, ResponseText.IndexOf(" ", StringComparison.Ordinal) + 1), user));
                            break;
                        case 7:
                            xoauth = new XOAuth2Mechanism();
                            xoauth.SetWrapMode(1);
                            SendHidden("AUTH XOAUTH2 " + xoauth.BuildResponse(user, password, authorizationIdentity));
                            // A 334 reply to the XOAUTH2 credentials carries error details instead
                            // of success. The client must answer with an empty line to end the
                            // exchange, and then the details are thrown as error 161.
                            if (ResponseText.StartsWith("334 ", StringComparison.Ordinal))
                            {
                                details = TextUtil.X(ResponseText, 4);
                                details = details.Trim();
                                details = TextUtil.kV(TextUtil.c(details));
                                SendUnchecked("\r\n");
                                throw new ErrorCodeException(161, "SMTP protocol error.  Invalid SASL XOAUTH2 credentials. " + details + ".");
                            }
                            break;
                        case 4:
                            plain = new PlainSaslMechanism();
                            plain.SetWrapMode(1);
                            SendHidden("AUTH PLAIN " + plain.BuildResponse(user, password, authorizationIdentity));
                            break;
                    }
                }
                catch (ErrorCodeException error)
                {
                    ForceDisconnect();
                    throw error;
                }
            }
        }
        /// <summary>
        /// Runs only when yE() returns true. Failures of QUIT and of gP(false) are ignored, so this
        /// method itself throws nothing from those two calls.
        /// </summary>
        private void ForceDisconnect()
        {
            if (yE())
            {
                try
                {
                    OnReply(2, "Forcing disconnection from SMTP server.");
                    SendCommand("QUIT");
                }
                catch (Exception)
                {
                }
                try
                {
                    gP(false);
                }
                catch (Exception)
                {
                }
            }
        }
        internal override void ResetState()
        {
            base.ResetState();
        }
        /// <summary>
        /// True when no action is running.
        /// </summary>
        public virtual bool GetInputLength()
        {
            return currentAction == 0;
        }
        /// <summary>
        /// Action 0 interrupts the running action without taking the lock or the busy check. Any
        /// other action is refused with error 166 while another runs. Otherwise ResetState runs and
        /// the action code is recorded under SyncRoot before the work starts.
        /// </summary>
        protected internal void PerformAction(int action)
        {
            bool keepConnection;
            ErrorCodeException error;
            if (action == 0)
            {
                RaiseInterrupt();
            }
            else
            {
                object syncRoot;
                System.Threading.Monitor.Enter(syncRoot = SyncRoot);
                try
                {
                    if (currentAction != 0)
                    {
                        throw new ErrorCodeException(166, "Busy performing current action.");
                    }
                    ResetState();
                    currentAction = action;
                }
                finally
                {
                    System.Threading.Monitor.Exit(syncRoot);
                }
                // Captured before the action runs: a connection that yE() did not report
                // beforehand is closed again afterwards, unless the action is 1 (connect only).
                keepConnection = yE() || action == 1;
                try
                {
                    switch (action)
                    {
                        case 3:
                        case 7:
                        case 8:
                        case 9:
                            // With a queue stream the message is written without connecting or
                            // authenticating.
                            if (queueStream == null) this.ConnectAndAuthenticate();
                            this.SendMessage(action);
                            break;
                        case 1:
                            this.ConnectAndAuthenticate();
                            break;
                        case 2:
                            ForceDisconnect();
                            break;
                        case 4:
                            ClearFields();
                            break;
                        case 5:
                            this.ConnectAndAuthenticate();
                            Expand();
                            break;
                        case 6:
                            this.ConnectAndAuthenticate();
                            this.Verify();
                            break;
                        case 10:
                            this.ConnectAndAuthenticate();
                            if (customCommand.Length > 0)
                            {
                                SendCommand(customCommand);
                            }
                            break;
                    }
                }
                finally
                {
                    // This cleanup also runs when the action throws. The stored LastError is
                    // rethrown under the lock, with gP(false) called first for error 201, and
                    // currentAction is always set back to 0 so the client is not left busy.
                    error = LastError;
                    if (!keepConnection) ForceDisconnect();
                    System.Threading.Monitor.Enter(syncRoot = SyncRoot);
                    try
                    {
                        try
                        {
                            if (error != null)
                            {
                                if (error.GetErrorCode() == 201)
                                {
                                    gP(false);
                                }
                                throw error;
                            }
                        }
                        finally
                        {
                            currentAction = 0;
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(syncRoot);
                    }
                    ThrowAndClearErrors();
                }
            }
        }
        public virtual int GetState()
        {
            return currentAction;
        }
        public MailboxAddress GetRecipient(int index)
        {
            EnsureRecipient(index);
            return (MailboxAddress)recipients.F(index);
        }
        /// <summary>
        /// An index outside the list throws error 202. A null entry at a valid index is passed a
        /// new MailboxAddress through recipients.i before GetRecipient reads it.
        /// </summary>
        internal void EnsureRecipient(int index)
        {
            bool valid = index >= 0 && index < recipients.Y();
            if (!valid)
            {
                throw new ErrorCodeException(202, "Invalid MessageRecipientIndex");
            }
            if (recipients.F(index) == null)
            {
                recipients.i(new MailboxAddress(), index);
            }
        }
        public ObjectList GetRecipients()
        {
            return recipients;
        }
        public string GetFrom()
        {
            return fromAddress;
        }
        public void SetFrom(string value)
        {
            fromAddress = value != null ? value : "";
        }
        /// <summary>
        /// Each of the three address setters passes the whole shared list with its rank (0 To, 1
        /// Cc, 2 Bcc), and a null value is treated as an empty string.
        /// </summary>
        public void SetToAddresses(string value)
        {
            AddressListParser.ReplaceAddresses(recipients, value != null ? value : "", 0);
        }
        public string ReceiveResponse()
        {
            return AddressListParser.FormatAddresses(recipients, 0);
        }
        public void SetCcAddresses(string value)
        {
            AddressListParser.ReplaceAddresses(recipients, value != null ? value : "", 1);
        }
        public string GetCcAddresses()
        {
            return AddressListParser.FormatAddresses(recipients, 1);
        }
        public void SetBccAddresses(string value)
        {
            AddressListParser.ReplaceAddresses(recipients, value != null ? value : "", 2);
        }
        public string GetBccAddresses()
        {
            return AddressListParser.FormatAddresses(recipients, 2);
        }
        public string GetReturnPath()
        {
            return returnPath;
        }
        public void SetReturnPath(string value)
        {
            returnPath = TextUtil.k(value);
        }
        public string GetReplyTo()
        {
            return replyTo;
        }
        public void SetReplyTo(string value)
        {
            replyTo = value != null ? value : "";
        }
        /// <summary>
        /// Shows the generated date when date is "*" and one exists; otherwise returns date as
        /// stored, which may itself be "*".
        /// </summary>
        public string GetDate()
        {
            if (!(!date.Equals("*") ? true : autoDate.Length <= 0))
            {
                return autoDate;
            }
            else return date;
        }
        public void SetDate(string value)
        {
            date = value;
        }
        public string GetSubject()
        {
            return subject;
        }
        public void SetSubject(string value)
        {
            subject = value != null ? value : "";
        }
        public virtual string GetOtherHeaders()
        {
            return otherHeaders;
        }
        public void SetOtherHeaders(string value)
        {
            StoreOtherHeaders(value);
        }
        protected internal void StoreOtherHeaders(string value)
        {
            otherHeaders = ProtocolClient.ExtractHeaderBlock(value);
        }
        /// <summary>
        /// Builds the bytes from bodyText only after SetBodyText has set bodyBytes to null. If
        /// MimeUtil.d throws ErrorCodeException the body becomes empty, and that result is kept
        /// until the next SetBodyText.
        /// </summary>
        public byte[] GetBodyBytes()
        {
            if (bodyBytes == null)
            {
                try
                {
                    bodyBytes = MimeUtil.d(bodyText);
                }
                catch (ErrorCodeException)
                {
                    bodyBytes = SecurityProviderBase.EmptyBytes;
                }
            }
            return bodyBytes;
        }
        /// <summary>
        /// When bytes exist they are decoded with the charset from MimeUtil.J, falling back to
        /// TextUtil.kV if that fails; otherwise the text set last is returned as is.
        /// </summary>
        public virtual string GetBodyText()
        {
            if (bodyBytes != null)
            {
                try
                {
                    return TextUtil.nn(bodyBytes, MimeUtil.J());
                }
                catch (ErrorCodeException)
                {
                    return TextUtil.kV(bodyBytes);
                }
            }
            else
            {
                return bodyText;
            }
        }
        public virtual void SetBodyText(string value)
        {
            bodyText = value != null ? value : "";
            bodyBytes = null;
        }
        public string GetHelloName()
        {
            return helloName;
        }
        public void SetHelloName(string value)
        {
            helloName = value != null ? value : "";
        }
        public bool GetAllowEmptyTo()
        {
            return allowEmptyTo;
        }
        public void SetAllowEmptyTo(bool value)
        {
            allowEmptyTo = value;
        }
        public int GetMaxLineLength()
        {
            return maxHeaderLength;
        }
        /// <summary>
        /// Negative values are clamped to 0.
        /// </summary>
        public void SetMaxLineLength(int value)
        {
            maxHeaderLength = value > 0 ? value : 0;
        }
        public void SetPriority(int value)
        {
            priority = value;
        }
        public int GetPriority()
        {
            return priority;
        }
        public string GetReturnReceiptTo()
        {
            return this.returnReceiptTo;
        }
        public void SetReturnReceiptTo(string value)
        {
            this.returnReceiptTo = TextUtil.k(value);
        }
        public int GetImportance()
        {
            return this.importance;
        }
        public void SetImportance(int value)
        {
            this.importance = value;
        }
        public string GetDispositionNotificationTo()
        {
            return this.dispositionNotificationTo;
        }
        public void SetDispositionNotificationTo(string value)
        {
            this.dispositionNotificationTo = TextUtil.k(value);
        }
        public override void OnMessage(string host, int port, string text, string extra)
        {
            if (events != null)
            {
                events.ConnectionStart(host, port, text);
            }
        }
        /// <summary>
        /// A non-zero code is reported as error 162 through ReportError, not thrown.
        /// </summary>
        public override void OnConnected(int code, string description)
        {
            if (code == 0)
            {
                OnReply(2, "Connected.");
            }
            else
            {
                ReportError(new ErrorCodeException(162, "Error communicating with server."));
            }
        }
        public override void OnDisconnected(int code, string description)
        {
            if (code == 0)
            {
                OnReply(2, "Disconnected.");
            }
            else
            {
                ReportError(new ErrorCodeException(162, "Error communicating with server."));
            }
        }
        public override void OnStateChanged(int direction)
        {
            if (events != null)
            {
                events.ConnectionTimeout(direction);
            }
        }
        /// <summary>
        /// Stores the block so the TransferText config key can return it, then reports the byte
        /// count and the percentage ChunkBuffers computes for that direction.
        /// </summary>
        public override void OnBlock(int direction, long bytesTransferred, byte[] data)
        {
            lastResponseBytes = data;

            if (events != null)
            {
                events.ConnectionFailed(direction, bytesTransferred, ChunkBuffers[direction].ComputePercent(bytesTransferred));
            }
        }
        public override void OnProgress(int direction)
        {
            if (events != null)
            {
                events.ConnectionReset(direction);
            }
        }
        public override void FireError(int code, string description)
        {
            if (events != null)
            {
                events.ConnectionNotice(code, description);
            }
        }
        public override void OnReply(int direction, string message)
        {
            if (events != null)
            {
                events.ConnectionBreak(direction, message);
            }
        }
        public virtual void NotifyResponse(string text)
        {
            if (events != null)
            {
                events.ConnectionWait(text);
            }
        }

        protected internal static byte[] greetingBytes = TextUtil.kH("220");
        protected internal static byte[] okBytes = TextUtil.kH("250");
        protected internal static byte[] emptyBytes = TextUtil.kH("");
    }
}
