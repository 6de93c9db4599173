using System;
using System.IO;
using System.IO.Compression;

namespace Asn1Codec
{
	/// <summary>
	/// Incremental inflater for raw deflate data: compressed input is fed in pieces and
	/// inflated output is taken out as it becomes available. Bytes after the end of the
	/// deflate data (such as a trailing checksum) are ignored.
	/// </summary>
	internal sealed class ZlibInflater
	{
		private readonly PendingInput input = new PendingInput();
		private readonly DeflateStream inflater;
		private bool finished = false;
		private bool outputFilled = false;

		internal ZlibInflater()
		{
			inflater = new DeflateStream(input, CompressionMode.Decompress, true);
		}

		/// <summary>
		/// Adds compressed input.
		/// </summary>
		internal void u(byte[] buffer, int offset, int count)
		{
			input.Append(buffer, offset, count);
		}

		/// <summary>
		/// Inflates into buffer; returns the number of bytes produced (0 when more input is
		/// needed or the deflate data has ended).
		/// </summary>
		internal int q(byte[] buffer, int offset, int count)
		{
			if (finished || count == 0)
			{
				outputFilled = false;
				return 0;
			}
			int read = inflater.Read(buffer, offset, count);
			if (read == 0 && input.Remaining > 0)
			{
				// the inflater stopped with input left over: the deflate data has ended
				finished = true;
			}
			outputFilled = read == count;
			return read;
		}

		/// <summary>
		/// Number of input bytes still waiting to be inflated; 0 once the deflate data has ended.
		/// When the last call filled the whole output buffer, inflated data may still be held
		/// back, and at least 1 is returned.
		/// </summary>
		internal int R()
		{
			if (finished)
			{
				return 0;
			}
			int remaining = input.Remaining;
			return remaining == 0 && outputFilled ? 1 : remaining;
		}

		/// <summary>
		/// Read-only stream over the input fed so far and not yet taken by the inflater.
		/// </summary>
		private sealed class PendingInput : Stream
		{
			private byte[] data = new byte[0];
			private int start = 0;
			private int end = 0;

			internal int Remaining
			{
				get { return end - start; }
			}

			internal void Append(byte[] buffer, int offset, int count)
			{
				if (end + count > data.Length)
				{
					int pending = end - start;
					byte[] target = pending + count > data.Length ? new byte[Math.Max(pending + count, data.Length * 2)] : data;
					Array.Copy(data, start, target, 0, pending);
					data = target;
					start = 0;
					end = pending;
				}
				Buffer.BlockCopy(buffer, offset, data, end, count);
				end += count;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int n = Math.Min(count, end - start);
				Buffer.BlockCopy(data, start, buffer, offset, n);
				start += n;
				return n;
			}

			public override bool CanRead
			{
				get { return true; }
			}

			public override bool CanSeek
			{
				get { return false; }
			}

			public override bool CanWrite
			{
				get { return false; }
			}

			public override long Length
			{
				get { throw new NotSupportedException(); }
			}

			public override long Position
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}

			public override void Flush()
			{
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				throw new NotSupportedException();
			}
		}
	}
}
