using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// Byte stream that reads a file from its start.
	/// </summary>
	internal sealed class FileReadStream : ByteStream
	{
		internal FileReadStream(string path) : base(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
		}

		internal FileReadStream(FileHandle file) : this(file.M())
		{
		}
	}
}
