/*
 * Drives the Gmail REST API as a stateful client. Public methods check their arguments, and
 * BuildUrl (directly or through PrepareRequest) sets the endpoint for an integer operation code.
 * RunOperation then runs the branch for the same code, which calls inherited members and parses
 * the JSON reply. Replies become ItemDetails messages, ContactDetails parts and Annotation headers
 * and labels, which are kept in messageList, parts, headers and labelCache and reported through
 * the Fire* methods. createMessageJsonDraft assembles outgoing mail into a MIME message wrapped in
 * JSON. Reset clears per-call state but keeps the four GetSetting values and autoDecode.
 */
using System;
namespace Asn1Codec
{
	internal sealed class GmailClient: ITransport, IMessageEvents, ISslEvents
	{
		/// <summary>
		/// Sent as maxResults on list and search URLs; read and written through GetSetting under
		/// "MessagePageSize".
		/// </summary>
		private int messagePageSize = 100;
		/// <summary>
		/// Concatenated into list URLs as includeSpamTrash, so the bool renders as "True" or
		/// "False".
		/// </summary>
		private bool includeSpamTrash = false;
		/// <summary>
		/// When true, label ids on parsed messages are replaced by cached label names, and list and
		/// minimal fetches load labelCache first if it is empty.
		/// </summary>
		private bool resolveLabelNames = false;
		/// <summary>
		/// Picks the format value through GetFormat and steers parsing. Below 2, parts are
		/// collected. Below 3, payload headers are read. At 0, attachments are fetched inline. At
		/// 4, FetchList skips its per-message detail fetches.
		/// </summary>
		private int responseType = 0;
		/// <summary>
		/// When true, body, raw and attachment data go through EncodePayload before being stored;
		/// otherwise the JSON text is kept as received.
		/// </summary>
		private bool autoDecode = true;
		/// <summary>
		/// True only while FetchList runs, so each detail fetch puts its message back at
		/// currentIndex instead of at the front of messageList.
		/// </summary>
		private bool listFetchInProgress = false;
		/// <summary>
		/// Set by BuildUrl when a thread id is given and cleared at the end of the list branch in
		/// RunOperation; it changes both the URL shape and whether parts are gathered per listed
		/// message.
		/// </summary>
		private bool threadMode = false;
		/// <summary>
		/// Next-page token from the last list reply. While it is empty, the next list URL carries
		/// no token and messageList is cleared before the new page is added.
		/// </summary>
		private string pageToken = "";
		/// <summary>
		/// Last attachment "data" text read by parseAttachmentResponse; parsePart copies it into a
		/// part right after an inline attachment fetch.
		/// </summary>
		private string attachmentData = "";
		private string rawData = "";
		/// <summary>
		/// Id of the message most recently read by getMessageFromJson. parsePart builds attachment
		/// URLs from it, so a message must be parsed before its parts.
		/// </summary>
		private string currentMessageId = "";
		private int resultCount = 0;
		private int selectedIndex = 0;
		/// <summary>
		/// Index in messageList that FetchList's current detail fetch is filling.
		/// </summary>
		private int currentIndex = 0;
		private string rawContent = "";
		private string subject = "";
		private string fromAddress = "";
		private string toAddress = "";
		private string ccAddress = "";
		private string bccAddress = "";
		private string bodyText = "";
		private string bodyFormat = "";
		private string attachmentList = "";
		/// <summary>
		/// Holds decoded raw message bytes for GetRawContent; attachmentBuffer below holds the last
		/// attachment for GetAttachmentBytes.
		/// </summary>
		private ByteBuffer rawBuffer = new ByteBuffer();
		private ByteBuffer attachmentBuffer = new ByteBuffer();
		/// <summary>
		/// parts and headers describe whichever message was parsed or selected last; each parse or
		/// SelectMessage replaces them wholesale.
		/// </summary>
		private ObjectList parts = new ObjectList();
		private ObjectList messageList = new ObjectList();
		private ObjectList headers = new ObjectList();
		/// <summary>
		/// Label id/name pairs from the labels endpoint; getMessageFromJson maps ids to names with
		/// it and buildLabels maps names back to ids.
		/// </summary>
		private ObjectList labelCache = new ObjectList();
		/// <summary>
		/// msgResponse parses every reply and draftResponse builds outgoing JSON bodies; each is
		/// reset before use because both are shared across calls.
		/// </summary>
		private JsonWriter msgResponse = null;
		private JsonWriter draftResponse = null;
		private MimeBuilder rfc2822 = null;
		private MultiFormatCodec jsonWriter = null;
		private IMessageEvents events = null;

		// Constructs a new instance and saves references to internal and external objects.
		public GmailClient(object obj, object eventObj): base(obj, eventObj)
		{
			// check for interface participation
			if (obj is IMessageEvents) {events = (IMessageEvents)obj;}
			KM("application/json");

			// initialize 'response handlers'
			msgResponse = new JsonWriter(null, eventObj);
			draftResponse = new JsonWriter(null, eventObj);
			rfc2822 = new MimeBuilder(null, eventObj);
			jsonWriter = new MultiFormatCodec(null, eventObj);
		}
		

		// **** Methods ****

		public void SetAutoDecode(bool newValue)
		{
			autoDecode = newValue;
		}

		public void SetPageToken(string newValue)
		{
			pageToken = newValue;
		}

		public void SetToAddress(string newValue)
		{
			toAddress = newValue;
		}
		
		public void SetCcAddress(string newValue)
		{
			ccAddress = newValue;
		}
		
		public void SetBccAddress(string newValue)
		{
			bccAddress = newValue;
		}
		
		public void SetFromAddress(string newValue)
		{
			fromAddress = newValue;
		}
		
		public void SetSubject(string newValue)
		{
			subject = newValue;
		}
		
		public void SetBodyText(string newValue)
		{
			bodyText = newValue;
		}
		
		public void SetBodyFormat(string newValue)
		{
			bodyFormat = newValue;
		}
		
		public void SetAttachmentList(string newValue)
		{
			attachmentList = newValue;
		}
		
		/// <summary>
		/// Exposes the stored parts and headers of the message at newValue in messageList without
		/// any network call, so they hold only what was parsed when that message was fetched. No
		/// range check is made on newValue. When a list is null or empty, the fresh empty list
		/// created above is kept.
		/// </summary>
		public void SelectMessage(int newValue)
		{
			selectedIndex = newValue;
			// clear out the current data
			headers = new ObjectList();
			parts = new ObjectList();

			ItemDetails messageInfo = (ItemDetails)(messageList.e(selectedIndex));
			if (messageInfo.GetChoices() != null && messageInfo.GetChoices().Y() > 0)
			{
				parts = messageInfo.GetChoices();
			}
			if (messageInfo.GetOptions() != null && messageInfo.GetOptions().Y() > 0)
			{
				headers = messageInfo.GetOptions();
			}
		}
		
