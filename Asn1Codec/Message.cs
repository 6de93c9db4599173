using System;

namespace Asn1Codec
{
  internal sealed class Message : CloneableBase
  {
  	private ObjectList changes = new ObjectList();
  	private bool hasAttachments = false;
  	private bool isDeliveryReceiptRequested = false;
  	private bool isDraft = false;
  	private bool isRead = false;
  	private bool isReadReceiptRequested = false;
  	private string bccRecipients = "";
  	private string content = "";
  	private string contentType = "";
  	private string bodyPreview = "";
  	private string categories = "";
  	private string ccRecipients = "";
  	private string changeKey = "";
  	private string conversationId = "";
  	private string conversationIndex = "";
  	private string createdDateTime = "";
  	private string flagStatus = "";
  	private string from = "";
  	private string id = "";
  	private string importance = "";
  	private string inferenceClassification = "";
  	private string internetMessageHeaders = "";
  	private string internetMessageId = "";
  	private string lastModifiedDateTime = "";
  	private string parentFolderId = "";
  	private string receivedDateTime = "";
  	private string replyTo = "";
  	private string sender = "";
  	private string sentDateTime = "";
  	private string subject = "";
  	private string toRecipients = "";
  	private string webLink = "";
  	private string json = "";

  	private void MarkChanged(string name)
  	{
  		if (!changes.Contains(name))
  		{
  			changes.Add(name);
  		}
  	}

  	public bool HasChange(string name)
  	{
  		return changes.Contains(name);
  	}

  	public void ClearChanges()
  	{
  		changes.Clear();
  	}

  	public void SetHasAttachments(bool value)
  	{
  		hasAttachments = value;
  		MarkChanged("hasAttachments");
  	}

  	public void SetIsDeliveryReceiptRequested(bool value)
  	{
  		isDeliveryReceiptRequested = value;
  		MarkChanged("isDeliveryReceiptRequested");
  	}

  	public void SetIsDraft(bool value)
  	{
  		isDraft = value;
  		MarkChanged("isDraft");
  	}

  	public void SetIsRead(bool value)
  	{
  		isRead = value;
  		MarkChanged("isRead");
  	}

  	public void SetIsReadReceiptRequested(bool value)
  	{
  		isReadReceiptRequested = value;
  		MarkChanged("isReadReceiptRequested");
  	}

  	public void SetBccRecipients(string value)
  	{
  		bccRecipients = value;
  		MarkChanged("bccRecipients");
  	}

  	public void SetContent(string value)
  	{
  		content = value;
  		MarkChanged("content");
  	}

  	public void SetContentType(string value)
  	{
  		contentType = value;
  		MarkChanged("contentType");
  	}

  	public void SetBodyPreview(string value)
  	{
  		bodyPreview = value;
  		MarkChanged("bodyPreview");
  	}

  	public void SetCategories(string value)
  	{
  		categories = value;
  		MarkChanged("categories");
  	}

  	public void SetCcRecipients(string value)
  	{
  		ccRecipients = value;
  		MarkChanged("ccRecipients");
  	}

  	public void SetConversationId(string value)
  	{
  		conversationId = value;
  		MarkChanged("conversationId");
  	}

  	public void SetConversationIndex(string value)
  	{
  		conversationIndex = value;
  		MarkChanged("conversationIndex");
  	}

  	public void SetCreatedDateTime(string value)
  	{
  		createdDateTime = value;
  		MarkChanged("createdDateTime");
  	}

  	public void SetChangeKey(string value)
  	{
  		changeKey = value;
  		MarkChanged("changeKey");
  	}

  	public void SetFlagStatus(string value)
  	{
  		flagStatus = value;
  		MarkChanged("flagStatus");
  	}

  	public void SetFrom(string value)
  	{
  		from = value;
  		MarkChanged("from");
  	}

  	public void SetId(string value)
  	{
  		id = value;
  		MarkChanged("id");
  	}

  	public void SetImportance(string value)
  	{
  		importance = value;
  		MarkChanged("importance");
  	}

  	public void SetInferenceClassification(string value)
  	{
  		inferenceClassification = value;
  		MarkChanged("inferenceClassification");
  	}

