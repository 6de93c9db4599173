/*
 * Forwards Kerberos log text to an ITransport until it is detached, and implements a line-oriented
 * command and response client on top of ConnectionHandler. Commands are sent as text plus a
 * terminator, then WaitForResponse or ReceiveResponse block while ProcessIncoming gathers incoming
 * bytes in ByteAccumulatorField and splits off one response per terminator from ys(). Data to send
 * comes from InputStream or InputPath and is copied in blocks through WriteBlock. Received data
 * goes to OutputStream or to a file opened by OpenOutputFile, and CloseOutput releases both.
 * BuildCramMd5Response computes an HMAC-MD5 reply to a challenge.
 */
using System;
using System.IO;

namespace Asn1Codec
{
	#region Kerberos

	internal sealed class KerberosLogger : MessageLoggerBase
	{
		/// <summary>
		/// Set to null by DetachLogger, after which both log methods drop their messages.
		/// </summary>
		private ITransport transport = null;
		
		public KerberosLogger(Object owner, Object context, ITransport client) : base(owner, context)
		{
			transport = client;
		}
		
		public override void LogKerberosMessage(int level, string message, string source)
		{
			if (transport != null)
				transport.F(level, "[Kerberos] " + message, "Kerberos");
		}
		
		/// <summary>
		/// Always logs at level 3, folding direction and description into one prefixed line.
		/// </summary>
		public override void LogKerberosExchange(int direction, string description)
		{
			if (transport != null)
				transport.F(3, "[Kerberos] Direction: " + direction +
					", Description: " + description, "Kerberos");
		}

		public void DetachLogger()
		{
			transport = null;
		}
	}

	#endregion

	#region MailTransport Class

	internal class ProtocolClient : ConnectionHandler
	{
		// protected internal members
		protected internal int TransferMode;

		/// <summary>
		/// Chains to the socket constructor with a null socket, so its SetWaitCount and
		/// SetUsePlatformSecurityApi calls still run.
		/// </summary>
		internal ProtocolClient(Object owner, Object context) : this(owner, (System.Net.Sockets.Socket)(null), context) {}

		// protected internal members
		protected internal ByteBuffer ByteAccumulatorField = new ByteBuffer();
		protected internal string ResponseText = null;
		protected internal ByteStream InputStream = null;
		protected internal string InputPath = "";
		protected internal string OutputPath = "";
		protected internal int ErrorMode = 0;
		protected internal ByteStream OutputStream = null;
		/// <summary>
		/// Opened by OpenOutputFile, written by WriteOutput only while OutputStream is null, and
		/// released by CloseOutput.
		/// </summary>
		private RandomAccessFile outputFile = null;
		internal long BytesTransferred = 0;
		protected internal ProgressTracker[] ChunkBuffers = {new ProgressTracker(), new ProgressTracker()};
		internal int ResultMode = 0;

		internal ProtocolClient(Object owner, System.Net.Sockets.Socket socket, Object context) : base(owner, socket, context)
		{
			SetWaitCount(60);
			SetUsePlatformSecurityApi(true);
		}

		internal override void DetermineState()
		{
			// afr keeps a nonzero CD() result; only a zero result is replaced by 2 when yV()
			// equals ResultMode, otherwise by 1.
			afr = CD();
			if (afr == 0)
				afr = (yV() == ResultMode) ? 2 : 1;
		}

		public virtual void SetTransferMode(int mode)
		{
			TransferMode = mode;
		}

		public virtual string GetOutputPath()
		{
			return OutputPath;
		}

		public virtual void SetOutputPath(string path)
		{
			// A non-empty path clears OutputStream so the file is the target; an empty path leaves
			// any stream set earlier in place.
			OutputPath = TextUtil.k(path);
			if (OutputPath.Length != 0)
				OutputStream = null;
		}

		public void SetOutputStream(ByteStream stream)
		{
			OutputStream = stream;
		}

		public void SetInputPath(string path)
		{
			InputPath = TextUtil.k(path);
			if (InputPath.Length != 0)
				InputStream = null;
		}

		public virtual void SetInputStream(ByteStream stream)
		{
			InputStream = stream;
		}

		internal override void ResetState()
		{
			base.ResetState();
			afp = 1;
		}

		internal void SendCommand(string command, string terminator)
		{
			SendFormattedCommand(command, null, terminator);
		}

		/// <summary>
		/// The argument is appended after one space only when non-empty, so "USER", "bob" and
		/// "\r\n" give "USER bob\r\n". A null command sends nothing, but the call still blocks in
		/// WaitForResponse.
		/// </summary>
		internal void SendFormattedCommand(string command, string argument, string terminator)
		{
			if (command != null)
			{
				if (argument != null && argument.Length > 0)
					command += " " + argument;

				SendText(command + terminator);
			}

			WaitForResponse();
		}

