using System;

namespace Asn1Codec
{
	/// <summary>
	/// Data behind the public HTMLImage: an image embedded in an HTML message, given either by a file
	/// (path or URL) or by its bytes, with its content id and MIME type.
	/// </summary>
	internal class NativeImage : LinkResource
	{
		private string file = "";
		private string id;
		private string imageType = "";
		private byte[] data = new byte[0];
		private string encoding = "UTF-8";

		public NativeImage()
		{
		}

		public NativeImage(string file)
		{
			this.file = file ?? "";
		}

		public NativeImage(string file, string id, string imageType)
		{
			this.file = file ?? "";
			this.id = id;
			this.imageType = imageType ?? "";
		}

		public NativeImage(byte[] data, string id, string imageType)
		{
			this.data = data ?? new byte[0];
			this.id = id;
			this.imageType = imageType ?? "";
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

		/// <summary> Character set used to turn the image bytes into the string form of the data and back. </summary>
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
			return id ?? "";
		}

		public void SetId(string value)
		{
			id = value;
		}

		public string GetImageType()
		{
			return imageType;
		}

		public void SetImageType(string value)
		{
			imageType = value ?? "";
		}

		/// <summary> The file (path or URL) of the image. </summary>
		public string X()
		{
			return file;
		}

		/// <summary> The file (path or URL) of the image. </summary>
		public override string b()
		{
			return file;
		}

		/// <summary> The MIME type of the image. </summary>
		public override string U()
		{
			return imageType;
		}

		/// <summary> The image bytes. </summary>
		public byte[] d()
		{
			return data;
		}

		/// <summary> Sets the content id. </summary>
		public void d(string value)
		{
			id = value;
		}

		/// <summary> The content id, or null when none was assigned yet. </summary>
		public string n()
		{
			return id;
		}

		public override object Clone()
		{
			NativeImage copy = (NativeImage)MemberwiseClone();
			copy.data = (byte[])data.Clone();
			return copy;
		}
	}
}
