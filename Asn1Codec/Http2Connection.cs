using System;
using Asn1Codec;

namespace Asn1Codec {
	/// <summary>
	/// HTTP/2 connection state.
	/// </summary>
	internal sealed class Http2Connection {
		// Transport connection
		private ITransport transport = null;

		// HPACK header tables
		private HeaderTable decodeTable = new HeaderTable();
		private HeaderTable encodeTable = new HeaderTable();

		// Streams are identified with an unsigned 31-bit integer, initial value is 1.
		private StreamContext stream = null;
		private bool prefaceSent = false;
		private int nextStreamId = 1;

		// HEADER_TABLE_SIZE
		private int headerTableSize = 4096;
		private int streamLimit = 0;

		// MAX_CONCURRENT_STREAMS
		private int maxConcurrentStreams = 100;

		// Connection flow control window
		private int connectionWindow = 2097152;

		// INITIAL_WINDOW_SIZE
		private int initialWindowSize = 65535;

		// MAX_FRAME_SIZE
		private int maxFrameSize = 16384;

		private int pendingLimit = 32768;

		public int WindowCredit = 65535;
		public int ReceiveLimit = 65535;

		/// <summary>
		/// Header table used when decoding
		/// </summary>
		public HeaderTable GetDecodeTable()
		{
			return decodeTable;
		}

		/// <summary>
		/// Header table used when encoding
		/// </summary>
		public HeaderTable GetEncodeTable()
		{
			return encodeTable;
		}

		/// <summary>
		/// Size of the header compression table
		/// </summary>
		public int GetHeaderTableSize()
		{
			return headerTableSize;
		}

		public int GetStreamLimit()
		{
			return streamLimit;
		}

		public void SetHeaderTableSize(int len)
		{
			headerTableSize = len;
		}

		public void SetStreamLimit(int dt)
		{
			streamLimit = dt;
		}

		public void SetMaxFrameSize(int len)
		{
			this.maxFrameSize = len;
		}

		/// <summary>
		/// Connection flow control window.
		/// </summary>
		public int GetConnectionWindow()
		{	
			return connectionWindow;
		}

		public int GetInitialWindowSize()
		{	
			return initialWindowSize;
		}

		public int GetMaxFrameSize()
		{	
			return maxFrameSize;
		}

		public int GetTransportStatus()
		{
			return transport.rA();
		}

		public void SetConnectionWindow(int len)
		{
			this.connectionWindow = len;
		}

		public void SetInitialWindowSize(int len)
		{
			this.initialWindowSize = len;
		}

		public void SetPendingLimit(int len)
		{
			this.pendingLimit = len;
		}

		public void SetMaxConcurrentStreams(int len)
		{
			this.maxConcurrentStreams = len;
		}

		private string label = "";

		public string GetLabel()
		{
			return label;
		}

		public void SetLabel(string value)
		{
			label = value;
		}

		/// <summary>
		/// Idle timeout
		/// </summary>
		private int timeout = 0;

		public int GetTimeout()
		{
			return timeout;
		}

		public void SetTimeout(int value)
		{
			timeout = value;
		}

		/// <summary>
		/// True once the connection preface has been sent
		/// </summary>
		public bool IsReady()
		{
			return prefaceSent;
		}

		private long deadline = 0;

		internal Http2Connection(ITransport prnTC)
		{
			transport = prnTC;

			Reset();
		}

		public void Detach()
		{
			transport = null;
		}

		/// <summary>
		/// Reset H2 Session
		/// </summary>
		public void Reset()
		{
			stream = null;
			decodeTable.Reset();
			encodeTable.Reset();
			headerTableSize = 4096;
			streamLimit = 0;
			maxConcurrentStreams = 100;
			initialWindowSize = 65535;
			pendingLimit = 32768;
			prefaceSent = false;
			nextStreamId = 1;
			WindowCredit = 65535;
			return;
		}

		/// <summary>
		/// Send HTTP/2 Connection Preface and Settings Frame
		/// </summary>
		public void SendPreface()
		{
			transport.I("PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n");

			SettingsFrame settingsF = new SettingsFrame();
			settingsF.SetMaxConcurrentStreams(maxConcurrentStreams);
			settingsF.SetInitialWindowSize(connectionWindow);
			SendFrame(settingsF.Serialize());
			Log("Send HTTP/2 Frame type is SettingsFrame(" + settingsF.GetFrameType() + ").", "HTTP2");

			// Send update connection window frame to server
			WindowUpdateFrame wndupdateF = new WindowUpdateFrame();
			wndupdateF.SetWindowSizeIncrement(connectionWindow);
			SendFrame(wndupdateF.Serialize());
			Log("Send HTTP/2 Frame type is WindowUpdateFrame(" + wndupdateF.GetFrameType() + ").", "HTTP2");
			this.WindowCredit += connectionWindow;

			// The connection preface has been sent
			prefaceSent = true;
		}

		/// <summary>
		/// Client initializes request using a HEADERS frame.
		/// </summary>
		public void OpenStream(ObjectList hdrs, bool endStream)
		{
			stream = new StreamContext(this);
			stream.e(nextStreamId);
			stream.e(hdrs, endStream);

			// Client-initiated streams have odd-numbered stream identifiers; streams initiated by the server have an even-numbered identifier.
			nextStreamId += 2;
		}

		/// <summary>
		/// Client initializes request data using DATA frame.
		/// </summary>
		public void ReceiveData(byte[] buffer, int index, int count, bool endStream)
		{
			if (stream != null && stream.V() != null)
			{
				stream.C(buffer, index, count, endStream);
			}
		}

		/// <summary>
		/// Check session timeout
		/// </summary>
		public void CheckTimeouts()
		{
			if (timeout <= 0)
				return;

			if (stream != null && ArrayCopier.c() > deadline)
				stream.b();
		}

		public void FlushStream()
		{
			// Check the stream is not yet closed
			if (stream != null && stream.V() != null)
				stream.p();
		}

		public void ResetState()
		{
			Reset();
		}

		public void CloseTransport()
		{
			transport.b();
		}

		public void HandleData(byte[] buffer, int index, bool endStream)
		{
			// Update timestamp
			if (timeout > 0)
				deadline = ArrayCopier.c() + timeout * 1000;
			
			if (stream != null && stream.V() != null)
				stream.p(buffer, index, endStream);
		}

		/// <summary>
		/// Send HTTP/2 Frame
		/// </summary>
		public void SendFrame(byte[] buffer)
		{
			// Update timestamp
			if (timeout > 0)
				deadline = ArrayCopier.c() + timeout * 1000;
			this.WriteBytes(buffer, 0, buffer.Length, 1);
		}

		/// <summary>
		/// Write data to the transport.
		/// </summary>
		public void WriteBytes(byte[] buffer, int index, int count, int frameType)
		{
			// Update timestamp
			if (timeout > 0)
				deadline = ArrayCopier.c() + timeout * 1000;
			transport.v(buffer, index, count, frameType);
		}

		public void WriteEvent(int logLevel, Object message)
		{
			transport.X(logLevel, message);
		}

		public void WriteHeader(string intraStatusCode, string intraMessage)
		{
			transport.oo(intraStatusCode, intraMessage);
		}

		public void Log(string intraStatusCode, string intraMessage)
		{
			transport.oS(intraStatusCode, intraMessage);
		}
	}
}
