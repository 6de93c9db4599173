using System;

namespace Asn1Codec
{
	/// <summary>
	/// One HTTP/2 stream of an Http2Connection (the request in progress). It sends the request HEADERS (with
	/// CONTINUATION frames when the header block is larger than a frame) and the request DATA frames within
	/// the flow-control windows, and takes the frames received on the connection: the response header blocks
	/// and data go to the transport through Http2Connection.WriteEvent (1 headers, 2 data, 3 end of stream,
	/// 4 error, 5 GOAWAY); SETTINGS and PING are acknowledged, WINDOW_UPDATE opens the send windows, received
	/// data is credited back with WINDOW_UPDATE, pushed streams are refused, RST_STREAM and GOAWAY end the
	/// stream with an error.
	/// </summary>
	internal sealed class StreamContext
	{
		/// <summary>Header fields (HeaderField) of the request, encoded by HeadersFrame.</summary>
		public ObjectList bgd = new ObjectList();

		private Http2Connection connection;
		private int streamId = 0;
		private bool closed = false;
		private bool finished = false;
		private int sendWindow;
		private int receiveWindow;
		private ByteBuffer pending = new ByteBuffer();
		private bool pendingEnd = false;
		private bool requestEnded = false;
		private ByteBuffer input = new ByteBuffer();

		// HEADERS or PUSH_PROMISE frame whose header block continues in CONTINUATION frames
		private ByteBuffer headerBlock = null;
		private int headerBlockType = 0;
		private int headerBlockFlags = 0;
		private int headerBlockStream = 0;

		internal StreamContext(Http2Connection owner)
		{
			connection = owner;
			sendWindow = owner.GetInitialWindowSize();
			receiveWindow = owner.GetConnectionWindow();
		}

		/// <summary>The connection while the stream is open; null once it is closed.</summary>
		public Http2Connection V()
		{
			return closed ? null : connection;
		}

		/// <summary>Sets the stream identifier.</summary>
		public void e(int id)
		{
			streamId = id;
		}

		/// <summary>Opens the stream: sends the request header fields (endStream: the request has no body).</summary>
		public void e(ObjectList headers, bool endStream)
		{
			bgd = headers;
			HeadersFrame frame = new HeadersFrame(this);
			frame.SetEndHeaders();
			if (endStream)
			{
				frame.SetEndStream();
			}
			frame.SetStreamId(streamId);
			byte[] bytes = frame.Serialize();
			int max = connection.GetMaxFrameSize();
			int length = bytes.Length - 9;
			if (length <= max)
			{
				connection.SendFrame(bytes);
			}
			else
			{
				int flags = bytes[4] & ~4;
				SendFrame(1, flags, bytes, 9, max);
				int offset = max;
				while (offset < length)
				{
					int count = Math.Min(max, length - offset);
					SendFrame(9, offset + count >= length ? 4 : 0, bytes, 9 + offset, count);
					offset += count;
				}
			}
			requestEnded = endStream;
			Log("Send HTTP/2 Frame type is HeadersFrame(1), stream " + streamId + ".");
		}

		/// <summary>Request body data; sent as the send windows allow (the rest when they open).</summary>
		public void C(byte[] buffer, int index, int count, bool endStream)
		{
			if (count > 0)
			{
				pending.Append(buffer, index, count);
			}
			if (endStream)
			{
				pendingEnd = true;
			}
			p();
		}

		/// <summary>Sends the request data waiting for the flow-control windows.</summary>
		public void p()
		{
			if (closed || requestEnded)
			{
				return;
			}
			while (pending.GetLength() > 0)
			{
				int count = Math.Min(pending.GetLength(), Math.Min(sendWindow, Math.Min(connection.ReceiveLimit, connection.GetMaxFrameSize())));
				if (count <= 0)
				{
					return;
				}
				bool last = pendingEnd && count == pending.GetLength();
				SendData(pending.Slice(0, count), last);
				pending.N(0, count);
				sendWindow -= count;
				connection.ReceiveLimit -= count;
				if (last)
				{
					requestEnded = true;
					return;
				}
			}
			if (pendingEnd)
			{
				SendData(SecurityProviderBase.EmptyBytes, true);
				requestEnded = true;
			}
		}

		/// <summary>The stream timed out: it is reset (CANCEL) and fails with a timeout.</summary>
		public void b()
		{
			if (closed || finished)
			{
				return;
			}
			SendReset(streamId, 8);
			Fail(new ErrorCodeException(201, "Timeout."));
			closed = true;
		}

