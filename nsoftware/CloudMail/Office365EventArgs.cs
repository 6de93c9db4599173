/*
 * Event argument classes for attachment, category, error, folder, log, message and transfer
 * events. Each class exposes read-only properties over internal fields, so only code inside this
 * assembly can set them. The two byte-array fields also have a string property that is decoded on
 * every read by EncodingConverter, using that instance's internal Charset.
 */
using System;
using System.Text;

namespace nsoftware.CloudMail {
public class Office365AttachmentListEventArgs : EventArgs {
	/// <summary>
	/// Charset is read only by ContentBytes when it decodes ContentBytesB, and it stays null unless
	/// assembly code sets it.
	/// </summary>
	internal string Charset = null;
	public string Id { 
		get {
			return _Id;
		}
	}

	internal string _Id = null;
	public string Name { 
		get {
			return _Name;
		}
	}

	internal string _Name = null;
	public string ContentType { 
		get {
			return _ContentType;
		}
	}

	internal string _ContentType = null;
	public string ContentLocation { 
		get {
			return _ContentLocation;
		}
	}

	internal string _ContentLocation = null;
	/// <summary>
	/// The getter returns the stored array itself, so changes made through it also change what
	/// ContentBytes decodes later.
	/// </summary>
	public byte[] ContentBytesB { 
		get {
			return _ContentBytesB;
		}
	}

	/// <summary>
	/// The string is not cached, so each read decodes again and reflects the Charset current at
	/// that moment.
	/// </summary>
	public string ContentBytes { 
		get {
			return Asn1Codec.EncodingConverter.GetString(ContentBytesB, Charset);
		}
	}

	internal byte[] _ContentBytesB = null;
	public string ContentId { 
		get {
			return _ContentId;
		}
	}

	internal string _ContentId = null;
	/// <summary>
	/// The timestamp is kept as text, and nothing here parses or checks its format.
	/// </summary>
	public string LastModifiedDateTime { 
		get {
			return _LastModifiedDateTime;
		}
	}

	internal string _LastModifiedDateTime = null;
	public bool IsInline { 
		get {
			return _IsInline;
		}
	}

	internal bool _IsInline = false;
	/// <summary>
	/// Size reads 0 until it is set internally.
	/// </summary>
	public int Size { 
		get {
			return _Size;
		}
	}

	internal int _Size = 0;
}

public class Office365CategoryListEventArgs : EventArgs {
	internal string Charset = null;
	public string Id { 
		get {
			return _Id;
		}
	}

	internal string _Id = null;
	public string DisplayName { 
		get {
			return _DisplayName;
		}
	}

	internal string _DisplayName = null;
	public string Color { 
		get {
			return _Color;
		}
	}

	internal string _Color = null;
}

public class Office365ErrorEventArgs : EventArgs {
	internal string Charset = null;
	/// <summary>
	/// ErrorCode reads 0 and Description reads null until assembly code assigns them.
	/// </summary>
	public int ErrorCode { 
		get {
			return _ErrorCode;
		}
	}

	internal int _ErrorCode = 0;
	public string Description { 
		get {
			return _Description;
		}
	}

	internal string _Description = null;
}

public class Office365FolderListEventArgs : EventArgs {
	internal string Charset = null;
	public string Id { 
		get {
			return _Id;
		}
	}

	internal string _Id = null;
	public string DisplayName { 
		get {
			return _DisplayName;
		}
	}

	internal string _DisplayName = null;
	public string ParentFolderId { 
		get {
			return _ParentFolderId;
		}
	}

	internal string _ParentFolderId = null;
	/// <summary>
	/// The three count properties are ints that default to 0.
	/// </summary>
	public int ChildFolderCount { 
		get {
			return _ChildFolderCount;
		}
	}

	internal int _ChildFolderCount = 0;
	public int UnreadItemCount { 
		get {
			return _UnreadItemCount;
		}
	}

	internal int _UnreadItemCount = 0;
	public int TotalItemCount { 
		get {
			return _TotalItemCount;
		}
	}

	internal int _TotalItemCount = 0;
}

public class Office365LogEventArgs : EventArgs {
	internal string Charset = null;
	public int LogLevel { 
		get {
			return _LogLevel;
		}
	}

	internal int _LogLevel = 0;
	public string Message { 
		get {
			return _Message;
		}
	}

	internal string _Message = null;
	public string LogType { 
		get {
			return _LogType;
		}
	}

	internal string _LogType = null;
}

public class Office365MessageListEventArgs : EventArgs {
	internal string Charset = null;
	public string Id { 
		get {
			return _Id;
		}
	}

	internal string _Id = null;
	public string Subject { 
		get {
			return _Subject;
		}
	}

	internal string _Subject = null;
	/// <summary>
	/// MessageSender, like the other message fields, is a plain string whose content is not checked
	/// here.
	/// </summary>
	public string MessageSender { 
		get {
			return _MessageSender;
		}
	}

	internal string _MessageSender = null;
	public string ReceivedDateTime { 
		get {
			return _ReceivedDateTime;
		}
	}

	internal string _ReceivedDateTime = null;
	public string SentDateTime { 
		get {
			return _SentDateTime;
		}
	}

	internal string _SentDateTime = null;
	public bool HasAttachments { 
		get {
			return _HasAttachments;
		}
	}

	internal bool _HasAttachments = false;
	public string BodyContentType { 
		get {
			return _BodyContentType;
		}
	}

	internal string _BodyContentType = null;
	public string BodyContent { 
		get {
			return _BodyContent;
		}
	}

	internal string _BodyContent = null;
	public string BodyPreview { 
		get {
			return _BodyPreview;
		}
	}

	internal string _BodyPreview = null;
}

public class Office365TransferEventArgs : EventArgs {
	internal string Charset = null;
	public int Direction { 
		get {
			return _Direction;
		}
	}

	internal int _Direction = 0;
	/// <summary>
	/// BytesTransferred is a long, so counts past the int range are representable, while
	/// PercentDone stays an int.
	/// </summary>
	public long BytesTransferred { 
		get {
			return _BytesTransferred;
		}
	}

	internal long _BytesTransferred = 0;
	public int PercentDone { 
		get {
			return _PercentDone;
		}
	}

	internal int _PercentDone = 0;
	/// <summary>
	/// As with ContentBytesB, the raw array is handed out directly.
	/// </summary>
	public byte[] TextB { 
		get {
			return _TextB;
		}
	}

	/// <summary>
	/// Text decodes TextB with this instance's Charset on each access.
	/// </summary>
	public string Text { 
		get {
			return Asn1Codec.EncodingConverter.GetString(TextB, Charset);
		}
	}

	internal byte[] _TextB = null;
}

}