		internal void SendEncoded(string text, int mode)
		{
			SendBytes(MimeUtil.d(text), mode);
		}

		internal void SendText(string text)
		{
			SendTextTo(text, null);
		}
		
		internal void SendTextTo(string text, ByteStream target)
		{
			// Uses mode 1, which in WriteBlock skips OnDataReceived when writing to a target.
			SendBytesTo(MimeUtil.d(text), 1, target);
		}

		internal override void SendBytes(byte[] data, int mode)
		{
			WriteBlock(data, 0, data.Length, mode, null);
		}

		internal void SendBytesTo(byte[] data, int mode, ByteStream target)
		{
			WriteBlock(data, 0, data.Length, mode, target);
		}
		
		/// <summary>
		/// With a target, bytes go to it, and any mode other than 1 adds count to progress; an
		/// IOException becomes error 304. Without a target, the block is handed to v.
		/// </summary>
		internal void WriteBlock(byte[] data, int offset, int count, int mode, ByteStream target)
		{
			if (target != null)
			{
				try 
				{
					target.w(data, offset, count);
					if (mode != 1)
						OnDataReceived(count, data);
				} 
				catch (IOException ex) 
				{
					throw new ErrorCodeException(304, ex.Message);
				}
			}
			else
				v(data, offset, count, mode);
		}

		internal virtual void EnsureConnected()
		{
			// Everything runs under SyncRoot, and it returns at once when yE() is true. Otherwise
			// gK(false) comes before the accumulator call and the t call.
			lock (SyncRoot) {
				if (yE())
					return;

				gK(false);
				ByteAccumulatorField.s();
				t(true, true);
			}
		}


		/// <summary>
		/// Returns the text up to the first blank line, keeping the last CRLF. Padding guarantees
		/// that "\r\n\r\n" exists, so "A: 1\r\nB: 2" becomes "A: 1\r\nB: 2\r\n\r\n", end is 10, and
		/// the first 12 characters "A: 1\r\nB: 2\r\n" are returned. A trailing lone CR is paired
		/// with the added LF. Null or empty input gives "".
		/// </summary>
		protected internal static string ExtractHeaderBlock(string text)
		{
			if (text == null || text.Length == 0)
				return "";
			else
			{
				string padded = 
					(text.EndsWith("\r", StringComparison.Ordinal)) ? text + "\n\r\n" : text + "\r\n\r\n";

				int end = padded.IndexOf("\r\n\r\n", StringComparison.Ordinal);

				return TextUtil.l(padded, 0, end+2);
			}
		}

		/// <summary>
		/// The password keys HMAC-MD5 over the challenge bytes taken from the codec. The digest
		/// becomes lowercase hex, and "user hex" is written back through the codec, whose
		/// IsBlocking result is returned. Cryptographic failures surface as ErrorCodeException.
		/// </summary>
		internal byte[] BuildCramMd5Response(byte[] challenge, string user, string password)
		{
			MultiFormatCodec codec = new MultiFormatCodec(null, SyncRoot);
			codec.SetMode(1);
			codec.SetBase64LineBreak(false);
			codec.SetOutput(challenge);
			codec.GetWaitCount();

			try 
			{
				System.Security.Cryptography.KeyedHashAlgorithm hmac =
					CryptoUtil.CreateKeyedHashAlgorithm("hmacmd5");

				CryptoUtil.SetHmacKey(hmac, TextUtil.kP(password));

				byte[] digest = hmac.ComputeHash(codec.UpdateLastTick());

				string hex = "";

				for (int i = 0; i < digest.Length; i++)
				{
					string part = TextUtil.kA(digest[i] & 0xFF).ToLower(System.Globalization.CultureInfo.InvariantCulture);
					// A one-character part gets a leading zero, so every digest byte contributes
					// exactly two characters.
					hex += (part.Length == 1) ? "0" + part : part;
				}

				codec.WriteEscaped(TextUtil.kP(user + " " + hex));
				codec.Decode();
			}
			catch (System.Security.Cryptography.CryptographicException sce) 
			{
				throw new ErrorCodeException(sce.Message);
			}

			return codec.IsBlocking();
		}

		protected internal bool HasOutput()
		{
			// determine if we're writing to the file system or a stream

			return (OutputStream != null || OutputPath.Length != 0);
		}

