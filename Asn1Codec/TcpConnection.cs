/*
 * Wraps a TCP socket for a buffered channel. Setters store the remote and local host, port and
 * socket options, and they refuse endpoint changes while pendingSocket exists. Host names are
 * resolved on the thread pool while the caller waits under SyncRoot. BeginTransport picks or
 * creates the socket and queues DoBlockingConnectWrapper, which binds, connects and calls
 * OnConnected; OnConnected pushes the stored options through ApplyOptions and starts data flow.
 * Release starts asynchronous reads that AsyncReceive commits, SendRaw writes outgoing data and
 * hands would-block cases to DoBlockingSendWrapper, and ResetState shuts the socket down. Most
 * shared fields are touched under SyncRoot, and each pool callback first checks the socket or
 * query token it was queued with.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Asn1Codec
{
    /*
     * Provides TCP.
     */
    internal sealed class TcpConnection : BufferedSocketChannel, IPropertyAccessor
    {
        /// <summary>
        /// Token for the current remote lookup. RemoteHostDoThreadResolve acts only when it is
        /// handed this same object, so a lookup that finishes after the token is cleared or
        /// replaced changes nothing.
        /// </summary>
        private object DnsQuery = null;

        /// <summary>
        /// Resolved remote address. While it is null, BeginTransport throws error 102.
        /// </summary>
        private IPAddress remote = null;
        /// <summary>
        /// Token for the current local lookup, checked by LocalHostDoThreadResolve in the same way
        /// as DnsQuery.
        /// </summary>
        private object LocalHostDnsQuery = null;

        /// <summary>
        /// Address passed to Bind before connecting. It stays null until SetLocalHost resolves one,
        /// and BeginTransport fills in the wildcard of the active family when it is still null.
        /// </summary>
        private IPAddress bindAddr = null;

        private string _remoteHost = "";
        private int _remotePort = 0;
        private bool _useipv6 = false;
        /// <summary>
        /// _iPVersion 0 means IPv4 and 1 means IPv6. With 2 the family follows whatever address
        /// RemoteHost resolves to, and _useipv6 is rewritten to match.
        /// </summary>
        private int _iPVersion = 0;
        private string _localHost = "";
        private int _localPort = 0;
        /// <summary>
        /// The receive default is 64 KiB when the OS major version is below 6 and 1 MiB otherwise;
        /// the send default is 64 KiB or 256 KiB by the same test. ApplyOptions only requests sizes
        /// above 2048 from the socket.
        /// </summary>
        private int _recvBufferSize = EnvironmentInfo.GetOsMajorVersion() < 6 ? 65536 : 1024 * 1024;
        private int _sendBufferSize = EnvironmentInfo.GetOsMajorVersion() < 6 ? 65536 : 256 * 1024;
        /// <summary>
        /// With _linger true and _lingerTime 0, lingering is switched off. A nonzero time lingers
        /// that many seconds, and _linger false turns linger on with a zero timeout.
        /// </summary>
        private bool _linger = true;
        private int _lingerTime = 0;
        private bool _debug = false;
        private bool _keepAlive = false;
        /// <summary>
        /// Millisecond values for the KeepAliveValues control. A value of 0 means ApplyKeepAlive
        /// fills in its own default.
        /// </summary>
        private int _keepAliveTime = 0;
        private int _keepAliveInterval = 0;
        /// <summary>
        /// True while DoBlockingConnectWrapper runs. During that time ResetState only closes a
        /// socket that has not connected yet and skips both shutdowns.
        /// </summary>
        private bool _connecting = false;

        /// <summary>
        /// Delegates are built once in the constructor and reused for every receive and every
        /// queued work item.
        /// </summary>
        private AsyncCallback recvCBack = null;
        private WaitCallback HostResolverLock = null;
        private WaitCallback LocalHostResolverLock = null;
        private WaitCallback BlockingSendWrapper = null;
        private WaitCallback BlockingConnectWrapper = null;

        /// <summary>
        /// PollTimeout goes to Socket.Poll, so it is in microseconds. A BlockingTimeout above zero
        /// bounds each wait in SendRaw; otherwise the handler's remaining time is used.
        /// </summary>
        public int PollTimeout = 1000;
        public int BlockingTimeout = -1;

        internal TcpConnection(ConnectionHandler connectionHandler, System.Net.Sockets.Socket sock, Object conn) : base(connectionHandler, sock, conn) {
            recvCBack = new AsyncCallback(AsyncReceive);
            HostResolverLock = new System.Threading.WaitCallback(RemoteHostDoThreadResolve);
            LocalHostResolverLock = new System.Threading.WaitCallback(LocalHostDoThreadResolve);
            BlockingConnectWrapper = new System.Threading.WaitCallback(DoBlockingConnectWrapper);
            BlockingSendWrapper = new System.Threading.WaitCallback(DoBlockingSendWrapper);
        }

        public override void ReleaseResources(bool closing) {
            base.ReleaseResources(closing);
        }

        /// <summary>
        /// While a socket with an endpoint exists, returns the address actually connected to.
        /// Otherwise returns the stored string, which may be a name rather than an address.
        /// </summary>
        public string GetRemoteHost()
        {
            lock (SyncRoot)
            {
                if (pendingSocket != null && pendingSocket.RemoteEndPoint != null) {
                    try {
                        return ((IPEndPoint)pendingSocket.RemoteEndPoint).Address.ToString();
                    } catch (Exception ex) {
                        throw new ErrorCodeException(ex);
                    }
                } else {
                    return _remoteHost;
                }
            }
        }

        /// <summary>
        /// Resolves the host synchronously. A literal address parses at once; otherwise a lookup is
        /// queued on the pool and this thread waits on the handler until RemoteHostDoThreadResolve
        /// sets remote.
        /// </summary>
        public void SetRemoteHost(string value)
        {
            lock (SyncRoot)
            {
                // Changes are refused as soon as a socket exists, even one that has not connected
                // yet.
                if (pendingSocket != null) {
                    throw new ErrorCodeException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
                }
                if (value == null) value = "";
                _remoteHost = value;
                // Cleared first, so an empty host leaves remote null and BeginTransport reports
                // the address as invalid.
                remote = null;
                if (_remoteHost.Length == 0) return;

                if (IPAddress.TryParse(_remoteHost, out remote)) {
                    // In mode 2 the literal's family decides IPv6. A bind address of the other
                    // family is dropped so that BeginTransport substitutes a matching wildcard.
                    if (_iPVersion == 2) {
                        _useipv6 = remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
                        if (bindAddr != null && bindAddr.AddressFamily != remote.AddressFamily) bindAddr = null;
                    }
                    return;
                } else {
                    remote = null;
                }

                // A fresh token for each call; the resolver callback compares against it.
                DnsQuery = new Object();

                try {
                    handler.ResetState();
                    // The callback takes SyncRoot, which this method holds. The callback pulses
                    // SyncRoot when it finishes to wake the wait loop below.
                    ThreadPool.QueueUserWorkItem(HostResolverLock, DnsQuery);

                    // Spin until done.
                    while (remote == null)
                        handler.WaitRemaining();
                }
                finally {
                    // Clearing the token on every exit path makes a late callback return without
                    // writing remote.
                    DnsQuery = null;
                }
            }
        }

        /// <summary>
        /// Returns the port actually connected to when the socket has an endpoint; otherwise
        /// returns the stored value.
        /// </summary>
        public int GetRemotePort()
        {
            lock (SyncRoot)
            {
                if (pendingSocket != null && pendingSocket.RemoteEndPoint != null) {
                    try {
                        return ((IPEndPoint)pendingSocket.RemoteEndPoint).Port;
                    } catch (Exception ex) {
                        throw new ErrorCodeException(ex);
                    }
                } else {
                    return _remotePort;
                }
            }
        }

        /// <summary>
        /// Any int is stored without a range check. An out-of-range port only fails when Connect
        /// builds its IPEndPoint, and that failure is reported as error 700.
        /// </summary>
        public void SetRemotePort(int value)
        {
            string msg;

            lock (SyncRoot)
            {
                if (pendingSocket == null)
                {
                    _remotePort = value;
                }
                else
                {
                    msg = "Cannot change the RemotePort at this time. A connection is in progress.";
                    throw new ErrorCodeException(100, msg);
                }
            }
        }

        /// <summary>
        /// Without a live endpoint, falls back to the stored LocalHost. If that is empty, it
        /// returns the machine's host name, not an address.
        /// </summary>
        public string GetLocalHost()
        {
            lock (SyncRoot)
            {
                if (pendingSocket != null && pendingSocket.LocalEndPoint != null) {
                    try {
                        return ((IPEndPoint)pendingSocket.LocalEndPoint).Address.ToString();
                    } catch (Exception ex) {
                        throw new ErrorCodeException(ex);
                    }
                } else {
                    if (_localHost.Length > 0) {
                        return _localHost;
                    } else
                        return Dns.GetHostName();
                }
            }
        }

        /// <summary>
        /// Resolves like SetRemoteHost, but the wait also ends when the handler's LastError is set.
        /// A failed lookup therefore returns with bindAddr still null.
        /// </summary>
        public void SetLocalHost(string value)
        {
            string msg;

            lock (SyncRoot)
            {
                if (pendingSocket != null) {
                    msg = "Cannot change the LocalHost at this time. A connection is in progress.";
                    throw new ErrorCodeException(1119, msg);
                }

                if (value == null) value = "";

                _localHost = value;
                // Cleared so that an empty value lets BeginTransport pick the wildcard address.
                bindAddr = null;
                if (_localHost.Length == 0) return;

                // Unlike SetRemoteHost, a literal here never changes the IP-version state.
                if (IPAddress.TryParse(_localHost, out bindAddr)) {
                    return;
                }

                LocalHostDnsQuery = new Object();

                try {
                    handler.ResetState();
                    ThreadPool.QueueUserWorkItem(LocalHostResolverLock, LocalHostDnsQuery);

                    // Spin until done or failed.
                    while (bindAddr == null && ((SecurityProviderBase)handler).LastError == null)
                        handler.WaitRemaining();
                }
                finally {
                    LocalHostDnsQuery = null;
                }
            }
        }

        /// <summary>
        /// With a socket bound, reports the real local port. This is the port the system picked
        /// when 0 was configured, or the one found by the search in DoBlockingConnectWrapper.
        /// </summary>
        public int GetLocalPort() {
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.LocalEndPoint != null) {
                    try {
                        return ((IPEndPoint)pendingSocket.LocalEndPoint).Port;
                    } catch (Exception ex) {
                        throw new ErrorCodeException(ex);
                    }
                } else
                    return _localPort;
            }
        }

        /// <summary>
        /// A value of 0 leaves the choice of port to DoBlockingConnectWrapper.
        /// </summary>
        public void SetLocalPort(int value) {
            string msg;

            lock (SyncRoot) {
                if (pendingSocket != null) {
                    msg = "Cannot change the LocalPort at this time. A connection is in progress.";
                    throw new ErrorCodeException(106, msg);
                }

                _localPort = value;
            }
        }

        /// <summary>
        /// true selects version 1 and false selects version 0. No lock is taken.
        /// </summary>
        public void SetUseIPv6(bool value) {
            _useipv6 = value;
            _iPVersion = value ? 1 : 0;
        }

        public bool GetUseIPv6() {
            return _useipv6;
        }

        /// <summary>
        /// Only 0, 1 and 2 are accepted. Versions 1 and 2 both start with IPv6 preferred, and the
        /// per-address switching of version 2 only happens when RemoteHost is set after this call.
        /// </summary>
        public void SetIPVersion(int value) {
            switch (value) {
                case 0:
                case 1:
                case 2: break;
                default: throw new System.Exception("Invalid IPVersion value.");
            }

            _iPVersion = value;
            _useipv6 = value == 1 || value == 2;
        }

        public int GetIPVersion() {
            return _iPVersion;
        }

        /// <summary>
        /// Returns the length of the current receive array, which SetReceiveBufferSize can replace.
        /// </summary>
        public int GetBufferLength() {
            lock (SyncRoot) {
                return receiveBuffer.Length;
            }
        }

        /// <summary>
        /// Allowed before connecting, or while a socket exists but is not connected. It sets the OS
        /// buffer directly, without the 2048 floor, and reallocates both the receive and filter
        /// arrays, dropping their contents.
        /// </summary>
        public void SetReceiveBufferSize(int value) {
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.Connected == true) {
                    throw new ErrorCodeException(0, "Cannot change the RecvBufferSize at this time. A connection is in progress.");
                }

                if (pendingSocket != null)
                    pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, value);

                _recvBufferSize = value;

                receiveBuffer = new byte[value];
                filterBuffer = new byte[value];
            }
        }

        /// <summary>
        /// Unlike SetReceiveBufferSize, the arrays are kept. Only the size is recorded, and it is
        /// pushed to a connected socket when above 2048; errors are ignored, so the stored value
        /// can differ from what the OS uses.
        /// </summary>
        public void ApplyReceiveBufferSize(int value) {
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.Connected == true) {
                    try {
                        if (value > 2048)
                            pendingSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, value);
                    } catch {}
                }

                _recvBufferSize = value;
            }
        }

        public int GetReceiveBufferSize()
        {
            lock (SyncRoot)
            {
                return(_recvBufferSize);
            }
        }

        /// <summary>
        /// Same rules as ApplyReceiveBufferSize: pushed only to a connected socket and only above
        /// 2048, ignoring failures, and always recorded for ApplyOptions.
        /// </summary>
        public void SetSendBufferSize(int value) {
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.Connected == true) {
                    try {
                        if (value > 2048)
                            pendingSocket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, value);
                    } catch {}
                }

                _sendBufferSize = value;
            }
        }

        public int GetSendBufferSize()
        {
            lock (SyncRoot)
            {
                return(_sendBufferSize);
            }
        }

        /// <summary>
        /// Applies only to a running socket, and the value is not stored. A setting made before
        /// connecting is therefore not carried over by ApplyOptions.
        /// </summary>
        public void SetOutOfBandInline(bool value)
        {
            Exception excp;
            string msg;

            lock (SyncRoot)
            {
                if (IsRunning()) {
                    try {
                        pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, value ? 1 : 0);
                    } catch (Exception ex) {
                        excp = ex;
                        msg = "Could not set OutOfBand: " + excp.Message;
                        throw new ErrorCodeException(202, msg);
                    }
                }
            }
        }

        public bool GetOutOfBandInline()
        {
            lock (SyncRoot)
            {
                if (IsRunning()) {
                    // The option comes back as an int; any nonzero value counts as enabled, and
                    // false is returned when not running.
                    return ((int)pendingSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline) == 0) ? false : true;
                } else
                    return false;
            }
        }

        /// <summary>
        /// Maps the flag through the same table as ApplyOptions. For example, value true with
        /// _lingerTime 5 gives LingerOption(true, 5).
        /// </summary>
        public void ApplyLinger(bool value) {
            LingerOption lo;
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.Connected == true) {
                    try {
                        lo = null;
                        if (value) {
                            if (_lingerTime == 0) { lo = new LingerOption(false, 0);
                            } else { lo = new LingerOption(true, _lingerTime); }
                        } else { lo = new LingerOption(true, 0); }
                        pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
                    } catch {}
                }

                _linger = value;
            }
        }

        public bool GetLingerEnabled() { lock (SyncRoot) {return(_linger);} }

        /// <summary>
        /// The time is written outside the lock. Re-applying the current flag makes a connected
        /// socket pick up the new time at once.
        /// </summary>
        public void SetLingerTime(int value) {
            _lingerTime = value;
            ApplyLinger(_linger);
        }

        public int GetLingerTime() {
            lock (SyncRoot) {
                return(_lingerTime);
            }
        }

        /// <summary>
        /// When enabling with a custom time or interval, builds the 12-byte KeepAliveValues block
        /// of three 32-bit values: on flag, idle time and probe interval. Otherwise it only toggles
        /// the plain KeepAlive option. Errors are swallowed, and the flag is stored whether or not
        /// a socket exists.
        /// </summary>
        public void ApplyKeepAlive(bool value) {
            byte[] options;
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.Connected == true) {
                    try {
                        if (value && (_keepAliveTime > 0 || _keepAliveInterval > 0)) {
                            options = new byte[12];
                            // value is always true on this branch, so the first word is 1.
                            BitConverter.GetBytes((uint)(value ? 1 : 0)).CopyTo(options, 0);
                            // A missing value takes a default. For example, time 0 and interval
                            // 5000 give the words 1, 7200000 (two hours) and 5000.
                            BitConverter.GetBytes((uint)(_keepAliveTime > 0 ? _keepAliveTime : 7200000)).CopyTo(options, 4);
                            BitConverter.GetBytes((uint)(_keepAliveInterval > 0 ? _keepAliveInterval : 1000)).CopyTo(options, 8);
                            pendingSocket.IOControl(IOControlCode.KeepAliveValues, options, null);
                        } else
                            pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value ? 1 : 0);
                    } catch {
                    }
                }
                _keepAlive = value;
            }
        }

        public bool GetKeepAliveEnabled() {
            lock (SyncRoot) {
                return _keepAlive;
            }
        }

        /// <summary>
        /// Any positive time or interval forces keep-alive on. With both at 0, the current flag is
        /// re-applied unchanged; for example, _keepAlive false and time 0 calls
        /// ApplyKeepAlive(false).
        /// </summary>
        public void SetKeepAliveTime(int value) {
            lock (SyncRoot) {
                _keepAliveTime = value;
                ApplyKeepAlive((value > 0 || _keepAliveInterval > 0) || _keepAlive);
            }
        }

        public int GetKeepAliveTime() {
            lock (SyncRoot) {
                return(_keepAliveTime);
            }
        }

        /// <summary>
        /// Follows the same rule as SetKeepAliveTime, with the interval checked in place of the
        /// time.
        /// </summary>
        public void SetKeepAliveInterval(int value) {
            lock (SyncRoot) {
                _keepAliveInterval = value;
                ApplyKeepAlive((_keepAliveTime > 0 || value > 0) || _keepAlive);
            }
        }

        public int GetKeepAliveInterval() {
            lock (SyncRoot) {
                return(_keepAliveInterval);
            }
        }

        /// <summary>
        /// Pushed at the TCP level to a connected socket, ignoring errors. The flag is always
        /// stored so ApplyOptions can apply it later.
        /// </summary>
        public void SetDebug(bool value) {
            lock (SyncRoot) {
                if (pendingSocket != null && pendingSocket.Connected == true) {
                    try {
                        pendingSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, value);
                    } catch {
                    }
                }
                _debug = value;
            }
        }

        public bool GetDebug() {
            lock (SyncRoot) {
                return _debug;
            }
        }

        /// <summary>
        /// Stored in blockingMode, which ApplyOptions writes to each newly connected socket.
        /// </summary>
        public void SetBlocking(bool value) {
            lock (SyncRoot) {
                if (IsRunning())
                    pendingSocket.Blocking = value;
                blockingMode = value;
            }
        }

        /// <summary>
        /// Prefers the live socket's own setting over the stored mode.
        /// </summary>
        public bool GetBlocking() {
            lock (SyncRoot) {
                if (pendingSocket != null)
                    return pendingSocket.Blocking;
                else
                    return blockingMode;
            }
        }

        public bool CanReceive() {
            return HasPendingState();
        }

        /// <summary>
        /// Starts the next read only after the previous one has completed (hasReceived) and the
        /// receive buffer has free space. With a filter active, the socket fills filterBuffer from
        /// offset 0; without one, data lands directly at writeEnd.
        /// </summary>
        public override void Release() {
            byte[] buf;
            int cnt;
            int start;
            int filtered;

            if (!hasReceived)
                return;

            cnt = GetFreeSpace();
            if (cnt <= 0)
                return;

            // Cleared before reading, so a second call does nothing until AsyncReceive or the
            // filter path sets it again.
            hasReceived = false;
            buf = receiveBuffer;
            start = writeEnd;

            if (activeFilter != null) {
                // Bytes the filter already holds are copied straight into the buffer without any
                // socket read, and Flush2 is called to hand them on.
                if (activeFilter.HasPendingData()) {
                    filtered = activeFilter.ReadPendingBytes(buf, start, cnt);
                    handler.RecordData(1, buf, start, filtered);
                    // WrapIndex advances writeEnd by the filtered count within the receive buffer.
                    writeEnd = WrapIndex(writeEnd, filtered);
                    // Set back to true so that a later Release can keep draining the filter.
                    hasReceived = true;
                    Flush2();
                    return;
                }
                buf = filterBuffer;
                start = 0;
                cnt = filterBuffer.Length;
            }

            try {
                pendingSocket.BeginReceive(buf, start, cnt, SocketFlags.None, recvCBack, pendingSocket);
            } catch (Exception ex) {
                // When BeginReceive fails, the error is reported. If a close was requested and
                // data is still pending, the close is deferred through closePending; otherwise the
                // flags are cleared.
                ReportError(new ErrorCodeException(ex));
                try {
                    if (closeRequested && CanReceive())
                        closePending = true;
                    else
                        SetFlags(false, false);
                } catch {
                }
            }
        }

        /// <summary>
        /// Sends synchronously with the OutOfBand flag and bypasses SendRaw's counters. It does
        /// nothing for null or empty data or when not running.
        /// </summary>
        public void SendUrgentData(byte[] urgentData) {
            string msg;

            Exception excp;

            if (urgentData != null && urgentData.Length > 0 && IsRunning()) {
                try {
                    pendingSocket.Send(urgentData, 0, urgentData.Length, SocketFlags.OutOfBand);
                } catch (Exception ex) {
                    excp = ex;
                    msg = "Error sending TCP urgent data: " + excp.Message;
                    throw new ErrorCodeException(0, msg);
                }
            }
        }

        /// <summary>
        /// With persist true, loops until all length bytes are written, waiting for the socket to
        /// become writable each time. With persist false, it makes one send and returns even after
        /// a partial write. Any mode other than 1 passes the sent bytes to Insert, and sendChannel
        /// ends holding the count sent by this call.
        /// </summary>
        public override void SendRaw(byte[] b, int offset, int length, int mode, bool persist) {
            int l;
            byte[] temp;
            ErrorCodeException myException;
            WritePollState myData;
            System.Net.Sockets.Socket aSocket;

            sendChannel = 0;

            try
            {
                // isPaused and workerThread mark a send in progress, so ResetState waits for it
                // unless ResetState runs on this same thread.
                isPaused = true;
                workerThread = NetworkHelper.GetCurrentThread();

                // Captures the socket so that a reconnect during the waits is detected and
                // rejected with error 1117.
                aSocket = pendingSocket;

                while (length > 0)
                {
                    lock (SyncRoot) {
                        while (lastError == null && persist && pendingSocket != null && aSocket == pendingSocket)
                        {
                            // Poll returns true once the socket is writable, which ends the wait.
                            if (pendingSocket.Poll(PollTimeout, SelectMode.SelectWrite))
                                break;
                            if (BlockingTimeout > 0)
                                handler.WaitFor(BlockingTimeout);
                            else
                                handler.WaitRemaining();
                        }

                        if (lastError != null)
                            throw lastError;

                        WaitForIdle();

                        if (aSocket != pendingSocket || pendingSocket == null)
                            throw new ErrorCodeException(1117, "Action impossible while not connected.");
                    }

                    try {
                        l = pendingSocket.Send(b, offset, length, SocketFlags.None);

                        handler.Touch(l);

                        if (mode != 1) {
                            // When fewer bytes than the whole array were sent, only the sent range
                            // is copied. For example, offset 10 and l 100 on a 500-byte array
                            // copies bytes 10 to 109.
                            temp = (l < b.Length) ? TextUtil.CopyRange(b, offset, l) : b;
                            Insert(l, temp);
                        }
                        sendChannel += l;
                        offset += l;
                        length -= l;

                        lock (SyncRoot) {
                            // Records the time and byte count of the latest send for rate
                            // tracking.
                            rateMarkTime = ArrayCopier.GetTickCount();
                            bytesSinceMark += l;
                        }

                        if (!persist)
                            break;
                    } catch (Exception ex) {
                        // Any error other than code 10035 closes the connection when it is still
                        // connected, and is then rethrown.
                        if (!(ex is SocketException && ErrorCodeException.ExtractErrorCode(ex) == 10035)) {
                            myException = new ErrorCodeException(ex);
                            lock (SyncRoot) {
                                isPaused = false;
                                if (pendingSocket != null && pendingSocket.Connected) {
                                    ResetState();
                                    OnClosed(myException);
                                }
                            }
                            throw myException;
                        }

                        lock (SyncRoot) {
                            // On code 10035, polling passes to DoBlockingSendWrapper for the
                            // current socket.
                            myData = new WritePollState(pendingSocket, persist);
                            ThreadPool.QueueUserWorkItem(BlockingSendWrapper, myData);

                            // In single-attempt mode the caller gets error 135 at once. The queued
                            // worker later calls OnDisconnected once the socket turns writable.
                            if (!persist) {
                                GetLastError();
                                throw new ErrorCodeException(135, "Operation would block.");
                            }

                            // Waits until the worker reports the socket writable by setting
                            // writeBlocked.
                            while (!writeBlocked) {
                                try {
                                    handler.WaitRemaining();
                                } catch (Exception) {
                                    // Flipping persist makes the worker call OnDisconnected rather
                                    // than only waking this loop.
                                    myData.persist = false;
                                    throw;
                                }
                            }
                            // writeBlocked true means the socket was last seen writable. It is
                            // reset here for the next pass and set to true again after all data is
                            // sent.
                            writeBlocked = false;
                        }
                    }
                }

                writeBlocked = true;
            }
            finally
            {
                isPaused = false;
                workerThread = null;
            }
        }

        /// <summary>
        /// Resets the buffer indexes and state, checks the remote address, picks a bind address and
        /// socket, then starts the connect.
        /// </summary>
        protected override void BeginTransport()
        {
            ((SecurityProviderBase)handler).LastError = null;
            writeEnd = readCursor = readStart = 0;
            connectionState = 0;

            if (remote == null) {
                if (handler.HadFirewallError())
                    throw new ErrorCodeException(102, "The FirewallHost address is invalid.");
                else
                    throw new ErrorCodeException(102, "The RemoteHost address is invalid.");
            }

            if (bindAddr == null)
                bindAddr = _useipv6 ? IPAddress.IPv6Any : IPAddress.Any;

            // Aligns a wildcard bind address with the chosen family. A specific bindAddr of the
            // other family is left as it is.
            if ((bindAddr == IPAddress.IPv6Any) && !_useipv6) bindAddr = IPAddress.Any;
            else if ((bindAddr == IPAddress.Any) && _useipv6) bindAddr = IPAddress.IPv6Any;

            // A socket already held in socket is taken over and the field cleared, so a later
            // connect creates a fresh one.
            if (socket != null) {
                pendingSocket = socket;
                socket = null;
            } else {
                pendingSocket = new System.Net.Sockets.Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                if (IsFlushRequested())
                    pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            }

            // An already connected socket goes straight to OnConnected. Otherwise the blocking
            // connect runs on a pool thread, so this call returns at once.
            if (!pendingSocket.Connected) {
                ThreadPool.QueueUserWorkItem(BlockingConnectWrapper, pendingSocket);
            } else
                OnConnected(pendingSocket);
        }

        /// <summary>
        /// Exits if the socket it was queued with is no longer current, for example after
        /// ResetState.
        /// </summary>
        private void DoBlockingConnectWrapper(Object data) {

            lock (SyncRoot)
            {
                if (data != pendingSocket) return;
                _connecting = true;
            }

            try {
                if (!pendingSocket.Connected) {

                    // With no local port set and IsAuthenticated true, tries ports upward from 512
                    // plus the tick count mod 300, stopping before 1000. A tick count of 12345
                    // gives 12345 % 300 = 45, so the tries start at 557.
                    if (_localPort == 0 && IsAuthenticated()) {
                        bool success = false;

                        int bindPort = 512 + (int)(ArrayCopier.GetTickCount() % 300);
                        while(success == false && bindPort < 1000) {
                            try {
                                pendingSocket.Bind(new IPEndPoint(bindAddr, bindPort));
                                success = true;
                            } catch (System.Net.Sockets.SocketException)
                            {
                                handler.Touch(0);
                            }
                            bindPort++;
                        }

                        if(success == false)
                            lastError = new ErrorCodeException(5001, "All addresses are in use at this moment.");
                    } else {
                        try {
                            pendingSocket.Bind(new IPEndPoint(bindAddr, _localPort));
                        } catch (Exception e) {
                            // On Mono, a failure to bind port 0 is ignored and Connect still runs.
                            // Elsewhere, any bind failure sets lastError and skips Connect.
                            if (!SecurityProviderBase.IsRunningOnMono() || _localPort != 0)
                            {
                                if (_localPort == 0)
                                    lastError = new ErrorCodeException(e, 5001, string.Format("Could not bind to LocalAddress ({0}). Error: {1}", bindAddr, e.Message));
                                else
                                    lastError = new ErrorCodeException(e, 5001, string.Format("Could not bind to LocalAddress or LocalPort ({0}:{1}). Error: {2}", bindAddr, _localPort, e.Message));
                            }
                        }
                    }

                    if (lastError == null)
                    {
                        try
                        {
                            pendingSocket.Connect(new IPEndPoint(remote, _remotePort));
                        }
                        catch (Exception e)
                        {
                            lastError = new ErrorCodeException(e, 700, "Connection failed: " + e.Message);
                        }
                    }
                }

                // spareBuffer is created with the receive buffer's length only when the handler
                // asks for it.
                spareBuffer = handler.UseSpareBuffer ? new byte[receiveBuffer.Length] : null;

                // Runs even after a failure: OnConnected then sees an unconnected socket and
                // reports lastError through Fail.
                OnConnected(pendingSocket);
            } catch {}
        }

        /// <summary>
        /// Pushes the stored settings onto a freshly connected socket. When setting an option
        /// fails, the socket's real value is read back into the field so the getters match the OS;
        /// linger failures are ignored.
        /// </summary>
        private void ApplyOptions()
        {
            pendingSocket.Blocking = blockingMode;
            try
            {
                pendingSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, _debug ? 1 : 0);
            }
            catch
            {
                try {
                    _debug = ((int)pendingSocket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug) == 1);
                } catch (Exception ) {}
            }
            try
            {
                ApplyKeepAlive(_keepAlive);
            }
            catch
            {
                try
                {
                    _keepAlive = ((int)pendingSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive) == 1);
                }
                catch (Exception ) {}
            }
            try
            {
                // Sizes of 2048 or less are never requested from the socket.
                if (_recvBufferSize > 2048) pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _recvBufferSize);
            }
            catch
            {
                try {
                    _recvBufferSize = (int)pendingSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
                } catch (Exception ) {}
            }
            try
            {
                if (_sendBufferSize > 2048) pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, _sendBufferSize);
            }
            catch
            {
                try {
                    _sendBufferSize = (int)pendingSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
                } catch (Exception ) {}
            }
            LingerOption lo = null;
            try
            {
                if (_linger)
                {
                    if (_lingerTime == 0) { lo = new LingerOption(false, 0);
                    } else {lo = new LingerOption(true, _lingerTime); }
                }
                else { lo = new LingerOption(true, 0); }
                pendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the receive flags, shuts down both directions, closes and drops the socket, then
        /// zeroes the indexes and connectionState.
        /// </summary>
        protected override void ResetState() {
            hasReceived = autoProcess = false;

            if (pendingSocket != null) {
                // While a connect is still in progress on an unconnected socket, the shutdowns are
                // skipped and only Close runs.
                if (!(_connecting && !pendingSocket.Connected)) {
                    // Shutdown receive BEFORE we call Close() on the socket.
                    try {
                        pendingSocket.Shutdown(SocketShutdown.Receive);
                    } catch (Exception e) {
                        ReportError(new ErrorCodeException(e));
                    }

                    // Between the two shutdowns, waits while SendRaw is active (isPaused) and
                    // connectionState is neither 0 nor 2. It skips the wait when the sender is
                    // this thread, which would otherwise wait on itself.
                    while (isPaused && connectionState != 0 && connectionState != 2) {
                        if (workerThread == NetworkHelper.GetCurrentThread())
                            break;
                        handler.WaitRemaining();
                    }

                    try {
                        pendingSocket.Shutdown(SocketShutdown.Send);
                    } catch (Exception e) {
                        ReportError(new ErrorCodeException(e));
                    }
                }
                try {
                    pendingSocket.Close();
                } catch (Exception e) {
                    ReportError(new ErrorCodeException(e));
                }
                pendingSocket = null;
            }

            writeEnd = readCursor = readStart = 0;
            connectionState = 0;
        }

        /// <summary>
        /// Picks the first address of the preferred family (IPv6 when _useipv6, else IPv4) and
        /// falls back to the first address of any family. For example, a list of IPv6 a then IPv4
        /// b, with _useipv6 false, yields b.
        /// </summary>
        private void RemoteHostDoThreadResolve(Object data) {
            lock (SyncRoot) {
                if (data != DnsQuery) return;

                IPHostEntry ipEntry;
                try {
                    ipEntry = Dns.GetHostEntry(_remoteHost);
                    // An empty address list throws here and ends up in LastError, like a failed
                    // lookup.
                    remote = ipEntry.AddressList[0];
                    for (int i = 0; i < ipEntry.AddressList.Length; i++) {
                        if ((int)ipEntry.AddressList[i].AddressFamily == (_useipv6? (int)System.Net.Sockets.AddressFamily.InterNetworkV6: (int)System.Net.Sockets.AddressFamily.InterNetwork)) {
                            remote = ipEntry.AddressList[i];
                            break;
                        }
                    }
                    if (_iPVersion == 2) {
                        _useipv6 = remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
                        if (bindAddr != null && bindAddr.AddressFamily != remote.AddressFamily) bindAddr = null;
                    }
                } catch (Exception e) {
                    ((SecurityProviderBase)handler).LastError = new ErrorCodeException(e);
                }
                // Pulses on both success and failure, so the waiting setter re-checks its loop
                // condition.
                NetworkHelper.PulseMonitor(SyncRoot);
            }
        }

        /// <summary>
        /// Resolves the local host like the remote resolver, without the mode-2 family switching.
        /// </summary>
        private void LocalHostDoThreadResolve(Object data) {
            lock (SyncRoot) {
                if (data != LocalHostDnsQuery) return;

                IPHostEntry localEntry;
                try {
                    localEntry = Dns.GetHostEntry(_localHost);
                    bindAddr = localEntry.AddressList[0];
                    for (int i = 0; i < localEntry.AddressList.Length; i++) {
                        if ((int)localEntry.AddressList[i].AddressFamily == (_useipv6? (int)System.Net.Sockets.AddressFamily.InterNetworkV6: (int)System.Net.Sockets.AddressFamily.InterNetwork)) {
                            bindAddr = localEntry.AddressList[i];
                            break;
                        }
                    }
                } catch (Exception e) {
                    ((SecurityProviderBase)handler).LastError = new ErrorCodeException(e);
                }
                // Clears the token itself, so any other callback carrying the same token is
                // ignored.
                LocalHostDnsQuery = null;
                NetworkHelper.PulseMonitor(SyncRoot);
            }
        }

        /// <summary>
        /// Completes a read started by Release and passes the byte count to CommitWrite.
        /// </summary>
        private void AsyncReceive(IAsyncResult ar) {
            int i;

            lock (SyncRoot) {
                try {
                    // Strings returned by handler.GetLastError and IsRunningOnMono are used as
                    // culture names for this pool thread; invalid names are ignored.
                    if (!TextUtil.IsNullOrEmpty(handler.GetLastError()))
                        Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(handler.GetLastError());
                    if (!TextUtil.IsNullOrEmpty(((ClientBase)handler).IsRunningOnMono()))
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(((ClientBase)handler).IsRunningOnMono());
                } catch {}

                // A completion for a socket that has since been replaced is dropped.
                if (ar.AsyncState != pendingSocket) return;

                i = 0;
                try {
                    i = pendingSocket.EndReceive(ar);
                } catch (System.Exception e) {
                    // When enabled and no send is in progress, the listed socket error codes are
                    // discarded; any other error is stored in lastError.
                    if (IsEnabled()) {
                        if (e is SocketException) {
                            switch (ErrorCodeException.ExtractErrorCode(e)) {
                                case 995:
                                case 10052:
                                case 10053:
                                case 10054:
                                    if (!isPaused) {
                                        e = null;
                                    }
                                    break;
                            }
                        }
                    }

                    if (e != null) {
                        lastError = new ErrorCodeException(e);
                    }
                }
                // Runs even after an error, with i still 0.
                CommitWrite(i);
            }
        }

        /// <summary>
        /// Polls the socket queued by SendRaw until it is writable, with a 1000-microsecond Poll
        /// followed by a monitor wait on each pass. It quits as soon as that socket is replaced or
        /// dropped, and exceptions inside the loop are swallowed.
        /// </summary>
        private void DoBlockingSendWrapper(Object data)
        {
            WritePollState myData = (WritePollState)data;
            object thisSocket = myData.socket;

            lock (SyncRoot) {
                while (!writeBlocked) {
                    if (pendingSocket == null || thisSocket != pendingSocket)
                        return;
                    try {
                        writeBlocked = pendingSocket.Poll(1000, SelectMode.SelectWrite);

                        NetworkHelper.WaitMonitor(SyncRoot, 10);
                        if (!myData.persist)
                            handler.WaitFor(1);
                    }
                    catch (Exception) {
                    }
                }

                if (thisSocket != pendingSocket)
                    return;

                // Marks the socket writable and pulses SyncRoot to wake SendRaw; in single-attempt
                // mode it calls OnDisconnected first.
                writeBlocked = true;
                if (!myData.persist)
                    OnDisconnected();
                NetworkHelper.PulseMonitor(SyncRoot);
            }
        }

        /// <summary>
        /// For a connected socket, applies the options, sets connectionState to 1, marks it
        /// writable and ready to receive, then calls FinishClose and Flush2. Any exception is
        /// swallowed at the end.
        /// </summary>
        private void OnConnected(object data) {
            try {
                lock (SyncRoot) {
                    _connecting = false;

                    if (pendingSocket != null && pendingSocket.Connected) {
                        ApplyOptions();
                        connectionState = 1;
                        writeBlocked = hasReceived = true;

                        try {
                            FinishClose();
                        } catch (ErrorCodeException ex) {
                            // A 303 error, with a nonempty state message naming a file that does
                            // not exist, fails the connection through base.Fail instead of
                            // propagating.
                            if (ex.GetErrorCode() == 303 && ((ClientBase)handler).GetStateMessage().Length > 0 && !File.Exists(((ClientBase)handler).GetStateMessage())) {
                                try {
                                    IsWindowsPlatform();
                                } catch {
                                }
                                base.Fail(ex);
                                return;
                            }
                            throw;
                        }

                        // Flush2 is skipped when this call belongs to a socket that is no longer
                        // current.
                        if (data != pendingSocket)
                            return;

                        Flush2();
                    } else {
                        // When the connect did not succeed, reports the stored lastError through
                        // Fail and then clears it.
                        IsWindowsPlatform();
                        base.Fail(lastError);
                        lastError = null;
                    }
                    NetworkHelper.PulseMonitor(SyncRoot);
                }
            } catch {
            }
        }

        /// <summary>
        /// Carries a would-block send from SendRaw to DoBlockingSendWrapper. socket identifies the
        /// send it belongs to, and SendRaw may clear persist while the worker is running.
        /// </summary>
        private sealed class WritePollState {
            public object socket = null;
            public bool persist = false;

            public WritePollState(object socket, bool persist) {
                this.socket = socket;
                this.persist = persist;
            }
        }
    }
}