		public bool GetAutoDecode()
		{
			return autoDecode;
		}

		public string GetPageToken()
		{
			return pageToken;
		}

		
		public string GetToAddress()
		{
			return toAddress;
		}
		
		public string GetCcAddress()
		{
			return ccAddress;
		}
		
		public string GetBccAddress()
		{
			return bccAddress;
		}
		
		public string GetFromAddress()
		{
			return fromAddress;
		}
		
		public string GetSubject()
		{
			return subject;
		}
		
		public string GetBodyText()
		{
			return bodyText;
		}
		
		public string GetBodyFormat()
		{
			return bodyFormat;
		}
		public string GetAttachmentList()
		{
			return attachmentList;
		}
		
		public int GetResultCount()
		{
			return resultCount;
		}
		
		public int GetSelectedIndex()
		{
			return selectedIndex;
		}
		public byte[] GetRawContent()
		{
			return rawBuffer.U();
		}
		
		public byte[] GetAttachmentBytes()
		{
			return attachmentBuffer.U();		
		}
		
		public ObjectList GetParts()
		{
			return parts;
		}
		
		public ObjectList GetHeaders()
		{
			return headers;
		}
		
		public ObjectList GetMessageList()
		{
			return messageList;
		}
		
		/// <summary>
		/// Clears tokens, addresses, body fields, buffers and all four lists, and resets the shared
		/// writers, MIME builder and codec. messagePageSize, includeSpamTrash, resolveLabelNames,
		/// responseType, autoDecode and selectedIndex keep their values.
		/// </summary>
		public override void Reset()
		{
			pageToken = "";
			listFetchInProgress = false;
			threadMode = false;
			attachmentData = "";
			rawData = "";
			currentMessageId = "";
			resultCount = 0;
			rawContent = "";
			toAddress = "";
			fromAddress = "";
			subject = "";
			ccAddress = "";
			bccAddress = "";
			bodyText = "";
			bodyFormat = "";
			attachmentList = "";
			currentIndex = 0;
			rawBuffer = new ByteBuffer();
			attachmentBuffer = new ByteBuffer();
			parts.Clear();
			messageList.Clear();
			headers.Clear();
			labelCache.Clear();
			msgResponse.WaitRemaining();
			draftResponse.WaitRemaining();
			rfc2822.k();
			jsonWriter.ResetState4();

			// base classes
			base.X();
		}
		
		/// <summary>
		/// For each known setting name, returns the current value as text when config.a() holds;
		/// otherwise it replaces the field from config.Y() or config.M() and returns "". Any other
		/// name is handed to the base class.
		/// </summary>
		protected internal override string GetSetting(ConfigReader config)
		{
			if (config.Y("MessagePageSize"))
			{
				if (config.a()) return "" + messagePageSize;
				messagePageSize = config.Y();
			}
			else if (config.Y("IncludeSpamTrash"))
			{
				if (config.a()) return "" + includeSpamTrash;
				includeSpamTrash = config.M();
			}
			else if (config.Y("ResolveLabelNames"))
			{
				if (config.a()) return "" + resolveLabelNames;
				resolveLabelNames = config.M();
			}
			else if (config.Y("ResponseType"))
			{
				if (config.a()) return "" + responseType;
				responseType = config.Y();
			}
			else
			{
				return base.GetSetting(config);
			}
			return "";

		}
		
		public void GetProfile()
		{
			// Code 8 reads the profile endpoint; RunOperation stores its messagesTotal in
			// resultCount for GetResultCount.
			int operation = 8;
			PrepareRequest(operation);
			RunOperation(operation);
		}

		public void Search(string filter)
		{
			// Code 7 builds the same messages URL as ListMessages with the filter as the q
			// argument and no thread id, then follows the same detail-fetch path in FetchList.
			if (TextUtil.ky(filter)) throw new ErrorCodeException(1301, "Error: The search key cannot be null.");
			FetchList(7, filter, null);
		}
		
		public void TrashMessage(string messageId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message ID cannot be null.");
			// Ids starting with "r" are treated as draft ids throughout this class, and trashing
			// refuses them.
			if (messageId.StartsWith("r", System.StringComparison.Ordinal)) throw new ErrorCodeException(1301, "Error: This method does not support draft operations.");
			int operation = 10;
			PrepareRequest(operation, messageId, "");
			RunOperation(operation, messageId);
		}

		public void BatchDeleteMessages(string messageIds)
		{
			if (TextUtil.ky(messageIds)) throw new ErrorCodeException(1301, "Error: The message IDs cannot be null.");
			int operation = 11;
			PrepareRequest(operation, messageIds, "");
			RunOperation(operation, messageIds);
		}

		public void UntrashMessage(string messageId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message ID cannot be null.");
			int operation = 12;
			PrepareRequest(operation, messageId, "");
			RunOperation(operation, messageId);
		}

		public void SendDraft(string draftId)
		{
			if (TextUtil.ky(draftId)) throw new ErrorCodeException(1301, "Error: The draft ID cannot be null.");
			// The draft id is not placed in the URL; RunOperation writes it into the JSON body as
			// "id".
			int operation = 13;
			PrepareRequest(operation);
			RunOperation(operation, draftId);
		}

		public void DeleteDraft(string draftId)
		{
			if (TextUtil.ky(draftId)) throw new ErrorCodeException(1301, "Error: The draft ID cannot be null.");
			// Code 15 targets the drafts endpoint with the id, and the id is removed from
			// messageList afterwards.
			int operation = 15;
			PrepareRequest(operation, draftId, "");
			RunOperation(operation, draftId);
		}

		public void ListDrafts()
		{
			// Code 14 builds the drafts URL, and RunOperation posts a draft built from the current
			// address, subject and body fields, then parses the returned draft.
			int operation = 14;
			PrepareRequest(operation);
			RunOperation(operation);
		}

		public void SendMessage()
		{
			// Code 16 sends, and code 17 imports, a message built by createMessageJsonDraft
			// without the "message" wrapper.
			int operation = 16;
			PrepareRequest(operation);
			RunOperation(operation);
		}

		public void ImportMessage()
		{
			int operation = 17;
			PrepareRequest(operation);
			RunOperation(operation);
		}

		public void AddLabels(string messageId, string labels)
		{
			// if there is no labels.json go get it
			if (labelCache == null || labelCache.Y() == 0) LoadLabels();
			int operation = 18;
			PrepareRequest(operation, messageId, "");
			RunOperation(operation, messageId, labels);
		}

