using System;
using System.ComponentModel;
using System.Drawing.Design;
using Asn1Codec;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Gmail component: reads, searches, sends, drafts, imports and organises the messages of a Gmail mailbox
	/// through the Gmail API (https://gmail.googleapis.com/gmail/v1). The caller gives the OAuth access token in
	/// Authorization ("Bearer token"), e.g. one obtained with the Oauth component.
	/// </summary>
	[LicenseProvider(typeof(GmailExtraValues))]
	public class Gmail : Component, IMessageEvents
	{
		private GmailClient client;
		private ProxyAuthentication proxy;
		private FirewallSettings firewall;

		/// <summary>Fired for errors that happen while the component works in the background.</summary>
		public event EventHandler<GmailErrorEventArgs> Error;

		/// <summary>Fired with log messages; the LogLevel setting (Config) decides how much is logged.</summary>
		public event EventHandler<GmailLogEventArgs> Log;

		/// <summary>Fired for each header of a message that is listed or fetched.</summary>
		public event EventHandler<GmailMessageHeaderEventArgs> MessageHeader;

		/// <summary>Fired for each message that is listed or fetched.</summary>
		public event EventHandler<GmailMessageInfoEventArgs> MessageInfo;

		/// <summary>Fired for each part of a message that is fetched.</summary>
		public event EventHandler<GmailMessagePartEventArgs> MessagePart;

		/// <summary>Fired with the server's certificate during the TLS handshake; set Accept to trust it.</summary>
		public event EventHandler<GmailSSLServerAuthenticationEventArgs> SSLServerAuthentication;

		/// <summary>Fired with the progress of the TLS handshake.</summary>
		public event EventHandler<GmailSSLStatusEventArgs> SSLStatus;

		/// <summary>Fired while data is sent to or received from the server.</summary>
		public event EventHandler<GmailTransferEventArgs> Transfer;

		public Gmail()
		{
			LicenseManager.Validate(typeof(Gmail), this);
			client = new GmailClient(this, this);
			Attach();
		}

		/// <summary>Gives the engine the component's proxy and firewall settings (again after a reset).</summary>
		private void Attach()
		{
			proxy = new ProxyAuthentication();
			firewall = new FirewallSettings();
			client.SetProxy(proxy);
			client.SetFirewall(firewall);
		}

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutGmailTypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}

		// ---- connection settings ----

		/// <summary>The Authorization header sent with each request: "Bearer " followed by the OAuth access token.</summary>
		[DefaultValue("")]
		public string Authorization
		{
			get { return client.qM(); }
			set { client.ie(value); }
		}

		/// <summary>The HTTP proxy the requests go through.</summary>
		public Proxy Proxy
		{
			get { return new Proxy(proxy); }
			set
			{
				try
				{
					proxy = value == null ? new ProxyAuthentication() : value.Unwrap();
					client.SetProxy(proxy);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		/// <summary>The firewall (HTTP tunnel or SOCKS proxy) the connection goes through.</summary>
		public Firewall Firewall
		{
			get { return new Firewall(firewall); }
			set
			{
				try
				{
					firewall = value == null ? new FirewallSettings() : value.Unwrap();
					client.SetFirewall(firewall);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		/// <summary>How long, in seconds, an operation may take before it fails (0 waits forever).</summary>
		[DefaultValue(60)]
		public int Timeout
		{
			get { return client.GetWaitCount(); }
			set
			{
				try
				{
					client.SetWaitCount(value);
				}
				catch (ErrorCodeException e)
				{
					throw new CloudMailException(e);
				}
			}
		}

		// ---- message to send, draft or import ----

		/// <summary>The From address of the message to send.</summary>
		[DefaultValue("")]
		public string MessageFrom
		{
			get { return client.GetFromAddress(); }
			set { client.SetFromAddress(value); }
		}

		/// <summary>The To addresses of the message to send (comma separated).</summary>
		[DefaultValue("")]
		public string MessageTo
		{
			get { return client.GetToAddress(); }
			set { client.SetToAddress(value); }
		}

		/// <summary>The Cc addresses of the message to send (comma separated).</summary>
		[DefaultValue("")]
		public string MessageCc
		{
			get { return client.GetCcAddress(); }
			set { client.SetCcAddress(value); }
		}

		/// <summary>The Bcc addresses of the message to send (comma separated).</summary>
		[DefaultValue("")]
		public string MessageBcc
		{
			get { return client.GetBccAddress(); }
			set { client.SetBccAddress(value); }
		}

		/// <summary>The subject of the message to send.</summary>
		[DefaultValue("")]
		public string MessageSubject
		{
			get { return client.GetSubject(); }
			set { client.SetSubject(value); }
		}

		/// <summary>The body of the message to send.</summary>
		[DefaultValue("")]
		public string MessageBodyContent
		{
			get { return client.GetBodyText(); }
			set { client.SetBodyText(value); }
		}

		/// <summary>The format of the body: "html" sends it as text/html, anything else as text/plain.</summary>
		[DefaultValue("")]
		public string MessageBodyContentType
		{
			get { return client.GetBodyFormat(); }
			set { client.SetBodyFormat(value); }
		}

		/// <summary>The files attached to the message to send, separated by semicolons.</summary>
		[DefaultValue("")]
		public string MessageAttachments
		{
			get { return client.GetAttachmentList(); }
			set { client.SetAttachmentList(value); }
		}

		// ---- results ----

		/// <summary>The messages (or drafts) listed or fetched.</summary>
		[Browsable(false)]
		public GLMessageInfoList Messages
		{
			get { return new GLMessageInfoList(client.GetMessageList(), true); }
		}

		/// <summary>The headers of the message fetched last, or of the selected message.</summary>
		[Browsable(false)]
		public GLMessageHeaderList MessageHeaders
		{
			get { return new GLMessageHeaderList(client.GetHeaders(), true); }
		}

		/// <summary>The parts of the message fetched last, or of the selected message.</summary>
		[Browsable(false)]
		public GLMessagePartList MessageParts
		{
			get { return new GLMessagePartList(client.GetParts(), true); }
		}

		/// <summary>The index in Messages of the message whose headers and parts MessageHeaders and MessageParts show.</summary>
		[Browsable(false)]
		public int SelectedMessage
		{
			get { return client.GetSelectedIndex(); }
			set
			{
				if (value < 0 || value >= client.GetMessageList().Y())
				{
					throw new CloudMailException(new ErrorCodeException(202, "Invalid message index: " + value + "."));
				}
				client.SelectMessage(value);
			}
		}

		/// <summary>The page token of the next page of a list or search ("" when there is none); set it to read that page.</summary>
		[DefaultValue("")]
		public string NextPageToken
		{
			get { return client.GetPageToken(); }
			set { client.SetPageToken(value); }
		}

		/// <summary>Decode the part data of fetched messages (base64url); false keeps it as the server sent it.</summary>
		[DefaultValue(true)]
		public bool AutoDecodeParts
		{
			get { return client.GetAutoDecode(); }
			set { client.SetAutoDecode(value); }
		}

		/// <summary>The total number of messages in the mailbox, from GetProfile.</summary>
		[Browsable(false)]
		public int MessageCount
		{
			get { return client.GetResultCount(); }
		}

		/// <summary>The whole message fetched by FetchMessageRaw (RFC 822), as text.</summary>
		[Browsable(false)]
		public string MessageRaw
		{
			get { return TextUtil.kU(client.GetRawContent()); }
		}

		/// <summary>The whole message fetched by FetchMessageRaw (RFC 822).</summary>
		[Browsable(false)]
		public byte[] MessageRawB
		{
			get { return client.GetRawContent(); }
		}

		/// <summary>The content of the attachment fetched by FetchAttachment, as text.</summary>
		[Browsable(false)]
		public string AttachmentData
		{
			get { return TextUtil.kU(client.GetAttachmentBytes()); }
		}

		/// <summary>The content of the attachment fetched by FetchAttachment.</summary>
		[Browsable(false)]
		public byte[] AttachmentDataB
		{
			get { return client.GetAttachmentBytes(); }
		}

		// ---- methods ----

		/// <summary>
		/// Reads or sets a configuration setting: "Name=Value" sets it, "Name" returns its value. Settings include
		/// MessagePageSize, IncludeSpamTrash, ResolveLabelNames, ResponseType (0 full with attachment data, 1 full,
		/// 2 metadata, 3 minimal, 4 list without details), LogLevel, SSLEnabledProtocols and TransferredData.
		/// </summary>
		public string Config(string configurationString)
		{
			try
			{
				return client.ApplyConfigString(configurationString);
			}
			catch (ErrorCodeException e)
			{
				throw new CloudMailException(e);
			}
		}

		/// <summary>Reads the mailbox profile: MessageCount gets the number of messages.</summary>
		public void GetProfile()
		{
			Run(delegate { client.GetProfile(); });
		}

		/// <summary>Lists the messages (a page of MessagePageSize) into Messages; NextPageToken leads to the next page.</summary>
		public void ListMessages()
		{
			Run(delegate { client.ListMessages("", ""); });
		}

		/// <summary>Lists the messages that match a Gmail search (e.g. "from:ann subject:report") into Messages.</summary>
		public void Search(string searchKey)
		{
			Run(delegate { client.Search(searchKey); });
		}

		/// <summary>Fetches a message (or a draft, by its draft id): its information, headers and parts.</summary>
		public void FetchMessage(string messageId)
		{
			Run(delegate { client.GetMessage(messageId); });
		}

		/// <summary>Fetches a message in the form ResponseType gives, resolving label names when ResolveLabelNames is on.</summary>
		public void FetchMessageInfo(string messageId)
		{
			Run(delegate { client.GetMessageMinimal(messageId); });
		}

		/// <summary>Fetches the information and headers of a message (with ResponseType 2, without its parts).</summary>
		public void FetchMessageMetadata(string messageId)
		{
			Run(delegate { client.GetMessageMetadata(messageId); });
		}

		/// <summary>Fetches the whole message (RFC 822) into MessageRaw.</summary>
		public void FetchMessageRaw(string messageId)
		{
			Run(delegate { client.GetMessageRaw(messageId); });
		}

		/// <summary>Fetches an attachment of a message into AttachmentData.</summary>
		public void FetchAttachment(string messageId, string attachmentId)
		{
			Run(delegate { client.GetAttachment(messageId, attachmentId); });
		}

		/// <summary>Composes the message of the Message* properties and sends it.</summary>
		public void SendMessage()
		{
			Run(delegate { client.SendMessage(); });
		}

		/// <summary>Composes the message of the Message* properties and imports it into the mailbox without sending it.</summary>
		public void ImportMessage()
		{
			Run(delegate { client.ImportMessage(); });
		}

		/// <summary>Composes the message of the Message* properties and saves it as a draft (first in Messages).</summary>
		public void CreateDraft()
		{
			Run(delegate { client.ListDrafts(); });
		}

		/// <summary>Lists the drafts into Messages (their Id is the draft id).</summary>
		public void ListDrafts()
		{
			Run(delegate { client.ListDraftsByQuery(""); });
		}

		/// <summary>Sends a draft.</summary>
		public void SendDraft(string draftId)
		{
			Run(delegate { client.SendDraft(draftId); });
		}

		/// <summary>Deletes a draft.</summary>
		public void DeleteDraft(string draftId)
		{
			Run(delegate { client.DeleteDraft(draftId); });
		}

		/// <summary>Moves a message to the trash.</summary>
		public void TrashMessage(string messageId)
		{
			Run(delegate { client.TrashMessage(messageId); });
		}

		/// <summary>Takes a message out of the trash.</summary>
		public void UntrashMessage(string messageId)
		{
			Run(delegate { client.UntrashMessage(messageId); });
		}

		/// <summary>Deletes messages for good; their ids are separated by semicolons.</summary>
		public void BatchDeleteMessages(string messageIds)
		{
			Run(delegate { client.BatchDeleteMessages(messageIds); });
		}

		/// <summary>Adds labels, given by name and separated by semicolons, to a message.</summary>
		public void AddLabels(string messageId, string labels)
		{
			Run(delegate { client.AddLabels(messageId, labels); });
		}

		/// <summary>Removes labels, given by name and separated by semicolons, from a message.</summary>
		public void RemoveLabels(string messageId, string labels)
		{
			Run(delegate { client.RemoveLabels(messageId, labels); });
		}

		/// <summary>Sends a request of any method to a Gmail API URL; Config("TransferredData") gives the response.</summary>
		public void SendCustomRequest(string httpMethod, string url, string postData)
		{
			Run(delegate { client.SendRawRequest(httpMethod, url, postData); });
		}

		/// <summary>Resets the component: settings, message fields and results.</summary>
		public void Reset()
		{
			Run(delegate
			{
				client.Reset();
				Attach();
			});
		}

		private void Run(Action action)
		{
			try
			{
				action();
			}
			catch (ErrorCodeException e)
			{
				throw new CloudMailException(e);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && client != null)
			{
				try
				{
					client.Close();
				}
				catch (ErrorCodeException)
				{
				}
				client.Dispose();
				client = null;
			}
			base.Dispose(disposing);
		}

		// ---- events from the engine ----

		private string Charset
		{
			get
			{
				string charset = client.GetStateMessage();
				return charset.Length > 0 ? charset : MimeUtil.J();
			}
		}

		void IMessageEvents.FireError(int errorCode, string description)
		{
			Error?.Invoke(this, new GmailErrorEventArgs { Charset = Charset, _ErrorCode = errorCode, _Description = description });
		}

		void IMessageEvents.FireLog(int logLevel, string message, string logType)
		{
			Log?.Invoke(this, new GmailLogEventArgs { Charset = Charset, _LogLevel = logLevel, _Message = message, _LogType = logType });
		}

		void IMessageEvents.FireTransfer(int direction, long bytesTransferred, int percentDone, byte[] text)
		{
			Transfer?.Invoke(this, new GmailTransferEventArgs { Charset = Charset, _Direction = direction, _BytesTransferred = bytesTransferred, _PercentDone = percentDone, _TextB = text });
		}

		void IMessageEvents.FireMessageHeader(string field, string value)
		{
			MessageHeader?.Invoke(this, new GmailMessageHeaderEventArgs { Charset = Charset, _Field = field, _Value = value });
		}

		void IMessageEvents.FireMessageInfo(string id, string threadId, string historyId, string internalDate, string subject, string labels, string from, string sentTo, string cc, string bcc, string snippet, int size)
		{
			MessageInfo?.Invoke(this, new GmailMessageInfoEventArgs
			{
				Charset = Charset, _Id = id, _ThreadId = threadId, _HistoryId = historyId, _InternalDate = internalDate, _Subject = subject, _Labels = labels,
				_From = from, _SentTo = sentTo, _Cc = cc, _Bcc = bcc, _Snippet = snippet, _Size = size
			});
		}

		void IMessageEvents.FireMessagePart(string id, string attachmentId, string filename, string contentType, int size, string data)
		{
			MessagePart?.Invoke(this, new GmailMessagePartEventArgs { Charset = Charset, _Id = id, _AttachmentId = attachmentId, _Filename = filename, _ContentType = contentType, _Size = size, _Data = data });
		}

		void ISslEvents.FireSSLStatus(string message)
		{
			SSLStatus?.Invoke(this, new GmailSSLStatusEventArgs { Charset = Charset, _Message = message });
		}

		void ISslEvents.FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			GmailSSLServerAuthenticationEventArgs e = new GmailSSLServerAuthenticationEventArgs
			{
				Charset = Charset, _CertEncodedB = certEncoded, _CertSubject = certSubject, _CertIssuer = certIssuer, _Status = status, _Accept = accept[0]
			};
			SSLServerAuthentication?.Invoke(this, e);
			accept[0] = e.Accept;
		}
	}
}