		/// <summary>
		/// Frames received on the connection (from buffer[index] on); connectionEnded is true when the
		/// connection has closed and no more frames will come.
		/// </summary>
		public void p(byte[] buffer, int index, bool connectionEnded)
		{
			if (buffer != null && buffer.Length > index)
			{
				input.Append(buffer, index, buffer.Length - index);
			}
			while (input.GetLength() >= 9)
			{
				int length = (input.ByteAt(0) << 16) | (input.ByteAt(1) << 8) | input.ByteAt(2);
				if (input.GetLength() < length + 9)
				{
					break;
				}
				byte[] frame = input.Slice(0, length + 9);
				input.N(0, length + 9);
				HandleFrame(frame);
			}
			if (connectionEnded && !finished)
			{
				Fail(new ErrorCodeException(1120, "Connection dropped by remote host before the HTTP/2 response was complete."));
			}
			if (finished)
			{
				closed = true;
			}
		}

		// ----------------------------------------------------------------------------------------------

		private void HandleFrame(byte[] frame)
		{
			int type = frame[3];
			int flags = frame[4];
			int id = ((frame[5] & 0x7F) << 24) | (frame[6] << 16) | (frame[7] << 8) | frame[8];
			if (connection.GetTransportStatus() >= 3)
			{
				Log("Receive HTTP/2 Frame type " + type + ", flags " + flags + ", stream " + id + ", length " + (frame.Length - 9) + ".");
			}
			if (headerBlock != null && type != 9)
			{
				throw new ErrorCodeException(1, "PROTOCOL_ERROR: CONTINUATION frame expected.");
			}
			switch (type)
			{
				case 0:
					ReceiveData(frame, id);
					break;
				case 1:
				case 5:
					if ((flags & 4) == 4)
					{
						ReceiveHeaderBlock(frame, type, id);
					}
					else
					{
						headerBlock = new ByteBuffer();
						headerBlock.Append(frame, 9, frame.Length - 9);
						headerBlockType = type;
						headerBlockFlags = flags;
						headerBlockStream = id;
					}
					break;
				case 9:
					if (headerBlock == null || id != headerBlockStream)
					{
						throw new ErrorCodeException(1, "PROTOCOL_ERROR: Unexpected CONTINUATION frame.");
					}
					headerBlock.Append(frame, 9, frame.Length - 9);
					if ((flags & 4) == 4)
					{
						byte[] combined = CombineHeaderBlock();
						headerBlock = null;
						ReceiveHeaderBlock(combined, headerBlockType, id);
					}
					break;
				case 3:
					RstStreamFrame reset = new RstStreamFrame();
					reset.Deserialize(frame);
					if (id == streamId && !finished)
					{
						Fail(new ErrorCodeException(151, "HTTP protocol error. The server reset the HTTP/2 stream (error code " + reset.GetErrorCode() + ")."));
					}
					break;
				case 4:
					ReceiveSettings(frame);
					break;
				case 6:
					PingFrame ping = new PingFrame();
					ping.Deserialize(frame);
					if (!ping.IsAck())
					{
						PingFrame answer = new PingFrame();
						answer.SetOpaqueData(ping.GetOpaqueData());
						answer.SetAck();
						connection.SendFrame(answer.Serialize());
					}
					break;
				case 7:
					GoAwayFrame goAway = new GoAwayFrame();
					goAway.Deserialize(frame);
					connection.WriteEvent(5, null);
					connection.WriteHeader("HTTP/2 GOAWAY received, last stream " + goAway.GetLastStreamId() + ", error code " + goAway.GetErrorCode() + ".", "Info");
					if (streamId > goAway.GetLastStreamId() && !finished)
					{
						Fail(new ErrorCodeException(1120, "The server closed the HTTP/2 connection (GOAWAY, error code " + goAway.GetErrorCode() + ")."));
					}
					break;
				case 8:
					WindowUpdateFrame update = new WindowUpdateFrame();
					update.Deserialize(frame);
					int increment = update.GetWindowSizeIncrement() & 0x7FFFFFFF;
					if (id == 0)
					{
						connection.ReceiveLimit += increment;
					}
					else if (id == streamId)
					{
						sendWindow += increment;
					}
					p();
					break;
				default:
					break;
			}
		}

		private void ReceiveData(byte[] frame, int id)
		{
			DataFrame2 data = new DataFrame2();
			data.Deserialize(frame);
			int length = frame.Length - 9;
			connection.WindowCredit -= length;
			int target = connection.GetConnectionWindow();
			if (connection.WindowCredit < target / 2)
			{
				int increment = target - connection.WindowCredit;
				SendWindowUpdate(0, increment);
				connection.WindowCredit += increment;
			}
			if (id != streamId || finished)
			{
				return;
			}
			byte[] payload = data.GetPayload();
			if (payload != null && payload.Length > 0)
			{
				connection.WriteEvent(2, payload);
			}
			if (data.IsEndStream())
			{
				EndOfStream();
				return;
			}
			receiveWindow -= length;
			if (receiveWindow < target / 2)
			{
				int increment = target - receiveWindow;
				SendWindowUpdate(streamId, increment);
				receiveWindow += increment;
			}
		}