		public void RemoveLabels(string messageId, string labels)
		{
			// if there is no labels.json go get it
			if (labelCache == null || labelCache.Y() == 0) LoadLabels();
			int operation = 19;
			PrepareRequest(operation, messageId, "");
			RunOperation(operation, messageId, labels);
		}

		public void ListMessages(string query, string threadId)
		{
			// A non-empty threadId switches BuildUrl to the thread endpoint, and each message's
			// parts are taken from that single reply instead of from separate detail fetches.
			FetchList(0, query, threadId);
		}

		public void ListDraftsByQuery(string query)
		{
			FetchList(1, query, "");
		}

		/// <summary>
		/// Fetches one page of messages, drafts or search results and then, unless skipped, fetches
		/// each listed message in detail so messageList ends up holding full entries in list order.
		/// </summary>
		private void FetchList(int operation, string query, string threadId)
		{
			// if there is no labels.json go get it
			if ((labelCache == null || labelCache.Y() == 0) && resolveLabelNames) LoadLabels();

			// marking case to true, so the method can pass the logic to display the headers/attachments
			listFetchInProgress = true;

			// The query travels in BuildUrl's attachmentId slot, which the list branch turns into
			// the q argument.
			BuildUrl(operation, "", query, threadId);
			RunOperation(operation);
			// fetch the details of each listed message
			if (!(responseType == 4 || !TextUtil.ky(threadId)))
			{
				for (var i = 0; i < messageList.Y(); i++)
				{
					// currentIndex tells the detail branch of RunOperation which slot to
					// overwrite, because listFetchInProgress is set.
					currentIndex = i;
					ItemDetails message = (ItemDetails)(messageList.e(i));
					// Code 3 is used for every entry, but the format sent still comes from
					// responseType through GetFormat.
					operation = 3;
					PrepareRequest(operation, message.GetIdentifier(), "");
					RunOperation(operation, message.GetIdentifier());
				}
				currentIndex = 0;
			}
			// Cleared again so later single GetMessage calls put their result at the front of
			// messageList.
			listFetchInProgress = false;
		}	

		public void GetMessage(string messageId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message id cannot be null.");
			// Codes 2, 3 and 4 share one URL and parse path; the requested format depends on
			// responseType, not on which of these methods is called.
			PrepareRequest(2, messageId, "");
			RunOperation(2, messageId);
		}

		public void GetMessageMinimal(string messageId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message id cannot be null.");
			// if there is no labels.json go get it
			if ((labelCache == null || labelCache.Y() == 0) && resolveLabelNames) LoadLabels();

			PrepareRequest(3, messageId, "");
			RunOperation(3, messageId);
		}

		public void GetMessageMetadata(string messageId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message id cannot be null.");
			PrepareRequest(4, messageId, "");
			RunOperation(4, messageId);
		}

		public void GetMessageRaw(string messageId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message id cannot be null.");
			// No message id is passed to RunOperation, so the draft-id handling of the detail
			// branch does not apply; each parsed node is added to messageList.
			PrepareRequest(6, messageId, "");
			RunOperation(6);
		}

		public void GetAttachment(string messageId, string attachmentId)
		{
			if (TextUtil.ky(messageId)) throw new ErrorCodeException(1301, "Error: The message id cannot be null.");
			if (TextUtil.ky(attachmentId)) throw new ErrorCodeException(1301, "Error: The attachment id cannot be null.");
			// The decoded or raw attachment ends up in attachmentBuffer, read through
			// GetAttachmentBytes.
			BuildUrl(5, messageId, attachmentId, "");
			RunOperation(5);
		}

		public void SendRawRequest(string httpMethod, string url, string body)
		{
			if (TextUtil.ky(httpMethod)) throw new ErrorCodeException(1301, "Error: http method cannot be null.");
			if (TextUtil.ky(url)) throw new ErrorCodeException(1301, "Error: url cannot be null.");
			// The caller's url is used as given, without BuildUrl; a body is attached only when it
			// is non-empty.
			KJ(url);
			RunOperation(9, httpMethod, body);
		}

		private void LoadLabels()
		{
			int operation = 20;
			// Code 20 appends every returned label to labelCache; callers load only when the cache
			// is empty, so those calls do not duplicate entries.
			PrepareRequest(operation);
			RunOperation(operation);
		}

		private void PrepareRequest(int operation)
		{
			PrepareRequest(operation, "", "");
		}

		private void PrepareRequest(int operation, string messageId, string attachmentId)
		{
			BuildUrl(operation, messageId, attachmentId, "");
		}

		/// <summary>
		/// Maps an operation code to its endpoint under the users path and hands the URL to KJ. The
		/// codes are: 0 list, 1 draft list, 7 search, 2–4 message, 5 attachment, 6 raw, 8 profile,
		/// 10 trash, 11 batch delete, 12 untrash, 13 send draft, 14 drafts, 15 delete draft, 16
		/// send, 17 import, 18–19 modify labels, 20 labels. Code 9 and unknown codes leave the bare
		/// base URL.
		/// </summary>
		private void BuildUrl(int operation, string messageId, string attachmentId, string threadId)
		{
			string url = "https://gmail.googleapis.com/gmail/v1/users";

			switch (operation)
			{
				case 0:
				case 1:
				case 7:
					// messages
					if (operation == 1) url += "/me/drafts";
					else if (!TextUtil.ky(threadId))
					{
						url = url + "/me/threads/" + threadId;
						threadMode = true;
					}
					else url += "/me/messages";

					string args;
					// threadMode was set just above only when a thread id was passed; a thread
					// request then carries just the format argument.
					if (!threadMode)
					{
						// For example, with page size 100, includeSpamTrash false, no query and an
						// empty pageToken, the arguments are
						// "maxResults=100&includeSpamTrash=False" and messageList is cleared.
						args = "maxResults=" + messagePageSize;
						args += "&includeSpamTrash=" + includeSpamTrash;
						// if there is query, add it, otherwise get all the messages and pass a page token
						if (!TextUtil.ky(attachmentId)) args += "&q=" + @or(attachmentId, true);
						// An empty token starts a fresh listing, so entries from earlier pages are
						// dropped; a token continues from the last page and keeps them.
						if (TextUtil.ky(pageToken)) // if no page token has been set 
						{
							messageList.Clear();
						}
						else
						{
							args += "&pageToken=" + pageToken;
						}
						
					}
					else
					{
						// for thread, we've got to use and extra call to get all the message ids in the thread
						string format = GetFormat();
						args = "format=" + format;
					}
					url = url + "?" + args;
					break;
				case 2:
				case 3:
				case 4:
					// full message
					if (messageId.StartsWith("r", System.StringComparison.Ordinal)) url = url + "/me/drafts/" + messageId;
					else url = url + "/me/messages/" + messageId;
					string format2 = GetFormat();
					args = "format=" + format2;
					url = url + "?" + args;
					break;
				case 5:
					// attachment
					url = url + "/me/messages/" + messageId + "/attachments/" + attachmentId;
					break;
				case 6:
					// raw message
					url = url + "/me/messages/" + messageId;
	                args = "format=RAW";
	                url = url + "?" + args;
	                break;
				case 8:
					// profile
					url += "/me/profile";
					break;
				case 10:
                    // trash single message
					url = url + "/me/messages/" + messageId + "/trash";
					break;
				case 15:
					url = url + "/me/drafts/" + messageId;
					break;
				case 11:
					// batch delete messages
					url += "/me/messages/batchDelete";
					break;
				case 12:
					// untrash
					url = url + "/me/messages/" + messageId + "/untrash";
					break;
				case 13:
					// send draft
					url += "/me/drafts/send";
					break;
				case 14:
					// create draft
					url += "/me/drafts";
					break;
				case 16:
					// send message
					url += "/me/messages/send";
					break;
				case 17:
					// insert message
					url += "/me/messages/import";
					break;
				case 18:
				case 19:
					// add/remove labels
					url = url + "/me/messages/" + messageId + "/modify";
					break;
				case 20:
					// labels
					url += "/me/labels";
					break;
			}
			KJ(url);
		}

