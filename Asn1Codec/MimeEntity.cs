namespace Asn1Codec
{
	/// <summary>
	/// One part of a MIME message composed by MimeBuilder: its content (bytes, or a file to read them
	/// from), content type and type parameters, transfer encoding, disposition, content id and any
	/// extra header lines.
	/// </summary>
	internal sealed class MimeEntity
	{
		/// <summary> Transfer encodings: 7bit, quoted-printable, base64, 8bit, binary. </summary>
		internal const int Encoding7Bit = 0;
		internal const int EncodingQuotedPrintable = 1;
		internal const int EncodingBase64 = 2;
		internal const int Encoding8Bit = 3;
		internal const int EncodingBinary = 4;

		internal string File = "";
		internal string Name = "";
		internal byte[] Data = null;
		internal string ContentType = "";
		internal string ContentTypeAttr = "";
		internal string Disposition = "";
		internal string ContentId = "";
		internal string Headers = "";
		internal int Encoding = EncodingBase64;

		public MimeEntity()
		{
		}

		/// <summary> A part whose content is read from the given file when the message is encoded. </summary>
		public MimeEntity(string file)
		{
			File = file ?? "";
		}

		/// <summary> Sets the content type (e.g. "text/plain"). </summary>
		public void h(string contentType)
		{
			ContentType = contentType ?? "";
		}

		/// <summary> Sets the transfer encoding (0 7bit, 1 quoted-printable, 2 base64, 3 8bit, 4 binary). </summary>
		public void Y(int encoding)
		{
			Encoding = encoding;
		}

		/// <summary> Sets the file the content is read from. </summary>
		public void G(string file)
		{
			File = file ?? "";
		}

		/// <summary> The file the content is read from. </summary>
		public string k()
		{
			return File;
		}

		/// <summary> Sets the file name given in the part's headers (by default the name of the file). </summary>
		public void X(string name)
		{
			Name = name ?? "";
		}

		/// <summary> The content type. </summary>
		public string I()
		{
			return ContentType;
		}

		/// <summary> The transfer encoding. </summary>
		public int d()
		{
			return Encoding;
		}

		/// <summary> Sets the decoded content of the part; it replaces any file given before. </summary>
		public void Rn(byte[] data)
		{
			Data = data ?? SecurityProviderBase.EmptyBytes;
			File = "";
		}
	}
}
