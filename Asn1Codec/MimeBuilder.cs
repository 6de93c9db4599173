using System;
using System.IO;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// MIME encoder: composes a multipart message from its list of parts (MimeEntity). Encoding gives
	/// the message headers (MIME-Version and the multipart Content-Type with its boundary) and the
	/// body: each part with its headers and transfer-encoded content between boundary lines.
	/// </summary>
	internal sealed class MimeBuilder : ClientBase
	{
		private const int DefaultMaxParts = 1000;

		private ObjectList parts = new ObjectList();	// of MimeEntity
		private string contentType = "";
		private string messageHeaders = "";
		private byte[] message = SecurityProviderBase.EmptyBytes;
		private int maxParts = DefaultMaxParts;

		public MimeBuilder(object owner, object syncRoot) : base(syncRoot)
		{
		}

		/// <summary> Clears the parts, the content type and the last encoded message. </summary>
		public void k()
		{
			parts.Clear();
			contentType = "";
			messageHeaders = "";
			message = SecurityProviderBase.EmptyBytes;
		}

		/// <summary> Applies a "Name=Value" configuration setting; returns the value when only a name is given. </summary>
		public string V(string setting)
		{
			return ApplyConfigString(setting);
		}

		protected internal override string ApplyConfig(ConfigReader config)
		{
			if (config.Y("MaxParts"))
			{
				if (config.a()) return "" + maxParts;
				maxParts = config.Y();
				return "";
			}
			return base.ApplyConfig(config);
		}

		/// <summary> The parts of the message (MimeEntity objects). </summary>
		public ObjectList Z()
		{
			return parts;
		}

		/// <summary> Sets the charset mode of the component. </summary>
		public void b(int charsetMode)
		{
			SetStateValue(charsetMode);
		}

		/// <summary> Sets the content type of the message (default multipart/mixed). </summary>
		public void q(string value)
		{
			contentType = value ?? "";
		}

		/// <summary> The message headers produced by the last encoding (lines separated by CRLF, no trailing CRLF). </summary>
		public string F()
		{
			return messageHeaders;
		}

		/// <summary> The message body produced by the last in-memory encoding. </summary>
		public byte[] I()
		{
			return message;
		}

		/// <summary> Encodes the message in memory: the body is then available from I(), the headers from F(). </summary>
		public void q()
		{
			ByteCollector output = new ByteCollector();
			Encode(output);
			message = output.t();
		}

		/// <summary> Encodes the message, writing the body to the given stream; the headers are then available from F(). </summary>
		public void b(ByteStream output)
		{
			Encode(output);
		}

		// ---- part fields ----

		/// <summary> Sets the decoded content of a part. </summary>
		public void l(int index, byte[] data)
		{
			Part(index).Rn(data);
		}

		/// <summary> Sets the file whose content a part holds. </summary>
		public void q(int index, string file)
		{
			MimeEntity part = Part(index);
			part.File = file ?? "";
			part.Data = null;
		}

		/// <summary> Sets the content type of a part. </summary>
		public void s(int index, string value)
		{
			Part(index).ContentType = value ?? "";
		}

		/// <summary> Sets the content type parameters of a part (e.g. charset="utf-8"). </summary>
		public void U(int index, string value)
		{
			Part(index).ContentTypeAttr = value ?? "";
		}

		/// <summary> Sets the transfer encoding of a part. </summary>
		public void F(int index, int encoding)
		{
			Part(index).Encoding = encoding;
		}

		/// <summary> Sets the header lines of a part; the generated headers they contain are not repeated. </summary>
		public void Y(int index, string value)
		{
			Part(index).Headers = value ?? "";
		}

		/// <summary> Sets the Content-ID of a part. </summary>
		public void J(int index, string value)
		{
			Part(index).ContentId = value ?? "";
		}

		/// <summary> Sets the Content-Disposition of a part (e.g. "inline", "attachment"). </summary>
		public void X(int index, string value)
		{
			Part(index).Disposition = value ?? "";
		}

		private MimeEntity Part(int index)
		{
			if (index < 0 || index >= parts.Y())
			{
				throw new ErrorCodeException(202, "Invalid part index.");
			}
			if (parts.F(index) == null)
			{
				parts.i(new MimeEntity(), index);
			}
			return (MimeEntity)parts.F(index);
		}

		// ---- encoding ----

		private void Encode(ByteStream output)
		{
			if (parts.Y() > maxParts)
			{
				throw new ErrorCodeException(202, "The message has more parts than MaxParts (" + maxParts + ").");
			}

			string boundary = "----=_NextPart_" + Guid.NewGuid().ToString("N");
			string type = contentType.Length > 0 ? contentType : "multipart/mixed";
			messageHeaders = "MIME-Version: 1.0\r\nContent-Type: " + type + ";\r\n\tboundary=\"" + boundary + "\"";

			for (int i = 0; i < parts.Y(); i++)
			{
				MimeEntity part = parts.F(i) as MimeEntity ?? new MimeEntity();
				byte[] content = ReadContent(part);
				WriteText(output, "--" + boundary + "\r\n");
				WriteText(output, PartHeaders(part));
				WriteText(output, "\r\n");
				byte[] encoded = EncodeContent(content, part.Encoding);
				output.Write(encoded, 0, encoded.Length);
				WriteText(output, "\r\n");
			}
			WriteText(output, "--" + boundary + "--\r\n");
			output.Flush();
		}

		private static byte[] ReadContent(MimeEntity part)
		{
			if (part.Data != null || part.File.Length == 0)
			{
				return part.Data ?? SecurityProviderBase.EmptyBytes;
			}
			try
			{
				return File.ReadAllBytes(part.File);
			}
			catch (Exception ex)
			{
				if (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
				{
					throw new ErrorCodeException(ex, 305, "Cannot read file '" + part.File + "'.");
				}
				throw;
			}
		}

		private static string PartHeaders(MimeEntity part)
		{
			StringBuilder headers = new StringBuilder();
			string extra = part.Headers.TrimEnd('\r', '\n');
			string fileName = part.Name.Length > 0 ? part.Name : part.File.Length > 0 ? Path.GetFileName(part.File) : "";

			if (!HasHeader(extra, "Content-Type"))
			{
				string type = part.ContentType;
				if (type.Length == 0)
				{
					type = fileName.Length > 0 ? System.Web.MimeMapping.GetMimeMapping(fileName) : "text/plain";
				}
				headers.Append("Content-Type: ").Append(type);
				if (part.ContentTypeAttr.Length > 0)
				{
					headers.Append(";\r\n\t").Append(part.ContentTypeAttr);
				}
				if (fileName.Length > 0)
				{
					headers.Append(";\r\n\tname=").Append(QuoteFileName(fileName));
				}
				headers.Append("\r\n");
			}
			if (!HasHeader(extra, "Content-Transfer-Encoding"))
			{
				headers.Append("Content-Transfer-Encoding: ").Append(EncodingName(part.Encoding)).Append("\r\n");
			}
			if (!HasHeader(extra, "Content-Disposition"))
			{
				string disposition = part.Disposition.Length > 0 ? part.Disposition : (fileName.Length > 0 ? "attachment" : "");
				if (disposition.Length > 0)
				{
					headers.Append("Content-Disposition: ").Append(disposition);
					if (fileName.Length > 0)
					{
						headers.Append(";\r\n\tfilename=").Append(QuoteFileName(fileName));
					}
					headers.Append("\r\n");
				}
			}
			if (part.ContentId.Length > 0 && !HasHeader(extra, "Content-ID"))
			{
				headers.Append("Content-ID: ").Append(part.ContentId).Append("\r\n");
			}
			if (extra.Length > 0)
			{
				headers.Append(extra).Append("\r\n");
			}
			return headers.ToString();
		}

		/// <summary> Whether the header block has a line starting with the given header name. </summary>
		private static bool HasHeader(string block, string name)
		{
			string[] lines = block.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				int colon = line.IndexOf(':');
				if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary> The file name as a quoted parameter value; names with non-ASCII chars become an RFC 2047 encoded word. </summary>
		private static string QuoteFileName(string fileName)
		{
			for (int i = 0; i < fileName.Length; i++)
			{
				if (fileName[i] > 126 || fileName[i] < 32)
				{
					return "\"=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName)) + "?=\"";
				}
			}
			return "\"" + fileName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private static string EncodingName(int encoding)
		{
			switch (encoding)
			{
				case MimeEntity.Encoding7Bit: return "7bit";
				case MimeEntity.EncodingQuotedPrintable: return "quoted-printable";
				case MimeEntity.EncodingBase64: return "base64";
				case MimeEntity.Encoding8Bit: return "8bit";
				case MimeEntity.EncodingBinary: return "binary";
				default: throw new ErrorCodeException(202, "Unsupported part encoding: " + encoding + ".");
			}
		}

		private static byte[] EncodeContent(byte[] content, int encoding)
		{
			switch (encoding)
			{
				case MimeEntity.EncodingQuotedPrintable:
					return EncodeQuotedPrintable(content);
				case MimeEntity.EncodingBase64:
					return Encoding.ASCII.GetBytes(Convert.ToBase64String(content, Base64FormattingOptions.InsertLineBreaks));
				case MimeEntity.Encoding7Bit:
				case MimeEntity.Encoding8Bit:
				case MimeEntity.EncodingBinary:
					return content;
				default:
					throw new ErrorCodeException(202, "Unsupported part encoding: " + encoding + ".");
			}
		}

		/// <summary>
		/// Quoted-printable (RFC 2045): CRLF and bare LF are hard line breaks (written as CRLF), lines are
		/// kept within 76 chars by soft breaks, white space before a line end is encoded.
		/// </summary>
		private static byte[] EncodeQuotedPrintable(byte[] data)
		{
			const string hex = "0123456789ABCDEF";
			MemoryStream output = new MemoryStream(data.Length + data.Length / 3 + 16);
			int lineLength = 0;
			for (int i = 0; i < data.Length; i++)
			{
				int b = data[i];
				if (b == '\r' && i + 1 < data.Length && data[i + 1] == '\n')
				{
					i++;
					b = '\n';
				}
				if (b == '\n')
				{
					output.WriteByte((byte)'\r');
					output.WriteByte((byte)'\n');
					lineLength = 0;
					continue;
				}
				bool atLineEnd = i + 1 == data.Length || data[i + 1] == '\r' || data[i + 1] == '\n';
				bool literal = (b >= 33 && b <= 126 && b != '=') || ((b == ' ' || b == '\t') && !atLineEnd);
				int width = literal ? 1 : 3;
				if (lineLength + width > 75)
				{
					output.WriteByte((byte)'=');
					output.WriteByte((byte)'\r');
					output.WriteByte((byte)'\n');
					lineLength = 0;
				}
				if (literal)
				{
					output.WriteByte((byte)b);
				}
				else
				{
					output.WriteByte((byte)'=');
					output.WriteByte((byte)hex[b >> 4]);
					output.WriteByte((byte)hex[b & 0x0F]);
				}
				lineLength += width;
			}
			return output.ToArray();
		}

		private static void WriteText(ByteStream output, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			output.Write(bytes, 0, bytes.Length);
		}
	}
}
