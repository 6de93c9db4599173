using System;
using System.IO.Compression;

namespace Asn1Codec
{
	/// <summary>
	/// Accumulates gzip or deflate content chunk by chunk and collects decompressed bytes in a
	/// reusable output buffer.
	/// </summary>
	internal sealed class ContentDecoder
	{
		private ZlibInflater inflater = null;
		private DeflateDecoder deflateDecoder = null;

		// Input buffer for the gzip header
		private ByteBuffer gzipHeader = null;

		// Output buffer for decompressed data
		private ByteBuffer output = null;

		// Temporary read buffer
		private byte[] readBuffer = null;

		private string encoding;

		private ByteStream compressed = null;
		private bool done = false;
		private bool zlibWrapped = true;
		private ByteBuffer deflateHeader = null;

		// Resets the decompressor so that it can decompress a new set of data
		public void Reset()
		{
			inflater = null;
			deflateDecoder = null;
			gzipHeader = null;

			if (output != null)
				output.s();
			encoding = null;
			compressed = null;
			deflateHeader = null;
		}

		public bool IsZlibWrapped()
		{
			return zlibWrapped;
		}

		public void SetZlibWrapped(bool avalue)
		{
			zlibWrapped = avalue;
		}
		
		/// <summary>
		/// return the content encoding in use
		/// </summary>
		public string GetEncodingName()
		{
			return encoding;
		}

		/// <summary>
		/// Set the content encoding to decompress (gzip or deflate)
		/// </summary>
		public void SetEncoding(string aMessage)
		{
			if (aMessage.Equals("gzip") || aMessage.Equals("deflate"))
			{
				this.gzipHeader = aMessage.Equals("gzip") ? new ByteBuffer() : null;
				this.deflateHeader = aMessage.Equals("deflate") ? new ByteBuffer() : null;

				if (readBuffer == null)
					readBuffer = new byte[65536];
				if (output == null)
					output = new ByteBuffer(1024 * 64);
				else
					output.s();
				if (zlibWrapped)
					deflateDecoder = new DeflateDecoder();
				else
					inflater = new ZlibInflater();
				encoding = aMessage;
			}
		}

