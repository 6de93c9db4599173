using System;
using System.Net.Sockets;
using System.Threading;

namespace Asn1Codec {
internal abstract class BufferedSocketChannel : SecurityProviderBase, IByteStream {
	int connectMode;
	bool isQueued;
	protected ConnectionHandler handler = null;
	protected System.Net.Sockets.Socket pendingSocket = null;
	protected System.Net.Sockets.Socket socket = null;
	protected bool writeBlocked = false;
	protected bool blockingMode = true;
	protected int sendChannel = 0;
	protected bool autoProcess = true;
	protected byte[] receiveBuffer = null;
	protected byte[] spareBuffer = null;
	protected int readStart = 0;
	protected int readCursor = 0;
	protected int writeEnd = 0;
	protected int connectionState = 0;
	protected bool hasReceived = false;
	protected bool isPaused = false;
	protected Thread workerThread = null;
	protected ErrorCodeException lastError = null;
	protected bool closeRequested = false;
	protected bool closePending = false;
	protected bool flushRequested = false;
	protected bool isEnabled = true;
	bool isAuthenticated = false;
	bool isCompressed = false;
	bool isMasked = false;
	int maxChunkSize = 2048;
	int maxReadRate = 0;
	int lastLineTerminator = -1;
	protected long bytesSinceMark = 0;
	protected long totalBytes = 0;
	long idleTimeout = 0;
	long rateStartTime = 0;
	protected long rateMarkTime = 0;
	bool isProcessing = false;
	byte[] delimiter = SecurityProviderBase.EmptyBytes;
	bool isPersistent = false;
	bool isSuspended = false;
	protected bool isPartialPending = false;
	protected bool isFlushing = false;
	protected IRequestHandle activeFilter = null;
	protected byte[] filterBuffer = null;
	System.Collections.Hashtable savedHeaders = null;
	public BufferedSocketChannel(ConnectionHandler owner, System.Net.Sockets.Socket sock, System.Object syncRoot) : base(syncRoot)
	{
		handler = owner;
		socket = sock;
		receiveBuffer = new byte[65537];
	}
	public override void ReleaseResources(bool disposing) {
		handler = null;
		socket = null;
		base.ReleaseResources(disposing);
	}
	public void ReplaceSocket(object newSocket) {
		SetFlags(false, false);
		pendingSocket = null;
		socket = (Socket) newSocket;
	}
	public object GetActiveSocket() {
		return pendingSocket;
	}
	public void SetAutoProcess(bool enabled) {
		lock(SyncRoot) {
			autoProcess = enabled;
			if (enabled) {
				Flush2();
			}
		}
	}
	public bool IsAuthenticated() {
		return isAuthenticated;
	}
	public void SetAuthenticated(bool value) {
		isAuthenticated = value;
	}
	public bool IsCompressed() {
		return isCompressed;
	}
	public void SetCompressed(bool value) {
		isCompressed = value;
	}
	public bool IsMasked() {
		return isMasked;
	}
	public void SetMasked(bool enabled) {
		lock(SyncRoot) {
			isMasked = enabled;
			if (autoProcess) {
				Flush2();
			}
		}
	}
	public byte[] GetDelimiter() { lock(SyncRoot) {
		return this.delimiter;
	} }
	public void SetDelimiter(byte[] value) {
		lock(SyncRoot) {
			this.delimiter = value;
			if (autoProcess) {
				Flush2();
			}
		}
	}
	public int GetMaxChunkSize() { lock(SyncRoot) {
		return maxChunkSize;
	} }
	public void SetMaxChunkSize(int size) {
		lock(SyncRoot) {
			bool grow = size >= receiveBuffer.Length;
			if (grow) {
				int pending = WrapIndex(writeEnd, -readStart);
				int cursor = WrapIndex(readCursor, -readStart);
				byte[] grown = new byte[size + 1];
				CopyFromBuffer(grown, pending);
				receiveBuffer = grown;
				readStart = 0;
				readCursor = cursor;
				writeEnd = pending;
			}
			maxChunkSize = size;
			grow = autoProcess;
			if (grow) {
				Flush2();
			}
		}
	}
	public int GetMaxReadRate() { lock(SyncRoot) {
		return maxReadRate;
	} }
	public void SetMaxReadRate(int rate) {
		lock(SyncRoot) {
			maxReadRate = rate;
			if (autoProcess) {
				Flush2();
			}
		}
	}
	public bool IsCloseRequested() {
		return closeRequested;
	}
	public void RequestClose(bool value) {
		closePending = false;
		closeRequested = value;
	}
	public bool IsFlushRequested() {
		return flushRequested;
	}
	public void SetFlushRequested(bool value) {
		flushRequested = value;
	}
	public int GetSendChannel() {
		return sendChannel;
	}
	public bool IsQueuedFlag() {
		return isQueued;
	}
	public void SetQueued(bool value) {
		isQueued = value;
	}
	public long GetIdleTimeout() {
		return idleTimeout;
	}
	public void SetIdleTimeout(long value) {
		idleTimeout = value;
	}
	public bool IsEnabled() {
		return isEnabled;
	}
	public void SetEnabled(bool value) {
		isEnabled = value;
	}

