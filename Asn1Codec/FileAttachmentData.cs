namespace Asn1Codec
{
	/// <summary>
	/// Data behind the public FileAttachment: a file to attach, given either by a file path or by an input
	/// stream, and the name it is attached under.
	/// </summary>
	internal class FileAttachmentData
	{
		private string file = "";
		private string name = "";
		private ByteStream inputStream;
		private string encoding = "";

		public FileAttachmentData()
		{
		}

		public FileAttachmentData(string file)
		{
			this.file = file ?? "";
		}

		public FileAttachmentData(string name, string file)
		{
			this.name = name ?? "";
			this.file = file ?? "";
		}

		public FileAttachmentData(string name, ByteStream inputStream)
		{
			this.name = name ?? "";
			this.inputStream = inputStream;
		}

		/// <summary> Attachment read from a stream whose content is in the given encoding. </summary>
		public FileAttachmentData(string name, ByteStream inputStream, string encoding)
		{
			this.name = name ?? "";
			this.inputStream = inputStream;
			this.encoding = encoding ?? "";
		}

		public string GetFile()
		{
			return file;
		}

		public void SetFile(string value)
		{
			file = value ?? "";
		}

		public ByteStream GetInputStream()
		{
			return inputStream;
		}

		public void SetInputStream(ByteStream value)
		{
			inputStream = value;
		}

		public string GetName()
		{
			return name;
		}

		public void SetName(string value)
		{
			name = value ?? "";
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