  	public void SetInternetMessageHeaders(string value)
  	{
  		internetMessageHeaders = value;
  		MarkChanged("internetMessageHeaders");
  	}

  	public void SetInternetMessageId(string value)
  	{
  		internetMessageId = value;
  		MarkChanged("internetMessageId");
  	}

  	public void SetLastModifiedDateTime(string value)
  	{
  		lastModifiedDateTime = value;
  		MarkChanged("lastModifiedDateTime");
  	}

  	public void SetParentFolderId(string value)
  	{
  		parentFolderId = value;
  		MarkChanged("parentFolderId");
  	}

  	public void SetReceivedDateTime(string value)
  	{
  		receivedDateTime = value;
  		MarkChanged("receivedDateTime");
  	}

  	public void SetReplyTo(string value)
  	{
  		replyTo = value;
  		MarkChanged("replyTo");
  	}

  	public void SetSender(string value)
  	{
  		sender = value;
  		MarkChanged("sender");
  	}

  	public void SetSentDateTime(string value)
  	{
  		sentDateTime = value;
  		MarkChanged("sentDateTime");
  	}

  	public void SetSubject(string value)
  	{
  		subject = value;
  		MarkChanged("subject");
  	}

  	public void SetToRecipients(string value)
  	{
  		toRecipients = value;
  		MarkChanged("toRecipients");
  	}

  	public void SetWebLink(string value)
  	{
  		webLink = value;
  		MarkChanged("webLink");
  	}

  	public void SetJson(string value)
  	{
  		json = value;
  		MarkChanged("json");
  	}

  	public bool GetHasAttachments()
  	{
  		return hasAttachments;
  	}

  	public bool GetIsDeliveryReceiptRequested()
  	{
  		return isDeliveryReceiptRequested;
  	}

  	public bool GetIsDraft()
  	{
  		return isDraft;
  	}

  	public bool GetIsRead()
  	{
  		return isRead;
  	}

  	public bool GetIsReadReceiptRequested()
  	{
  		return isReadReceiptRequested;
  	}

  	public string GetBccRecipients()
  	{
  		return bccRecipients;
  	}

  	public string GetContent()
  	{
  		return content;
  	}

  	public string GetContentType()
  	{
  		return contentType;
  	}

  	public string GetBodyPreview()
  	{
  		return bodyPreview;
  	}

  	public string GetCategories()
  	{
  		return categories;
  	}

  	public string GetCcRecipients()
  	{
  		return ccRecipients;
  	}

  	public string GetConversationId()
  	{
  		return conversationId;
  	}

  	public string GetConversationIndex()
  	{
  		return conversationIndex;
  	}

  	public string GetCreatedDateTime()
  	{
  		return createdDateTime;
  	}

  	public string GetFlagStatus()
  	{
  		return flagStatus;
  	}

  	public string GetFrom()
  	{
  		return from;
  	}

  	public string GetId()
  	{
  		return id;
  	}

  	public string GetImportance()
  	{
  		return importance;
  	}

  	public string GetInferenceClassification()
  	{
  		return inferenceClassification;
  	}

  	public string GetInternetMessageHeaders()
  	{
  		return internetMessageHeaders;
  	}

  	public string GetInternetMessageId()
  	{
  		return internetMessageId;
  	}

  	public string GetLastModifiedDateTime()
  	{
  		return lastModifiedDateTime;
  	}

  	public string GetParentFolderId()
  	{
  		return parentFolderId;
  	}

  	public string GetReceivedDateTime()
  	{
  		return receivedDateTime;
  	}

  	public string GetReplyTo()
  	{
  		return replyTo;
  	}

  	public string GetSender()
  	{
  		return sender;
  	}

  	public string GetSentDateTime()
  	{
  		return sentDateTime;
  	}

  	public string GetSubject()
  	{
  		return subject;
  	}

  	public string GetToRecipients()
  	{
  		return toRecipients;
  	}

  	public string GetWebLink()
  	{
  		return webLink;
  	}

  	public string GetJson()
  	{
  		return json;
  	}
  }
}