		/// <summary>
		/// Gets the format type for the api call, based on the ResponseType property.
		/// </summary>
		/// <returns></returns>
		private string GetFormat()
		{
			// Maps responseType to the API format value. For example, 2 gives "METADATA", 3 or 4
			// give "MINIMAL", and 0, 1 or any other value give "FULL".
			string format;
			switch(responseType)
			{
				case 0:
				case 1:
					format = "FULL";
					break;
				case 2:
					format = "METADATA";
					break;
				case 3:
				case 4:
					format = "MINIMAL";
					break;
				default:
					format = "FULL";
					break;
			}
			return format;
		}

		private void RunOperation(int operation)
		{
			RunOperation(operation, null, null);
		}
		
		private void RunOperation(int operation, object messageId)
		{		
			RunOperation(operation, messageId, null);
		}
		
		/// <summary>
		/// Runs the branch for an operation whose URL was already set by BuildUrl or KJ. messageId
		/// and jsonBodyString carry per-operation values: a message, draft or thread id, an HTTP
		/// method, a ";"-separated id list, a body, or label names.
		/// </summary>
		private void RunOperation(int operation, object messageId, object jsonBodyString)
		{
			switch(operation)
			{
				case 0:
				case 1:
				case 7:
					KA(1);
					ParseResponse();
					// Stores the next page token, or clears it when the reply has none, so the
					// following list call either continues or restarts.
					if (msgResponse.IsValidString("/json/nextPageToken"))
					{
						pageToken = msgResponse.IsMonoNonWindows();
					}
					else
					{
						pageToken = "";
					}

					// A reply without "drafts" or "messages" ends the branch here, leaving
					// messageList unchanged for that page.
					if (operation == 1)
					{
						if (msgResponse.IsNameValid("/json/drafts"))
						{
							msgResponse.SetPendingInput("/json/drafts");
						}
						else break;
					}
					else
					{
						if (msgResponse.IsNameValid("/json/messages"))
						{
							msgResponse.SetPendingInput("/json/messages");
						}
						else break;
					}

					// Walks the array entries one by one; each becomes an ItemDetails appended to
					// messageList and is reported through FireMessageInfo.
					PathNode jsonMessagesNode = msgResponse.GetSerializerState().FirstChild();

					// used for handling a draft list
					for (; jsonMessagesNode != null; jsonMessagesNode = jsonMessagesNode.NextSibling())
					{
						ItemDetails infoObj;
						if (operation == 1)
						{
							// Draft list entries nest the message under "message" and carry the
							// draft id beside it, so the draft id replaces the message id.
							infoObj = getMessageFromJson(jsonMessagesNode.FindChild("message"));
							infoObj.SetIdentifier(jsonMessagesNode.FindChild("id").Value());
						}
						else infoObj = getMessageFromJson(jsonMessagesNode);
						// Thread replies include full payloads, so parts are rebuilt per message
						// here. Each message keeps the parts list object current at that point.
						if (threadMode)
						{
							if (responseType < 2)
							{
								parts.Clear();
								// non-delivered messages
								PathNode jsonParts = jsonMessagesNode.FindChild("payload").FindChild("parts");
								if (jsonParts != null)
								{
									traverseParts(jsonParts);
								}
								// Delivered message. Just need to store it at index 0
								else
								{
									addMessageParts(jsonMessagesNode);
								}
								infoObj.SetChoices(parts);
							}
						}
						messageList.Add(infoObj);

						FireMessageInfo(infoObj.GetIdentifier(), infoObj.GetCategory(), infoObj.GetSource(), infoObj.GetTarget(), infoObj.GetPrefix(), infoObj.GetRegion(), infoObj.GetScope(), infoObj.GetSuffix(), infoObj.GetFormat(), infoObj.GetVersion(), infoObj.GetMode(), infoObj.GetLimit());
					}
					// Cleared so the next list call uses the plain messages endpoint unless a
					// thread id is passed again.
					threadMode = false;
					break;
				case 2:
				case 3:
				case 4:
					// Unless responseType is 4, an error with code 151 ends the branch without
					// touching messageList or the events; any other code is rethrown.
					if (responseType != 4)
					{
						try
						{
							KV(1);
						}
						catch (ErrorCodeException fiEx)
						{
							if (fiEx.GetErrorCode() == 151) break;
							else throw fiEx;
						}
					}
					else
					{
						KV(1);
					}
					ParseResponse();

					// return for draft if a draft
					if (messageId != null && ((string)messageId).StartsWith("r", System.StringComparison.Ordinal)) msgResponse.SetPendingInput("/json/message");
					else msgResponse.SetPendingInput("/json");
					ItemDetails returnMsg = getMessageFromJson(msgResponse.GetSerializerState());
					// assign the draft ID because it's not in the JSON
					if (messageId != null && ((string)messageId).StartsWith("r", System.StringComparison.Ordinal)) returnMsg.SetIdentifier((string)messageId);
					// Parts are gathered only for FULL-format replies. A payload with "parts" is
					// walked recursively; a payload without them is stored as a single part.
					if (responseType < 2)
					{
						parts = new ObjectList();
						// non-delivered messages
						PathNode jsonParts = msgResponse.GetSerializerState().FindChild("payload").FindChild("parts");
	                
						if (jsonParts != null)
						{
							traverseParts(jsonParts);
						}
						// Delivered message. Just need to store it at index 0
						else
						{
							addMessageParts(msgResponse.GetSerializerState());
						}
						returnMsg.SetChoices(parts);
					}
					// During a list fetch the result replaces the entry at currentIndex, keeping
					// list order. Otherwise any entry with the same id is removed first and the
					// result is put at index 0, so repeated fetches do not pile up duplicates.
					if (listFetchInProgress)
					{
						// Make sure this message is at the right index. Needed for headers and attachments.
						messageList.t(currentIndex);
						messageList.a(currentIndex, returnMsg);
					}
					else
					{
						// Remove the message if it is already present.
						removeMessage(returnMsg.GetIdentifier());
						// Adding message at index 0, so that consecutive calls will be aligned correctly
						messageList.a(0, returnMsg);
					}
			
					FireMessageInfo(returnMsg.GetIdentifier(), returnMsg.GetCategory(), returnMsg.GetSource(), returnMsg.GetTarget(), returnMsg.GetPrefix(), returnMsg.GetRegion(), returnMsg.GetScope(), returnMsg.GetSuffix(), returnMsg.GetFormat(), returnMsg.GetVersion(), returnMsg.GetMode(), returnMsg.GetLimit());
					break;
				case 5:
					KV(1);
					ParseResponse();

					// The reply root holds the attachment fields, and parseAttachmentResponse
					// reads its "data" child.
					msgResponse.SetPendingInput("/json");
					parseAttachmentResponse(msgResponse.GetSerializerState());
					break;
				case 6:
					KV(1);
					ParseResponse();
	                
					msgResponse.SetPendingInput("/json");
					PathNode rawMsgs = msgResponse.GetSerializerState();
					// Starts from the root node and follows its siblings; every node visited
					// becomes an entry in messageList.
					for (; rawMsgs != null; rawMsgs = rawMsgs.NextSibling())
					{
						ItemDetails rawMsg = getMessageFromJson(rawMsgs);
						messageList.Add(rawMsg);
						FireMessageInfo(rawMsg.GetIdentifier(), rawMsg.GetCategory(), rawMsg.GetSource(), rawMsg.GetTarget(), rawMsg.GetPrefix(), rawMsg.GetRegion(), rawMsg.GetScope(), rawMsg.GetSuffix(), rawMsg.GetFormat(), rawMsg.GetVersion(), rawMsg.GetMode(), rawMsg.GetLimit());
					}
					break;
				case 8:
					KV(1);
					ParseResponse();

					// messagesTotal is stored as resultCount; a missing or unparsable value gives
					// 0.
					if (msgResponse.IsValidString("/json/messagesTotal"))
					{
						resultCount = ParseInt(msgResponse.IsMonoNonWindows());
					}
					else
					{
						resultCount = 0;
					}
					break;
				case 9:
					string httpMethod = (string)messageId;
					string jsonString = (string)jsonBodyString;
					// The body is set only when the given text is non-empty; the method text is
					// passed to iV before KV(2).
					if (jsonString != null && jsonString.Length > 0) KQ(TextUtil.kN(jsonString));
					iV(httpMethod);
					KV(2);
					break;
				case 10:
					KV(2);
					removeMessage((string)messageId);
					break;
				case 15:
					KV(6);
					removeMessage((string)messageId);
					break;
				case 11:
					string jsonString3 = (string)messageId;
					KQ(TextUtil.kN(buildMessageIds(jsonString3)));
					KV(2);
					// After the batch call, each id in the ";"-separated list is removed from
					// messageList; ids not present are skipped by removeMessage.
					foreach (string deletedId in TextUtil.v(jsonString3, ";", true)) removeMessage(deletedId);
					break;
				case 12:
					KV(2);
					break;
				case 13:
					// Builds a one-property JSON object with the draft id as "id" and uses
					// draftResponse's output as the body.
					draftResponse.WaitRemaining();
					draftResponse.UpdateLastTick();
					draftResponse.WriteProperty("id", (string)messageId, 2);
					draftResponse.IsPollingEnabled();
					KQ(TextUtil.kN(draftResponse.GetLastError()));
					KV(2);
					break;
				case 14:
	                // Drafts require the message wrapped under "message", hence true. The reply is
	                // parsed and the draft is stored at index 0.
	                KQ(TextUtil.kN(createMessageJsonDraft(true)));
					KV(2);
					
					ParseResponse();
					msgResponse.SetPendingInput("/json");

					ItemDetails returnMsg2 = getMessageFromJson(msgResponse.GetSerializerState());
					messageList.a(0, (object)returnMsg2);
					break;
				case 16:
				case 17:
					// send and insert message
					KQ(TextUtil.kN(createMessageJsonDraft(false)));
					KV(2);
					break;
				case 18:
				case 19:
					// add or remove labels
					string labels = (string)jsonBodyString;
					// add
					if (operation == 18) KQ(TextUtil.kN(buildLabels(labels, true)));
						// remove
					else KQ(TextUtil.kN(buildLabels(labels, false)));
					KV(2);
					break;
				case 20:
					KV(1);
					ParseResponse();
					msgResponse.SetPendingInput("/json/labels");
	                
					// Each label entry's id and name become an Annotation's key and value; entries
					// are appended, and only Reset clears the cache.
					PathNode jsonLabels = msgResponse.GetSerializerState().FirstChild();
					for (; jsonLabels != null; jsonLabels = jsonLabels.NextSibling())
					{
						Annotation labelObj = getLabelFromJson(jsonLabels);
						labelCache.Add(labelObj);
					}
					
					break;
			}
		}
		