		/// <summary>
		/// Returns false while the header is still incomplete. The bytes are kept and the header is
		/// parsed again from the start on the next call. SetEncoding must have been called first.
		/// </summary>
		public bool DecodeChunk(byte[] buffer, int index, int count)
		{
			// GZipDecompress input
			if (gzipHeader != null)
			{
				gzipHeader.L(buffer, index, count);

				// Read and verify the gzip header
				int offset = 0;
				byte[] data = gzipHeader.U();

				// Make sure we have read at least the gzip header.
				if (offset + 3 > data.Length)
					return false;

				// Magic bytes 1F 8B, then compression method 8 (deflate).
				if (!(data[offset++] == 0x1F && data[offset++] == 0x8B && data[offset++] == 8))
					throw new ErrorCodeException(102, "The GZIP header is invalid.");

				// Make sure we have read at least the gzip header.
				if (offset + 7 > data.Length)
					return false;

				// Read the header
				int flags = data[offset++];
				// Fail fast for unknown flags
				if ((flags & (128 + 64 + 32)) != 0)
					throw new ErrorCodeException(102, "The GZIP header is invalid.");

				// ignore bytes
				offset += 4;
				offset++; // ignore byte
				offset++; // ignore byte

				// Read Extensions
				if ((flags & 4) != 0)
				{
					// Make sure we have read at least the gzip header.
					if (offset + 2 > data.Length)
						return false;

					int c1 = data[offset++];
					if (c1 == -1)
						throw new ErrorCodeException(102, "The GZIP header is invalid.");

					byte b1 = (byte)(c1 & 0xff);
					c1 = data[offset++];
					if (c1 == -1)
						throw new ErrorCodeException(102, "The GZIP header is invalid.");

					byte b2 = (byte)(c1 & 0xff);

					// The extra field length is little-endian, so b1 = 0x10 and b2 = 0x01 give 16
					// + 256 = 272.
					int extraLength = b1 + (b2 << 8);
					// Make sure we have read at least the gzip header.
					if (offset + extraLength > data.Length)
						return false;

					for (int i = 0; i < extraLength; ++i)
					{
						offset++; // ignore byte
					}
				}

				// Read file name
				if ((flags & 8) != 0)
				{
					// The name is zero-terminated; if no terminator has arrived yet, wait for more
					// data.
					do
					{
						if ((offset + 1 > data.Length) || (data[offset++] == 0))
							break;

					} while (true);
					if (offset >= data.Length)
						return false;
				}

				// Read comment
				if ((flags & 16) != 0)
				{
					do
					{
						if ((offset + 1 > data.Length) || (data[offset++] == 0))
							break;

					} while (true);
					if (offset >= data.Length)
						return false;
				}

				// Read header CRC
				if ((flags & 2) != 0)
				{
					// Make sure we have read at least the gzip header.
					if (offset + 2 > data.Length)
						return false;
					offset++; // ignore byte
					offset++; // ignore byte
				}


				// What follows the header is compressed data. Clearing both header buffers makes
				// later calls go straight to decompression.
				buffer = TextUtil.Y(data, offset, data.Length - offset);
				count = buffer.Length;
				index = 0;
				gzipHeader = null;
				deflateHeader = null;
			}

			// InflateDecompress
			if (deflateHeader != null)
			{
				deflateHeader.L(buffer, index, count);
				// At least two bytes are needed before deciding whether a zlib header is present.
				if (deflateHeader.H() < 2)
				{
					return false;
				}
				else
				{
					int n0 = deflateHeader.R(0) & 0xFF;
					int n1 = deflateHeader.R(1) & 0xFF;
					// 0x78 followed by one of these FLG bytes is a zlib header; it is stripped so
					// raw deflate data remains. Any other start is passed through whole.
					if (n0 != 0x078 || (n1 != 0x01 && n1 != 0x9C && n1 != 0x5E && n1 != 0xDA))
						buffer = deflateHeader.U();
					else
					{
						buffer = deflateHeader.q(2);
					}
					count = buffer.Length;
					index = 0;
					deflateHeader = null;
				}
			}

			int readCount = 0;
			output.J();
			if (zlibWrapped)
			{
				deflateDecoder.Feed(buffer, index, count);
				// Drains the decoder in 64 KiB steps until it reports nothing pending, so one
				// chunk can yield more than readBuffer holds.
				do
				{
					readCount = deflateDecoder.Decompress(readBuffer, 0, readBuffer.Length);
					output.L(readBuffer, 0, readCount);

				} while (deflateDecoder.GetPendingLength() > 0);
			}
			else
			{
				inflater.u(buffer, index, count);

				do
				{
					readCount = inflater.q(readBuffer, 0, readBuffer.Length);
					output.L(readBuffer, 0, readCount);

				}while (inflater.R() > 0);
			}

			return true;
		}

		public byte[] GetDecodedBytes()
		{
			return output.p();
		}

		public int GetDecodedLength()
		{
			return output.H();
		}

		public byte[] GetDecodedBuffer()
		{
			return output.U();
		}

		public bool IsDone()
		{
			return done;
		}

		public void SetDone(bool value)
		{
			this.done = value;
		}

		public ByteStream GetCompressedResult()
		{
			return compressed;
		}

		/// <summary>
		/// Gzips the input bytes and then everything read from the stream until y returns 0. The
		/// result is also kept for GetCompressedResult.
		/// </summary>
		public ByteStream Compress(byte[] input, ByteStream output)
		{
			compressed = null;
			ByteCollector compressedStream = new ByteCollector();
			GZipStream zipStream = new GZipStream(compressedStream, CompressionMode.Compress);	
			if (input != null && input.Length > 0)
				zipStream.Write(input, 0, input.Length);

			if (output != null)
			{
				int readCount = 0;
				byte[] buffer = new byte[1024 * 4];
				while ((readCount = output.y(buffer, 0, buffer.Length)) > 0)
				{
					zipStream.Write(buffer, 0, readCount);
				}
			}

			// Closing writes the gzip trailer, so this must come before the collected bytes are
			// taken.
			zipStream.Close();
			compressed = new ByteArraySource(compressedStream.t());
			
			return compressed;
		}
	}
}
