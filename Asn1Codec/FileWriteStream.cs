using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// Byte stream that writes a file, replacing it or appending to it.
	/// </summary>
	internal sealed class FileWriteStream : ByteStream
	{
		internal FileWriteStream(string path) : base(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
		{
		}

		internal FileWriteStream(FileHandle file) : this(file.M())
		{
		}

		internal FileWriteStream(string path, bool append, FileShare share) : base(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, share))
		{
		}
	}
}