		/// <summary>
		/// Resets the shared codec and runs data through it with the fixed settings shown,
		/// returning the resulting bytes. Body parts, raw messages and attachments all pass through
		/// here, so state from an earlier call must not carry over.
		/// </summary>
		internal byte[] EncodePayload(string data)
		{
			jsonWriter.ResetState4();
			jsonWriter.SetUseModifiedUtf7(false);
			jsonWriter.SetMode(14);
			jsonWriter.SetOutput(TextUtil.kN(data));
			jsonWriter.GetWaitCount();
			return jsonWriter.UpdateLastTick();
		}

		/// <summary>
		/// Returns the parsed integer, or 0 for null, non-numeric or out-of-range text. For
		/// example, "2048" gives 2048, "abc" gives 0, and "99999999999" overflows to 0.
		/// </summary>
		internal static int ParseInt(string value)
		{
			int x;
			try
			{
				x = System.Int32.Parse(value);
			} 
			catch(System.Exception)
			{
				x = 0;
			}
			return x;
		}
		
		/// <summary>
		/// Resets msgResponse and parses the text of bv() into a DOM, so callers can then select
		/// nodes with SetPendingInput and read them through GetSerializerState.
		/// </summary>
		private void ParseResponse()
		{
			msgResponse.WaitRemaining();
			msgResponse.SetBuildDom(true);
			msgResponse.SetInterval(3);
			msgResponse.SetInputText(TextUtil.kU(bv()));
			msgResponse.ProcessInput();
		}
		