	public System.Collections.Hashtable GetSavedHeaders()
	{
		if (activeFilter != null) savedHeaders = activeFilter.GetConnectionInfo();
		return savedHeaders;
	}
	public void Flush2() {
		ProcessReceived(true);
	}
	public void SetFlags(bool connect, bool wait) {
		bool dropped;
		if (connect) {
			connectMode = wait ? 0 : 1;
			writeBlocked = false;
			try {
				BeginTransport();
				if (connectMode == 0) {
					while (!IsRunning()) {
						dropped = pendingSocket == null;
						if (dropped) {
							throw new ErrorCodeException(1120, "Connection dropped by remote host.");
						}
						handler.W();
					}
				}
			}
			catch (ErrorCodeException error) {
				dropped = connectionState == 2 && HasPendingState();
				IsWindowsPlatform();
				if (dropped) {
					OnClosed(lastError);
				}
				throw error;
			}
		}
		else {
			dropped = pendingSocket == null;
			if (dropped) {
				return;
			}
			IsWindowsPlatform();
			OnClosed(lastError);
		}
	}
	public void Send(byte[] data) {
		Append(data, 0, data.Length);
	}
	public void Append(byte[] data, int offset, int count) {
		lock (SyncRoot) {
			if (pendingSocket == null) {
				throw new ErrorCodeException(1117, "Action impossible while not connected.");
			}
		}
		WriteInternal(data, offset, count, 1, blockingMode);
	}
	public void WriteBlock(byte[] data, int offset, int count, int channel) {
		WriteInternal(data, offset, count, channel, true);
	}
	public void WriteInternal(byte[] data, int offset, int count, int channel, bool blocking) {
		bool proceed;
		lock(SyncRoot) {
			proceed = writeBlocked || blocking;
			if (!proceed) {
				GetLastError();
				throw new ErrorCodeException(135, "Operation would block.");
			}
			writeBlocked = false;
		}
		handler.m(0, data, offset, count);
		proceed = activeFilter != null;
		if (proceed) {
			activeFilter.SendData(data, offset, count, channel);
			return;
		}
		SendRaw(data, offset, count, channel, blocking);
	}
	protected void CopyFromBuffer(byte[] target, int count) {
		bool wrapped = writeEnd <= readStart;
		if (!wrapped) {
			System.Array.Copy(receiveBuffer, readStart, target, 0, count);
			return;
		}
		wrapped = readStart + count > receiveBuffer.Length;
		if (!wrapped) {
			System.Array.Copy(receiveBuffer, readStart, target, 0, count);
			return;
		}
		System.Array.Copy(receiveBuffer, readStart, target, 0, receiveBuffer.Length - readStart);
		int rest;
		rest = count - (receiveBuffer.Length - readStart);
		System.Array.Copy(receiveBuffer, 0, target, receiveBuffer.Length - readStart, rest);
	}
	protected byte[] ReadUntilDelimiter(byte[] pattern, ref bool found) {
		int next = readCursor;
		int step = 0;
		int patternLength = pattern.Length;
		byte[] result;
		int matched;
		result = null;
		int limit = GetMaxChunkSize();
		int pos;
		bool flag = GetMaxReadRate() <= 0;
		if (!flag) {
			limit = System.Math.Min(GetMaxReadRate(), limit);
		}
		while ((next = FindPattern(readCursor, step, patternLength)) != -1) {
			readCursor = next;
			flag = limit > 0 && WrapIndex(readCursor, -readStart) == limit;
			if (flag) {
				flag = spareBuffer != null;
				if (flag) {
					result = spareBuffer;
					handler.agb = limit;
				}
				else {
					result = new byte[limit];
				}
				CopyFromBuffer(result, limit);
				break;
			}
			pos = readCursor;
			for (matched = 0; matched < patternLength && receiveBuffer[pos] == pattern[matched]; matched++) {
				pos = WrapIndex(pos, 1);
			}
			flag = matched == patternLength;
			if (flag) {
				matched = WrapIndex(pos, -readStart) - patternLength;
				flag = spareBuffer != null;
				if (flag) {
					result = spareBuffer;
					handler.agb = matched;
				}
				else {
					result = new byte[matched];
				}
				CopyFromBuffer(result, matched);
				readCursor = pos;
				found = true;
				break;
			}
			step = 1;
		}
		return result;
	}
	protected int FindPattern(int start, int offset, int length) {
		int pos = WrapIndex(start, offset);
		return WrapIndex(writeEnd, -pos) >= length ? pos : -1;
	}
	protected int WrapIndex(int index, int offset) {
		int pos = index + offset;
		bool flag = pos >= 0;
		if (!flag) {
			pos += receiveBuffer.Length;
		}
		else {
			flag = pos < receiveBuffer.Length;
			if (!flag) {
				pos -= receiveBuffer.Length;
			}
		}
		return pos;
	}
	protected byte[] ReadLine() {
		int next = readCursor;
		int step = 0;
		byte[] result = null;
		int current;
		while ((next = FindPattern(readCursor, step, 1)) != -1) {
			readCursor = next;
			current = receiveBuffer[readCursor];
			bool flag = current != 10 && current != 13;
			if (!flag) {
				readCursor = WrapIndex(readCursor, 1);
				int length = WrapIndex(readCursor, -readStart) - 1;
				flag = spareBuffer != null;
				if (!flag) {
					result = new byte[length];
				}
				else {
					result = spareBuffer;
					handler.agb = length;
				}
				CopyFromBuffer(result, length);
				lastLineTerminator = current;
				break;
			}
			step = 1;
		}
		return result;
	}
	protected byte[] IsRunningOnMono() {
		byte[] result;
		int limit = GetMaxChunkSize();
		int length;
		bool flag = GetMaxReadRate() <= 0;
		if (!flag) {
			limit = System.Math.Min(GetMaxReadRate(), limit);
		}
		flag = WrapIndex(writeEnd, -readStart) < limit;
		if (!flag) {
			flag = spareBuffer != null;
			if (!flag) {
				result = new byte[limit];
			}
			else {
				result = spareBuffer;
				handler.agb = limit;
			}
			CopyFromBuffer(result, limit);
			readCursor = WrapIndex(readStart, limit);
			return result;
		}
		flag = !(delimiter.Length == 0);
		if (!flag) {
			length = WrapIndex(writeEnd, -readStart);
			flag = spareBuffer != null;
			if (!flag) {
				result = new byte[length];
			}
			else {
				result = spareBuffer;
				handler.agb = length;
			}
			CopyFromBuffer(result, length);
			readCursor = writeEnd;
			return result;
		}
		return null;
	}
	protected int GetFreeSpace() {
		int free;
		bool flag = writeEnd < readStart;
		if (!flag) {
			free = receiveBuffer.Length - writeEnd;
			flag = readStart != 0;
			if (!flag) {
				free--;
			}
		}
		else {
			free = readStart - writeEnd - 1;
		}
		return free;
	}
	protected bool HasPendingState() {
		return !(readStart == writeEnd);
	}
	protected bool IsRunning() {
		lock (SyncRoot) {
			return connectionState == 1;
		}
	}
	protected void IsWindowsPlatform() {
		lock(SyncRoot) {
			bool flag = activeFilter != null;
			if (flag) {
				flag = connectionState == 0 || connectionState == 2;
				if (!flag) {
					activeFilter.Close();
				}
				savedHeaders = activeFilter.GetConnectionInfo();
				activeFilter = null;
				filterBuffer = null;
				isFlushing = isPartialPending = false;
			}
			ResetState();
		}
	}
	protected void FinishClose() {
		bool flag = !(connectMode == 0);
		if (!flag) {
			NetworkHelper.PulseMonitor(SyncRoot);
		}
		handler.o(0);
		OnError((ErrorCodeException) null);
		flag = pendingSocket != null;
		if (flag) {
			OnDisconnected();
		}
	}
	protected void Fail(ErrorCodeException error) {
		bool flag = !(connectMode == 0);
		if (!flag) {
			flag = ((SecurityProviderBase) handler).LastError == null;
			if (flag) {
				((SecurityProviderBase) handler).LastError = error;
			}
		}
		OnError(error);
		NetworkHelper.PulseMonitor(SyncRoot);
	}
	protected void WaitForIdle() {
		long rate = GetCurrentRate();
		bool flag = rate >= 0;
		if (!flag) {
			return;
		}
		while (rate > idleTimeout) {
			handler.W();
			rate = GetCurrentRate();
		}
	}
	protected void CommitWrite(int count) {
		try {
			bool flag = count <= 0;
			if (!flag) {
				totalBytes += count;
				flag = activeFilter != null;
				if (flag) {
					flag = isPartialPending;
					if (flag) {
						activeFilter.WriteApplicationData(receiveBuffer, readStart, count);
						isPartialPending = false;
					}
					else {
						activeFilter.WriteApplicationData(filterBuffer, 0, count);
					}
					count = 0;
				}
				flag = isFlushing;
				if (flag) {
					flag = filterBuffer != null;
					if (flag) {
						System.Array.Copy(filterBuffer, 0, receiveBuffer, writeEnd, count);
					}
					else {
						count = 0;
					}
					isFlushing = false;
					savedHeaders = null;
					activeFilter = null;
					filterBuffer = null;
				}
				flag = activeFilter == null;
				if (flag) {
					handler.m(1, receiveBuffer, writeEnd, count);
				}
				writeEnd = WrapIndex(writeEnd, count);
				hasReceived = true;
			}
			else {
				flag = connectionState == 0;
				if (!flag) connectionState = 2;
			}
			Flush2();
		}
		catch {
		}
	}
	void ProcessReceived(bool process) {
		bool flag = !process || connectionState != 0;
		if (!flag) {
			return;
		}
		flag = isProcessing || (((ClientBase) handler).MasterThread != null && Thread.CurrentThread != ((ClientBase) handler).MasterThread);
		if (flag) {
			NetworkHelper.PulseMonitor(SyncRoot);
			return;
		}
		isProcessing = true;
		try {
			System.Net.Sockets.Socket current;
			current = pendingSocket;
			while (current == pendingSocket) {
				int position;
				flag = lastLineTerminator != -1;
				if (flag) {
					flag = HasPendingState();
					if (!flag) {
						break;
					}
					flag = lastLineTerminator == 13 && receiveBuffer[readCursor] == 10;
					if (flag) {
						readCursor = position = FindPattern(readCursor, 1, 0);
						readStart = position;
					}
					lastLineTerminator = -1;
				}
				flag = autoProcess;
				if (!flag) {
					break;
				}
				flag = HasPendingState();
				if (flag) {
					byte[] chunk;
					flag = IsMasked();
					if (flag) {
						chunk = ReadLine();
						flag = chunk != null;
						if (flag) {
							readStart = readCursor;
							handler.o(chunk == spareBuffer ? handler.agb : chunk.Length);
							Fill(chunk, true);
							continue;
						}
					}
					flag = delimiter.Length != 0;
					if (flag) {
						bool found = false;
						chunk = ReadUntilDelimiter(delimiter, ref found);
						flag = chunk != null;
						if (flag) {
							readStart = readCursor;
							handler.o(chunk == spareBuffer ? handler.agb : chunk.Length);
							Fill(chunk, found);
							continue;
						}
					}
					chunk = IsRunningOnMono();
					flag = chunk != null;
					if (flag) {
						readStart = readCursor;
						handler.o(chunk == spareBuffer ? handler.agb : chunk.Length);
						Fill(chunk, false);
						continue;
					}
				}
				flag = process && connectionState == 2;
				if (flag) {
					readCursor = position = writeEnd;
					readStart = position;
				}
				break;
			}
		}
		finally {
			isProcessing = false;
			flag = !(closeRequested && closePending) || HasPendingState();
			if (!flag) {
				closePending = false;
				SetFlags(false, false);
			}
		}
		flag = !(process && connectionState == 2) || HasPendingState();
		if (!flag) {
			IsWindowsPlatform();
			OnClosed(lastError);
			lastError = null;
		}
		flag = !process || !(connectionState == 1);
		if (!flag) {
			Release();
		}
	}
	long GetCurrentRate() {
		long now;
		lock (SyncRoot) {
			now = ArrayCopier.c();
			bool flag = now - rateMarkTime <= 60000L;
			if (!flag) {
				rateMarkTime = rateStartTime = now;
				bytesSinceMark = 0L;
			}
			flag = idleTimeout <= 0;
			if (flag) return -1L;
			flag = (now - rateStartTime <= 0);
			if (flag) return 0L;
			flag = (bytesSinceMark < 0);
			if (flag) bytesSinceMark = 0L;
			return (long) (bytesSinceMark / ((now - rateStartTime) / 1000.0));
		}
	}
	protected virtual bool CanRead() {
		throw new System.NotSupportedException();
	}
	protected virtual void BeginTransport() {
		throw new System.NotSupportedException();
	}
	protected virtual void ResetState() {
		throw new System.NotSupportedException();
	}
	public virtual void Release() {
		throw new System.NotSupportedException();
	}
	public virtual void SendRaw(byte[] data, int offset, int count, int channel, bool blocking) {
		throw new System.NotSupportedException();
	}
	public virtual void OnError(ErrorCodeException error) {
		handler.Lr(error);
	}
	public virtual void OnClosed(ErrorCodeException error) {
		if (handler != null) handler.Ly(error);
	}
	public virtual void Fill(byte[] data, bool complete) {
		handler.O(data, complete);
	}
	public virtual void ReportError(ErrorCodeException error) {
		handler.LV(error);
	}
	public virtual void OnDisconnected() {
		handler.Ga();
	}
	public virtual void GetLastError() {
		handler.Gm();
	}
	public virtual void Insert(int channel, byte[] data) {
		handler.S(channel, data);
	}
	public int ReadBytes(byte[] data, int offset, int count) {
		int copied;
		copied = System.Math.Min(count, GetFreeSpace());
		System.Array.Copy(data, offset, receiveBuffer, writeEnd, copied);
		handler.m(1, data, offset, copied);
		writeEnd = WrapIndex(writeEnd, copied);
		Flush2();
		return copied;
	}
	public void WriteBytes(byte[] data, int offset, int count, int channel, int nextChannel) {
		SendRaw(data, offset, count, channel, true);
		sendChannel = nextChannel;
	}
	public void WriteBuffer(byte[] data) {
		Insert(sendChannel, data);
	}
	public void SetError(ErrorCodeException error) {
	}
	public void Flush() {
	}
	public void StopFiltering(bool closing) {
		bool flag;
		lock(SyncRoot) {
			isFlushing = true;
			isPartialPending = false;
			flag = activeFilter != null;
			if (flag) {
				savedHeaders = activeFilter.GetConnectionInfo();
				activeFilter = null;
			}
			NetworkHelper.PulseMonitor(SyncRoot);
		}
		flag = closing && isPersistent;
		if (flag) connectionState = 2;
	}
	public void WaitForEvents() {
		handler.W();
	}
	public IRequestHandle GetOwner() {
		return activeFilter;
	}
	public void SetPersistent(bool value) {
		isPersistent = value;
	}
	public bool IsPersistent() {
		return isPersistent;
	}
	public void SetSuspended(bool value) {
		isSuspended = value;
	}
	public bool IsSuspended() {
		return isSuspended;
	}
	public void StartFiltering(IRequestHandle filter) {
		pendingSocket.Blocking = true;
		filterBuffer = new byte[20480];
		isPartialPending = !hasReceived;
		isFlushing = false;
		activeFilter = filter;
		activeFilter.BeginHandshake(this);
		if (hasReceived) {
			isProcessing = false;
			Release();
		}
	}
	public void Reset() {
		bool flag;
		lock(SyncRoot) {
			flag = activeFilter != null;
			if (flag) {
				flag = isSuspended;
				if (flag) {
					activeFilter.Close();
				}
				else {
					savedHeaders = activeFilter.GetConnectionInfo();
					activeFilter = null;
					isFlushing = true;
					isPartialPending = false;
				}
			}
			while (activeFilter != null) {
				handler.W();
			}
		}
		flag = pendingSocket != null;
		if (flag) pendingSocket.Blocking = blockingMode;
	}
	public bool Saved() {
		return hasReceived;
	}
	public void SetReceiving(bool value) {
		hasReceived = value;
	}
}
}