		/// <summary>
		/// For a stream, the length is the bytes left, so Length 1000 at Position 200 gives 800. An
		/// empty MemoryStream at position 0, or an IOException, falls back to InputStream.H(), and
		/// any other exception gives 0. A missing input file throws 303, and with neither input set
		/// the result is 0.
		/// </summary>
		protected internal long GetInputLength()
		{
			if (InputStream != null)
			{
				// obtain its length

				try
				{
					try
					{
						Stream source = InputStream.b;

						if (source.Length == 0 && source.Position == 0 && 
							source is MemoryStream && InputStream.H() > 0)
						    return InputStream.H();
						else
							return 
								source.Length - source.Position;
					}
					catch (IOException)
					{
						// the stream reports its own length when position is unavailable
					}

					return InputStream.H();
				}
				catch (Exception)
				{
					// streams whose length cannot be retrieved
					return 0;
				}
			}
			else if (InputPath != null && InputPath.Length > 0)
			{
				// obtain its length
				FileHandle file = new FileHandle(InputPath);
				if (!file.h())
				{
					throw new ErrorCodeException(303, "Specified file does not exist.");
				}
				return file.b();
			}

			return 0;
		}

		protected internal virtual void OpenOutputFile(long offset)
		{
			try 
			{
				// An offset of zero means a fresh write, so an existing file first gets N() called
				// on it.
				if (offset == 0)
				{
					FileHandle existing = new FileHandle(OutputPath);
					if (existing.h())
						existing.N();
				}

				outputFile = new RandomAccessFile(OutputPath, "w");
				outputFile.Seek(offset);
				// On resume the file is cut to the offset, so offset 4096 on a 10000-byte file
				// leaves 4096 bytes and writing continues there.
				if (offset > 0)
					outputFile.SetLength(offset);
			}
			catch (IOException)
			{
				ErrorCodeException error = new ErrorCodeException(304, "Cannot open/write file \"" + OutputPath + "\".");

				// ErrorMode 0 throws and 1 reports and continues. Any other value ignores the
				// failure and leaves outputFile null.
				switch (ErrorMode)
				{
					case (0):
						throw error;
					case (1):
						ReportError(error);
						break;
				}
			}
		}

		/// <summary>
		/// The stream takes precedence over the file, and with neither set the data is discarded.
		/// The trailer must be non-null because its Length is read. A write failure closes the
		/// output before error 304 is thrown.
		/// </summary>
		protected internal void WriteOutput(byte[] data, int offset, int count, byte[] trailer)
		{
			if (OutputStream != null)
			{
				try 
				{
					OutputStream.w(data, offset, count);
					if (trailer.Length > 0)
					{
						OutputStream.rr(trailer);
					}
				} 
				catch (IOException) 
				{
					// close file

					CloseOutput();

					throw new ErrorCodeException(304, "Cannot write to local stream.");
				}
			}
			else if (outputFile != null)
			{
				try 
				{	
					outputFile.WriteSegment(data, offset, count);
					if (trailer.Length > 0)
					{
						outputFile.Write(trailer);
					}
				} 
				catch (IOException) 
				{
					// close file

					CloseOutput();

					throw new ErrorCodeException(304, "Cannot write file \"" + OutputPath + "\".");
				}
			}
		}

		protected internal void CloseOutput()
		{
			// close local stream

			if (OutputStream != null && CO())
			{
				try 
				{
					OutputStream.u();	
				}
				catch (IOException) {}
				finally
				{
					OutputStream = null;
				}
			}

			// close file

			if (outputFile != null)
			{
				try 
				{
					outputFile.Close();
				}
				catch (IOException) {}
				finally
				{
					outputFile = null;
				}
			}
		}

		protected internal void StartTransfer(string path, int mode, int encoding, bool flag, ByteStream target)
		{
			// A set InputStream takes priority; the path is used only when no stream is set.
			if (InputStream == null)
				TransferFromFile(path, mode, encoding, flag, target);
			else
			{
				TransferFromStream(InputStream, mode, encoding, flag, target);
			}
		}
		protected internal void TransferFromFile(string path, int mode, int encoding, bool flag, ByteStream target)
		{
			ByteStream source = null;

			try 
			{
				source = (ByteStream)(Stream)new BufferedInputStream(new FileReadStream(path));

				// Encoding 1 wraps the file data in DotStuffingReader before copying.
				if (encoding == 1)
					source = new DotStuffingReader(source);

				TransferFromStream(source, mode, encoding, flag, target);
			}
			catch (IOException) 
			{
				throw new ErrorCodeException(303, "Cannot open file \"" + path + "\".");
			}
			finally
			{
				// If opening failed, source is still null, and the general catch absorbs the
				// resulting exception from u().
				try 
				{
					source.u();
				}
				catch (Exception) {}
			}
		}
	
		protected internal void TransferFromStream(ByteStream source, int mode, int encoding, bool flag, ByteStream target)
		{
			try
			{
				CopyStream(source, mode, target);
			} 
			finally
			{
				// A caller-supplied InputStream is closed only when CO() is true; sources opened
				// from a file are always closed here.
				if (InputStream == null || CO())
				{
					try
					{
						source.u();
					}
					catch (Exception) {}
				}
			}
		}