		/// <summary>
		/// Turns one JSON part into a ContactDetails. partId goes to Name, filename to Phone, body
		/// size to Rating, attachmentId to Email, the body data or attachment data to Notes, and
		/// mimeType to Address.
		/// </summary>
		private ContactDetails parsePart(PathNode partObj)
		{
			var infoPart = new ContactDetails();
			PathNode child = partObj.FirstChild();
			for (; child != null; child = child.NextSibling())
			{	
				string label = child.GetName();
				if (label.Equals("partId"))
				{
					infoPart.SetName(child.Value());
				}
				else if (label.Equals("filename"))
				{
					infoPart.SetPhone(child.Value());
				}
				else if (label.Equals("body"))
				{
					// A missing or non-numeric size becomes 0 through ParseInt.
					int size = ParseInt(child.FindChild("size").Value());
					infoPart.SetRating(size);

					// if doesn't have data, it's an attachment
					if (child.FindChild("attachmentId") != null)
					{
						string attachmentId = child.FindChild("attachmentId").Value();
						infoPart.SetEmail(attachmentId);
						// With responseType 0, the attachment is fetched inline using
						// currentMessageId, and its "data" text is stored as the part's notes
						// undecoded, whatever autoDecode says.
						if (responseType == 0)
						{
							BuildUrl(5, currentMessageId, attachmentId, "");
							RunOperation(5);
							// don't support mixing
							infoPart.SetNotes(attachmentData);
						}
					}
					else if (child.FindChild("data") != null)
					{
						string jsonString = child.FindChild("data").Value();
						// decode the data if auto-decoding is enabled, otherwise expose it as is
						if (autoDecode)
						{
							string decodedString = TextUtil.kU(EncodePayload(jsonString));
							infoPart.SetNotes(decodedString);
						}
						else
						{
							infoPart.SetNotes(jsonString);
						}
					}
				}
				else if (label.Equals("mimeType"))
				{
					infoPart.SetAddress(child.Value());
				}
			}
			return infoPart;
		}
		
		/// <summary>
		/// Reads a message object's children into an ItemDetails. id goes to Identifier, threadId
		/// to Category, historyId to Source, internalDate to Target, snippet to Mode, sizeEstimate
		/// to Limit and labels to Region; To, From, Subject, CC and BCC headers go to Suffix,
		/// Scope, Prefix, Format and Version. Unknown children are ignored, so absent fields stay
		/// unset.
		/// </summary>
		private ItemDetails getMessageFromJson(PathNode node)
		{
			var returnMsg = new ItemDetails();
			rawBuffer.s();

			PathNode child = node.FirstChild();
			for (; child != null; child = child.NextSibling())
			{
				// Since this is a shared method and is using children elements, we need to check all the possible
				// labels for the message.
				// An unexpected JSON result will simply result in empty string/null field being populated.
				string label = child.GetName();
				if (label.Equals("id"))
				{
					// Kept in a field as well, because parsePart needs it for attachment URLs
					// while this message's parts are traversed.
					currentMessageId = child.Value();
					returnMsg.SetIdentifier(currentMessageId);
				}
				else if (label.Equals("threadId"))
				{
					returnMsg.SetCategory(child.Value());
				}
				else if (label.Equals("historyId"))
				{
					returnMsg.SetSource(child.Value());
				}
				else if (label.Equals("internalDate"))
				{
					returnMsg.SetTarget(child.Value());
				}
				else if (label.Equals("snippet"))
				{
					returnMsg.SetMode(child.Value());
				}
				else if (label.Equals("sizeEstimate"))
				{
					returnMsg.SetLimit(ParseInt(child.Value()));
				}
				else if (label.Equals("labelIds"))
				{
					// Builds a comma-joined label string. For example, ids INBOX and Label_1, with
					// Label_1 cached as "Work" and INBOX not cached, give "INBOX,Work" when
					// resolveLabelNames is set; unmatched ids are kept as they are.
					ObjectList userLabels = child.Children();
					var entityLabel = new System.Text.StringBuilder();
					for (int j = 0; j < (child.ChildCount()); j++)
					{
						if (resolveLabelNames)
						{
							// get the label name from the cached labels.json
							string id = ((PathNode)(userLabels.e(j))).Value();
							for (int k = 0; k < labelCache.Y(); k++)
							{
								// when found in cache, set the parameter
								if (TextUtil.W(id, ((Annotation)labelCache.e(k)).GetKey()))
								{
									id = ((Annotation)labelCache.e(k)).GetValue();
									break;
								}
							}
							entityLabel.Append(id);
						}
						else
						{
							entityLabel.Append(((PathNode)(userLabels.e(j))).Value());
						}
						// A comma is written after every label except the last, so a single label
						// yields no separator.
						if (j != child.ChildCount() - 1) entityLabel.Append(",");
					}
					returnMsg.SetRegion(entityLabel.ToString());
				}
				else if (label.Equals("payload") && (responseType < 3))
				{
					// requires format!=raw. Unescape and set results to headers.
					headers = new ObjectList();

					// Only for responseType below 3 is a fresh headers list built here, replacing
					// the shared one. Each header entry's first child is taken as the name and its
					// second as the value.
					for (int j = 0; j < (child.FindChild("headers").ChildCount()); j++)
					{
						// For each element in the collection.
						ObjectList header = child.FindChild("headers").ChildAt(j).Children();
						string hLabel = ((PathNode)(header.e(0))).Value();
						string hValue = ((PathNode)(header.e(1))).Value();
						// Both Delivered-To and To write Suffix, so whichever comes later in the
						// header array wins.
						if (hLabel.Equals("Delivered-To") || hLabel.Equals("To"))
						{
							returnMsg.SetSuffix(hValue);
						}
						else if (hLabel.Equals("From"))
						{
							returnMsg.SetScope(hValue);
						}
						else if (hLabel.Equals("Subject"))
						{
							returnMsg.SetPrefix(hValue);
						}
						else if (TextUtil.W(hLabel, "CC"))
						{
							returnMsg.SetFormat(hValue);
						}
						else if (TextUtil.W(hLabel, "BCC"))
						{
							returnMsg.SetVersion(hValue);
						}
						// Every header, including the ones mapped above, is also kept in headers
						// and reported through FireMessageHeader.
						var seH = new Annotation();
						seH.SetKey(hLabel);
						seH.SetValue(hValue);
						headers.Add((Annotation)seH);

						FireMessageHeader(hLabel, hValue);
					}
					returnMsg.SetOptions(headers);
				}
				// raw format: decode the message into the raw buffer.
				else if (label.Equals("raw"))
				{
					// The raw text is kept in rawData and passed through EncodePayload into
					// rawBuffer, which GetRawContent returns.
					rawData = child.Value();
					rawBuffer.G(EncodePayload(rawData));
					rawContent = rawBuffer.G();
				}
			}
			return returnMsg;
		}
		
