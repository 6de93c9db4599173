using System;
using System.IO;
using System.IO.Compression;

namespace Asn1Codec
{

	/// <summary>
	/// Summary description for DeflateDecompressor.
	/// </summary>
	internal sealed class DeflateDecoder
	{
		// Memory stream to hold the compressed data.
		private MemoryStream ms = new MemoryStream();
		// Deflate stream reading data from the memory stream.
		private DeflateStream inputStream = null;
		private int bytesRead = 0;

		// Constructor
		public DeflateDecoder()
		{
			// Initialize the compressed stream.
			inputStream = new DeflateStream(ms, CompressionMode.Decompress);
		}

		/// <summary>
		/// Seeking back by count leaves the position at the start of the new bytes, so the next
		/// Read consumes them.
		/// </summary>
		public void Feed(byte[] buffer, int index, int count)
		{
			// Add data to the stream.
			ms.Write(buffer, index, count);
			ms.Seek(-count, SeekOrigin.Current);

			this.bytesRead = count;
		} 

		public int Decompress(byte[] buffer, int index, int count) 
		{
			bytesRead = inputStream.Read(buffer, index, count);
		
			return bytesRead;	
		}

		/// <summary>
		/// Returns 0 once the latest read produced no bytes, which ends the caller's drain loop.
		/// </summary>
		public int GetPendingLength()
		{
			if (bytesRead == 0)
				return 0;
			
			return (int)ms.Length; 
		}
	}
}
