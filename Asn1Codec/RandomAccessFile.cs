/*
 * Wraps a file Stream opened by a mode string ("r", "w" or "rw") and offers reads, writes,
 * seeking, resizing and line reading. Only the (path, mode) constructor opens a stream; the
 * parameterless one leaves it null.
 */
using System;
using System.IO;

namespace Asn1Codec
{
	internal sealed class RandomAccessFile
	{
    	private Stream stream;

    	/// <summary>
    	/// "r" opens an existing file read-only while letting others read and write it. "w" uses
    	/// File.OpenWrite, which creates a missing file and does not truncate an existing one. "rw"
    	/// opens or creates the file for reading and writing. Any other mode throws IOException,
    	/// and access-denied errors are rethrown as IOException, so callers catch one type.
    	/// </summary>
    	private void Open(string path, string mode)
    	{
        	try
        	{
	        	bool other = !mode.Equals("r");
            	if (!other)
            	{
                	stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            	}
            	else
            	{
                	other = !mode.Equals("w");
                	if (!other)
                	{
                    	stream = File.OpenWrite(path);
                	}
                	else
                	{
                    	other = !mode.Equals("rw");
                    	if (!other)
                    	{
                        	stream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    	}
                    	else
                    	{
                        	throw new IOException("Invalid argument to RandomAccessFile constructor.");
                    	}
                	}
            	}
        	}
        	catch (UnauthorizedAccessException ex)
        	{
            	throw new IOException(ex.Message);
        	}
    	}

	    internal RandomAccessFile()
	    {
	    }

	    internal RandomAccessFile(string path, string mode)
    	{
	        Open(path, mode);
	    }

    	public void Close()
    	{
        	stream.Close();
    	}

    	internal long FileLength()
    	{
        	return stream.Length;
    	}

    	public int ReadAll(byte[] buffer)
    	{
        	return this.ReadSegment(buffer, 0, buffer.Length);
    	}

    	/// <summary>
    	/// Returns -1 at end of stream instead of 0; 0 comes back only for a zero count.
    	/// </summary>
    	public int ReadSegment(byte[] buffer, int offset, int count)
    	{
        	if (count == 0) return 0;
        	int read = stream.Read(buffer, offset, count);
        	return read == 0 ? -1 : read;
    	}

    	/// <summary>
    	/// A line ends at LF, CR or CRLF, and the terminator is dropped. After a lone CR the peeked
    	/// byte is stepped back, so "ab\rc" returns "ab" and leaves the position on c. At end of
    	/// stream the bytes gathered so far are returned, so an empty result can also mean end of
    	/// file.
    	/// </summary>
    	public string ReadLine()
    	{
        	ByteBuffer buffer = new ByteBuffer();
        	int ch = -1;
        	while ((ch = stream.ReadByte()) != -1)
        	{
            	bool other = !(ch == '\r');
            	if (!other)
            	{
                	int next = stream.ReadByte();
                	ch = next;
                	other = next == '\n' || ch == -1;
                	if (!other) stream.Position -= 1;
                	break;
            	}
            	other = !(ch == '\n');
            	if (!other)
            	{
                	break;
            	}
            	buffer.I((byte)ch);
        	}
        	return TextUtil.kc(buffer.U());
    	}

    	public void Seek(long position)
    	{
        	stream.Seek(position, SeekOrigin.Begin);
    	}

    	/// <summary>
    	/// A failure is ignored when the stream already has the requested length; otherwise the
    	/// exception is rethrown.
    	/// </summary>
    	public void SetLength(long length)
    	{
        	try
        	{
            	stream.SetLength(length);
        	}
        	catch (Exception ex) {
            	if (stream.Length == length) return;
            	throw ex;
        	}
    	}

    	public void Write(byte[] buffer)
    	{
        	this.WriteSegment(buffer, 0, buffer.Length);
    	}

    	public void WriteSegment(byte[] buffer, int offset, int count)
    	{
        	stream.Write(buffer, offset, count);
    	}
	}
}
