using System;

namespace Asn1Codec
{
	/// <summary>
	/// Data behind the public OLAttachment: an Outlook (Microsoft Graph) message attachment, given by a file,
	/// an input stream or its bytes, with its content id, type, location and other attributes.
	/// </summary>
	internal class AttachmentData
	{
		private string attachmentType = "";
		private string contentId = "";
		private string contentLocation = "";
		private string contentType = "";
		private byte[] data = new byte[0];
		private string encoding = "UTF-8";
		private string file = "";
		private string id = "";
		private ByteStream inputStream;
		private bool isInline;
		private string lastModifiedDate = "";
		private string name = "";
		private int size;

		public AttachmentData()
		{
		}

		public AttachmentData(string file)
		{
			this.file = file ?? "";
		}

		public AttachmentData(string name, string file)
		{
			this.name = name ?? "";
			this.file = file ?? "";
		}

		public AttachmentData(string name, ByteStream inputStream)
		{
			this.name = name ?? "";
			this.inputStream = inputStream;
		}

		public string GetAttachmentType()
		{
			return attachmentType;
		}

		public string GetContentId()
		{
			return contentId;
		}

		public void SetContentId(string value)
		{
			contentId = value ?? "";
		}

		public string GetContentLocation()
		{
			return contentLocation;
		}

		public string GetContentType()
		{
			return contentType;
		}

		public byte[] GetData()
		{
			return data;
		}

		public void SetData(byte[] value)
		{
			data = value ?? new byte[0];
		}

		public void SetData(byte[] value, int offset, int length)
		{
			byte[] copy = new byte[length];
			Array.Copy(value, offset, copy, 0, length);
			data = copy;
		}

		/// <summary> Character set used to turn the attachment bytes into the string form of the data and back. </summary>
		public string GetEncoding()
		{
			return encoding;
		}

		public string GetFile()
		{
			return file;
		}

		public void SetFile(string value)
		{
			file = value ?? "";
		}

		public string GetId()
		{
			return id;
		}

		public ByteStream GetInputStream()
		{
			return inputStream;
		}

		public void SetInputStream(ByteStream value)
		{
			inputStream = value;
		}

		public bool IsInline()
		{
			return isInline;
		}

		public void SetInline(bool value)
		{
			isInline = value;
		}

		public string GetLastModifiedDate()
		{
			return lastModifiedDate;
		}

		public void SetLastModifiedDate(string value)
		{
			lastModifiedDate = value ?? "";
		}

		public string GetName()
		{
			return name;
		}

		public void SetName(string value)
		{
			name = value ?? "";
		}

		public int GetSize()
		{
			return size;
		}

		public void SetSize(int value)
		{
			size = value;
		}

		public object Clone()
		{
			AttachmentData copy = (AttachmentData)MemberwiseClone();
			copy.data = (byte[])data.Clone();
			return copy;
		}
	}
}