		private void ReceiveHeaderBlock(byte[] frame, int type, int id)
		{
			if (type == 5)
			{
				// a pushed stream: decoded to keep the header table in step, then refused
				PushPromiseFrame promise = new PushPromiseFrame(this);
				promise.Deserialize(frame);
				int offset = 9 + (((frame[4] & 8) == 8) ? 1 : 0);
				int promised = ((frame[offset] & 0x7F) << 24) | (frame[offset + 1] << 16) | (frame[offset + 2] << 8) | frame[offset + 3];
				SendReset(promised, 7);
				return;
			}
			HeadersFrame headers = new HeadersFrame(this);
			headers.Deserialize(frame);
			if (id != streamId || finished)
			{
				return;
			}
			connection.WriteEvent(1, headers.GetHeaders());
			if (headers.IsEndStream())
			{
				EndOfStream();
			}
		}

		/// <summary>The HEADERS (or PUSH_PROMISE) frame with its CONTINUATION fragments joined and its padding removed.</summary>
		private byte[] CombineHeaderBlock()
		{
			byte[] payload = headerBlock.ToArray();
			int start = 0;
			int end = payload.Length;
			int flags = headerBlockFlags | 4;
			if ((headerBlockFlags & 8) == 8)
			{
				start = 1;
				int first = payload[0];
				end = payload.Length - first;
				flags &= ~8;
			}
			PacketBuffer buf = new PacketBuffer();
			buf.WriteInt24(end - start);
			buf.WriteByte((byte)headerBlockType);
			buf.WriteByte((byte)flags);
			buf.WriteInt32(headerBlockStream);
			buf.WriteSegment(payload, start, end - start);
			return buf.ToArray();
		}

		private void ReceiveSettings(byte[] frame)
		{
			SettingsFrame settings = new SettingsFrame();
			settings.Deserialize(frame);
			if (settings.IsAck())
			{
				return;
			}
			if (settings.GetInitialWindowSize() >= 0)
			{
				sendWindow += settings.GetInitialWindowSize() - connection.GetInitialWindowSize();
				connection.SetInitialWindowSize(settings.GetInitialWindowSize());
			}
			if (settings.GetMaxFrameSize() > 0)
			{
				connection.SetMaxFrameSize(settings.GetMaxFrameSize());
			}
			if (settings.GetMaxConcurrentStreams() >= 0)
			{
				connection.SetMaxConcurrentStreams(settings.GetMaxConcurrentStreams());
			}
			SettingsFrame ack = new SettingsFrame();
			ack.SetAck();
			connection.SendFrame(ack.Serialize());
			p();
		}

		private void EndOfStream()
		{
			finished = true;
			connection.WriteEvent(3, null);
		}

		private void Fail(ErrorCodeException error)
		{
			finished = true;
			connection.WriteEvent(4, error);
		}

		private void SendData(byte[] data, bool endStream)
		{
			DataFrame2 frame = new DataFrame2();
			frame.SetData(data, 0, data.Length);
			frame.SetStreamId(streamId);
			if (endStream)
			{
				frame.SetEndStream();
			}
			connection.SendFrame(frame.Serialize());
		}

		private void SendWindowUpdate(int id, int increment)
		{
			if (increment <= 0)
			{
				return;
			}
			WindowUpdateFrame frame = new WindowUpdateFrame();
			frame.SetWindowSizeIncrement(increment);
			frame.SetStreamId(id);
			connection.SendFrame(frame.Serialize());
		}

		private void SendReset(int id, int errorCode)
		{
			RstStreamFrame frame = new RstStreamFrame();
			frame.SetErrorCode(errorCode);
			frame.SetStreamId(id);
			connection.SendFrame(frame.Serialize());
		}

		private void SendFrame(int type, int flags, byte[] data, int offset, int count)
		{
			Http2Frame frame = new Http2Frame();
			frame.SetFrameType(type);
			frame.SetFlags(flags);
			frame.SetStreamId(streamId);
			frame.SetPayload(TextUtil.Y(data, offset, count));
			connection.SendFrame(frame.Serialize());
		}

		private void Log(string message)
		{
			connection.Log(message, "HTTP2");
		}
	}
}
