using System;
using System.IO;

namespace Asn1Codec
{
	/// <summary>
	/// A path in the file system, with the queries and operations the engine performs on it.
	/// </summary>
	internal sealed class FileHandle
	{
		private readonly string path;

		internal FileHandle(string path)
		{
			this.path = path;
		}

		internal FileHandle(string directory, string name)
		{
			this.path = Path.Combine(directory, name);
		}

		/// <summary>
		/// Creates a new, empty temporary file in the given directory (the system temporary
		/// directory when it is empty).
		/// </summary>
		internal static FileHandle Y(string directory)
		{
			if (string.IsNullOrEmpty(directory))
			{
				return new FileHandle(Path.GetTempFileName());
			}
			string file = Path.Combine(directory, "tmp" + Guid.NewGuid().ToString("N") + ".tmp");
			new FileStream(file, FileMode.CreateNew, FileAccess.Write).Close();
			return new FileHandle(file);
		}

		/// <summary>
		/// Whether a file or directory exists at the path.
		/// </summary>
		internal bool h()
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		internal bool Exists()
		{
			return h();
		}

		/// <summary>
		/// The path as given.
		/// </summary>
		internal string M()
		{
			return path;
		}

		internal string GetPath()
		{
			return path;
		}

		/// <summary>
		/// The absolute path.
		/// </summary>
		internal string F()
		{
			return Path.GetFullPath(path);
		}

		/// <summary>
		/// Length of the file in bytes; 0 when there is no such file.
		/// </summary>
		internal long b()
		{
			FileInfo info = new FileInfo(path);
			return info.Exists ? info.Length : 0;
		}

		/// <summary>
		/// Time of the last change, in milliseconds since 1970-01-01 UTC; 0 when there is no such file.
		/// </summary>
		internal long s()
		{
			FileInfo info = new FileInfo(path);
			if (!info.Exists)
			{
				return 0;
			}
			return (long)(info.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}

		/// <summary>
		/// Creates the file empty if it does not exist yet; returns whether it was created.
		/// </summary>
		internal bool o()
		{
			if (h())
			{
				return false;
			}
			new FileStream(path, FileMode.CreateNew, FileAccess.Write).Close();
			return true;
		}

		/// <summary>
		/// Deletes the file (or empty directory); returns whether something was deleted.
		/// </summary>
		internal bool N()
		{
			if (File.Exists(path))
			{
				File.Delete(path);
				return true;
			}
			if (Directory.Exists(path))
			{
				Directory.Delete(path);
				return true;
			}
			return false;
		}
	}
}