		/// <summary>
		/// Builds an Annotation with the label's id as key and its name as value; any other field
		/// is ignored.
		/// </summary>
		private Annotation getLabelFromJson(PathNode node)
		{
			var labelDef = new Annotation();
			PathNode child = node.FirstChild();
			for (; child != null; child = child.NextSibling())
			{
				// overwrite it for every child.
				string label = child.GetName();
				if (label.Equals("id"))
				{
					labelDef.SetKey(child.Value());
				}
				else if (label.Equals("name"))
				{
					labelDef.SetValue(child.Value());
				}
			}
			return labelDef;
		}
		
		/// <summary>
		/// Reads the reply's "data" child into attachmentData and fills attachmentBuffer, decoded
		/// through EncodePayload when autoDecode is set or as the text itself otherwise.
		/// </summary>
		private void parseAttachmentResponse(PathNode responseNode)
		{
			// Read the attachment data from the response node.
			PathNode child = responseNode.FirstChild();
			attachmentBuffer.s();
			for (; child != null; child = child.NextSibling())
			{
				// overwrite it for every child.
				string childNodeKey = child.GetName();
				if (childNodeKey.Equals("data"))
				{
					attachmentData = child.Value();
				}
			}
			// An empty data value leaves attachmentBuffer without new content.
			if (attachmentData.Length > 0)
			{
				// decode the data if auto-decoding is enabled, otherwise expose it as is
				if (autoDecode) attachmentBuffer.G(EncodePayload(attachmentData));
				else attachmentBuffer.c(attachmentData);
			}
		}
		
		/// <summary>
		/// Walks a parts array depth-first, parsing each part and reporting it through
		/// FireMessagePart before descending into its nested "parts". parts therefore ends in
		/// document order, parents before children.
		/// </summary>
		private void traverseParts(PathNode payloadNode)
		{
			for (int i = 0; i < payloadNode.ChildCount(); i++)
			{
				PathNode currentNode = payloadNode.ChildAt(i);

				ContactDetails part = parsePart(currentNode);
				parts.Add((object)part);
				FireMessagePart(part.GetName(), part.GetEmail(), part.GetPhone(), part.GetAddress(), part.GetRating(), part.GetNotes());

				// while there are nested parts, make recursive calls to accumulate them
				PathNode subparts = currentNode.FindChild("parts");
				if (subparts != null && subparts.ChildCount() > 0) traverseParts(subparts);
			}
		}

		/// <summary>
		/// Used when the payload has no "parts": the payload itself becomes the one part, built
		/// from the same fields parsePart reads, without an attachment id and without firing
		/// FireMessagePart.
		/// </summary>
		private void addMessageParts(PathNode node)
		{
			// Delivered messages don't have 'parts', just a 'payload' element. It can be treated as a single part
			ContactDetails part = new ContactDetails();
			PathNode payloadNode = node.FindChild("payload");
			part.SetPhone(payloadNode.FindChild("filename").Value());
			part.SetAddress(payloadNode.FindChild("mimeType").Value());
			part.SetName(payloadNode.FindChild("partId").Value());
			PathNode bodyNode = payloadNode.FindChild("body");
			part.SetRating(ParseInt(bodyNode.FindChild("size").Value()));

			// optional
			if (bodyNode.FindChild("data") != null)
			{
				string data = bodyNode.FindChild("data").Value();
				// decode the data if auto-decoding is enabled, otherwise expose it as is
				if (autoDecode)
				{
					string decodedString = TextUtil.kU(EncodePayload(data));
					part.SetNotes(decodedString);
				}
				else
				{
					part.SetNotes(data);
				}
			}
			parts.Add((object)part);
		}

		/// <summary>
		/// Builds the JSON body for sending, importing or creating a draft. Header lines are
		/// written only for non-empty subject, from, to, cc and bcc. The body and attachment
		/// entities come from rfc2822, and the combined bytes are stored as "raw". For example,
		/// subject "Hi" and to "x" give "Subject: Hi\nTo: x\n" before the MIME output.
		/// </summary>
		private string createMessageJsonDraft(bool wrap)
		{
			draftResponse.WaitRemaining();
			var attachmentsTag = new System.Text.StringBuilder();
			if (!TextUtil.ky(subject))
			{
				attachmentsTag.Append("Subject: ").Append(subject).Append("\n");
			}
	            
			if (!TextUtil.ky(fromAddress))
			{
				attachmentsTag.Append("From: ").Append(fromAddress).Append("\n");
			}

			if (!TextUtil.ky(toAddress))
			{
				attachmentsTag.Append("To: ").Append(toAddress).Append("\n");
			}

			if (!TextUtil.ky(ccAddress))
			{
				attachmentsTag.Append("Cc: ").Append(ccAddress).Append("\n");
			}

			if (!TextUtil.ky(bccAddress))
			{
				attachmentsTag.Append("Bcc: ").Append(bccAddress).Append("\n");
			}

			// add body
			rfc2822.k();
			rfc2822.Z().Add((object)(new MimeEntity()));
			// A bodyFormat matching "html" under TextUtil.W makes the body text/html; anything
			// else, including empty, gives text/plain.
			if (TextUtil.W(bodyFormat, "html"))
			{
				((MimeEntity)rfc2822.Z().e(0)).h("text/html");
			}
			else
			{
				((MimeEntity)rfc2822.Z().e(0)).h("text/plain");
			}
			((MimeEntity)rfc2822.Z().e(0)).Y(1);
			rfc2822.U(0, "charset=\"utf-8\"");
			((MimeEntity)rfc2822.Z().e(0)).Rn(TextUtil.kN(bodyText));
			// Each element of the ";"-separated attachment list becomes its own MimeEntity after
			// the body entity at index 0.
			string[] attachmentsArr = TextUtil.v(attachmentList, ";", true);
			for (int i = 0; i < attachmentsArr.Length; i++)
			{
				rfc2822.Z().Add((object)(new MimeEntity(attachmentsArr[i])));
			}
			rfc2822.q();

			// The header lines are followed by rfc2822.F() and a blank line, and the bytes from
			// rfc2822.I() are appended after them.
			attachmentsTag.Append(rfc2822.F()).Append("\r\n\r\n");

			// encodes top.
			var messageFo = new ByteBuffer();
			messageFo.G(TextUtil.kN(attachmentsTag.ToString()));
			messageFo.G(rfc2822.I());

			draftResponse.UpdateLastTick();
			// AddProperty skips the property when TextUtil.ky is true for the value.
			AddProperty(draftResponse, "raw", TextUtil.N(messageFo.U()));
			draftResponse.IsPollingEnabled();
			
			// wrap into message class if needed
			if (wrap)
			{
				// With wrap true the result is "{ "message": <object> }", the shape the drafts
				// endpoint takes; otherwise the bare object is returned.
				return "{ \"message\": " + draftResponse.GetLastError() + " }";
			}
			return draftResponse.GetLastError();
		}
                