		private void CopyStream(ByteStream source, int mode, ByteStream target)
		{
			// Block size comes from yw(), with 65536 bytes when it returns 0.
			byte[] buffer = new byte[ (yw() == 0) ? 65536 : yw() ];
			int read;

			for (;;) 
			{
				try 
				{
					read = source.y(buffer, 0, buffer.Length);
				} 
				catch (IOException ex) 
				{
					throw new ErrorCodeException(305, ex.Message);
				}

				// A read of -1 marks end of input; each other read is forwarded whole.
				if (read == -1) 
				{
					return;
				}

				WriteBlock(buffer, 0, read, mode, target);
			}
		}

		internal bool TryReceiveLine()
		{
			return TryReadBufferedResponse(true);
		}

		/// <summary>
		/// Looks for the ys() terminator in the buffer; an empty terminator never matches. With
		/// "250 OK\r\n250 X" and "\r\n", index is 6, ResponseText becomes "250 OK", and N gets 0
		/// and 8, covering the line and its terminator. Without consume it only reports whether a
		/// full line is present.
		/// </summary>
		internal bool TryReadBufferedResponse(bool consume)
		{
			int index = -1;
			int terminatorLength = 0;

			// may be new line chars at end of response

			byte [] terminator = ys();
			if (terminator.Length > 0)
			{
				index = ByteAccumulatorField.p(terminator);
				terminatorLength = terminator.Length;
			}
			if (index != -1 && consume)
			{
				byte[] buffered = ByteAccumulatorField.p();
				ResponseText = DecodeText(buffered, 0, index);	
				ByteAccumulatorField.N(0, index + terminatorLength);
			}

			return (index != -1);
		}

		internal virtual void WaitForResponse()
		{
			// Pending errors are thrown before anything else, and a buffered complete line is
			// returned without waiting.
			ThrowAndClearErrors();

			// ready the response buffer

			ResponseText = null;

			// check for cached responses

			if (ByteAccumulatorField.H() > 0 && TryReceiveLine())
				return;

			gK(true);
			WaitFor(0);
			
			// loop until a response has been returned
			while (ResponseText == null)
			{
				if (!yE())
					throw (((SecurityProviderBase)(this)).LastError == null) ? 
						new ErrorCodeException(32000, "Connection closed.") : ((SecurityProviderBase)(this)).LastError;

				W();
			}
		}

		internal virtual void ReceiveResponse()
		{
			// Unlike WaitForResponse, it holds SyncRoot and runs W() only once, so ResponseText
			// may still be null on return.
			lock (SyncRoot) {
				ThrowAndClearErrors();

				// ready the response buffer

				ResponseText = null;

				// check for cached responses

				if (ByteAccumulatorField.H() > 0)
				{
					if (TryReceiveLine())
						return;
				}


				// receive single response

				gK(true);
				W();
				gK(false);
			}
		}

		protected internal virtual string DecodeText(byte[] data, int offset, int count)
		{
			return TextUtil.p(data, offset, count);
		}

		public override void ProcessIncoming(byte[] data, bool isLast)
		{
			// if no cache and full response, then set response
			
			if (ByteAccumulatorField.H() == 0 && isLast)
			{
				ResponseText = DecodeText(data, 0, data.Length);
			}
			else
			{
				// save to cache

				ByteAccumulatorField.b(data);
				
				// if last response, then attach EO tag

				if (isLast)				
					ByteAccumulatorField.c(TextUtil.kc(ys()));

				// Returns without calling gK(false) while no complete line has arrived, so waiting
				// continues.
				if (!TryReceiveLine())
					return;
			}

			gK(false);
		}

		public override void OnDataReceived(int count, byte[] data)
		{
			// Bytes are counted only while LastError is null, and the running total is reported
			// through OnBlock with direction 0.
			if (((SecurityProviderBase)(this)).LastError == null)
			{
				BytesTransferred += count;
				OnBlock(0, BytesTransferred, data);
			}

		}
		
		public override void FireError(int code, string description) {}

		public virtual void OnReply(int code, string text) {}

		public virtual void OnStateChanged(int state) {}

		public virtual void OnChunk(int direction, long total, byte[] data, int offset, int count)
		{
			// Passes TextUtil.Y of the given slice to OnBlock in place of the full array.
			OnBlock(direction, total, TextUtil.Y(data, offset, count));
		}

		public virtual void OnBlock(int direction, long total, byte[] data)	{}

		public virtual void OnProgress(int percent) {}

		protected internal static byte[] SpaceBytes = TextUtil.kH(" ");
		protected internal static byte[] DashBytes = TextUtil.kH("-");
	}

	#endregion
}