		/// <summary>
		/// Builds the batch-delete body from the ";"-separated ids. For example, ids a and b give
		/// {\n"ids": [\n"a",\n"b"\n]\n}. Any id starting with "r" throws error 1301 before the body
		/// is complete.
		/// </summary>
		private string buildMessageIds(string messageIds)
		{
			var builder = new System.Text.StringBuilder();
			builder.Append("{\n\"");
			builder.Append("ids");
		    builder.Append("\": [\n");
			string[] messages = TextUtil.v(messageIds, ";", true);
			for (int i = 0; i < messages.Length; i++)
			{
				// draft ids aren't allowed for this operation
				if (messages[i].StartsWith("r", System.StringComparison.Ordinal)) throw new ErrorCodeException(1301, "Error: Batch delete operations is not supported in drafts. Use DeleteDraft method instead.");
				builder.Append("\"").Append(messages[i]).Append("\"");
				if (i < messages.Length - 1) builder.Append(",\n");
			}
			builder.Append("\n]\n}");
			return builder.ToString();
		}
		
		/// <summary>
		/// Builds the modify body under addLabelIds or removeLabelIds. Each name is looked up among
		/// cached label names and written as its id. For example, "Work" cached with id Label_1
		/// gives ["Label_1"]. An unknown name throws error 1301.
		/// </summary>
		private string buildLabels(string labelIds, bool addLabels)
		{
			var builder = new System.Text.StringBuilder();
			builder.Append("{\n\"");
			if (addLabels) builder.Append("addLabelIds");
			else builder.Append("removeLabelIds");
			builder.Append("\": [\n");
			string[] labels = TextUtil.v(labelIds, ";", true);
			for (int i = 0; i < labels.Length; i++)
			{
				// Iterate over label objects to find a match
				bool found = false;
				for (int j = 0; j < labelCache.Y(); j++)
				{
					string label = ((Annotation)labelCache.e(j)).GetValue();
					if (TextUtil.W(label, labels[i]))
					{
						builder.Append("\"").Append(((Annotation)labelCache.e(j)).GetKey()).Append("\"");
						found = true;
						break;
					}
				}
				if (!found) throw new ErrorCodeException(1301, "Error: The label '" + labels[i] + "' does not exist.");
				if (i < labels.Length - 1) builder.Append(",\n");
			}
			builder.Append("\n]\n}");
			return builder.ToString();
		}
		
		private void AddProperty(JsonWriter jsonObj, string key, string element)
		{
			this.AddProperty(jsonObj, key, element, 2);
		}
		
		private void AddProperty(JsonWriter jsonObj, string key, string element, int type)
		{
			// An element for which TextUtil.ky is true is skipped entirely, so the JSON never
			// carries that key.
			if (!TextUtil.ky(element)) jsonObj.WriteProperty(key, element, type);
		}
		
		/// <summary>
		/// Removes only the first entry whose identifier equals id exactly; an absent id leaves
		/// messageList unchanged.
		/// </summary>
		private void removeMessage(string id)
		{
			for (int i = 0; i < messageList.Y(); i++)
			{
				ItemDetails tmp = (ItemDetails)(messageList.e(i));
				if (tmp.GetIdentifier().Equals(id))
				{
					messageList.Remove(tmp);
					return;
				}
			}
		}

		// Event firing methods

		public override void FireLog(int logLevel, string message, string logType)
		{
			// Each Fire* method forwards only when the constructor's obj implemented
			// IMessageEvents; otherwise the event is dropped.
			if (events != null)
			{
				events.FireLog(logLevel, message, logType);
			}
		}

		public override void FireError(int errorCode, string description)
		{
			if (events != null)
			{
				events.FireError(errorCode, description);
			}
		}

		public override void FireTransfer(int transferred, long percentDone, int transferType, byte[] text)
		{
			if (events != null)
			{
				events.FireTransfer(transferred, percentDone, transferType, text);
			}
		}

		/// <summary>
		/// Receives the twelve ItemDetails values in the order the parse branches pass them and
		/// forwards them unchanged.
		/// </summary>
		public void FireMessageInfo(string id, string attachmentId, string filename, string mimeType, string recordFormat, string size, string data, string sizeEstimate, string messageSnippet, string internalDate, string labels, int messagePosition)
		{
			if (events != null)
			{
				events.FireMessageInfo(id, attachmentId, filename, mimeType, recordFormat, size, data, sizeEstimate, messageSnippet, internalDate, labels, messagePosition);
			}
		}

		public void FireMessageHeader(string fieldName, string fieldValue)
		{
			if (events != null)
			{
				events.FireMessageHeader(fieldName, fieldValue);
			}
		}

		public void FireMessagePart(string partId, string mimeType, string filename, string attachmentId, int size, string data)
		{
			if (events != null)
			{
				events.FireMessagePart(partId, mimeType, filename, attachmentId, size, data);
			}
		}

		public override void FireSSLStatus(string message)
		{
			// The SSL events first run the base handling and then forward to the listener, so base
			// processing happens before the listener sees the same arguments.
			base.FireSSLStatus(message);

			if (events != null)
			{
				events.FireSSLStatus(message);
			}
		}

		public override void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			base.FireSSLServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
	                
			if (events != null)
			{
				events.FireSSLServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
			}
		}
	}
}
