/*
 * Wraps a .NET datagram Socket with a property-style configuration layer, host and port
 * resolution, and an asynchronous receive loop that hands each packet to the OnDataReceived hook.
 * Settings are stored in fields while inactive, and applied when SetFlagBit(true) calls
 * OpenSocket, which creates or adopts the socket, binds it, applies the buffered options,
 * optionally connects, and starts BeginReceive. Each completed receive in OnReceiveCompleted
 * re-arms BeginReceive. Sends go through SendData, which uses ReadyToSend and a thread-pool poll
 * to report and recover from would-block conditions. Most state is shared across threads and
 * guarded by SyncRoot. A generation counter discards stale DNS callbacks.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
namespace Asn1Codec {
  /// <summary>
  /// Setters refuse changes that need a fresh socket while Active. Values that can be changed on a
  /// live socket are stored and also pushed to the socket, and their getters read the live value
  /// back when Active.
  /// </summary>
  internal class UdpComponent : ClientBase {
    // Private vars
    private int MaxPacketSize = 4096;
    /// <summary>
    /// Receive buffer that every BeginReceive reuses. OpenSocket reallocates it at MaxPacketSize,
    /// so each packet is copied out before the next receive is posted.
    /// </summary>
    private byte[] responsebuf = new byte[4096];
    private string RemoteHost = "";
    private string RemoteHostOrig = "";
    private int RemotePort = 0;
    private string LocalHost = "";
    private int LocalPort = 0;
    private bool Active = false;
    /// <summary>
    /// Requested socket receive buffer size: 65536 on OS major versions below 6, otherwise 0. Any
    /// value of 2048 or less is never applied, so 0 keeps the OS default.
    /// </summary>
    private int IncomingPacketQueueSize = (EnvironmentInfo.GetOsMajorVersion() < 6 ? 65536 : 0);
    private int OutgoingPacketQueueSize = (EnvironmentInfo.GetOsMajorVersion() < 6 ? 65536 : 0);
    /// <summary>
    /// When false, OnReceiveCompleted holds each received packet in a wait loop until
    /// SetReceiveEnabled(true) pulses the monitor.
    /// </summary>
    private bool receiving = true;
    /// <summary>
    /// When true, OpenSocket connects the datagram socket to the remote endpoint, and the remote
    /// host and port become locked while Active.
    /// </summary>
    private bool Connect = false;
    private bool DontRoute = false;
    protected bool useIPv6 = false;
    /// <summary>
    /// 0 = IPv4, 1 = IPv6, 2 = follow the family of whatever address is parsed or resolved; in mode
    /// 2, useIPv6 is rewritten on each host change.
    /// </summary>
    protected int ipv6Mode = (int)0;
    /// <summary>
    /// Cleared during each SendTo and while a would-block poll is pending. A second send in that
    /// window fails with 135 instead of blocking.
    /// </summary>
    private bool ReadyToSend = false;
    protected int timeToLive = (int)0;
    private bool ShareLocalPort = false;
    protected bool dontFragment = false;
    protected int typeOfService = (int)0;
    protected short qosTrafficType = (short)0;
    protected int extraFlags = (int)0;
    protected IntPtr socketHandle = IntPtr.Zero;
    protected int errorCode = (int)0;
    protected bool useIcmpV6 = false;
    protected int logLevel = 1;
    private System.AsyncCallback localHostCallback = null;
    private System.AsyncCallback remoteHostCallback = null;
    private System.AsyncCallback receiveCallback = null;
    private WaitCallback callbackHandlerForPoll = null;
    /// <summary>
    /// Generation counter passed as the DNS AsyncState; each SetLocalHost or SetRemoteHost call
    /// increments it, so a callback carrying an older value is ignored.
    /// </summary>
    private int hCallback = 0;
    // Private objects.
    protected Socket udpSocket = null;
    // Local IP/port information used for bind/send/receive
    protected IPAddress localAddress = null;
    protected EndPoint localEndPoint = null;
    // Remote IP/port information used for send/receive
    protected IPAddress remoteip = null;
    /// <summary>
    /// Cached send target; set to null whenever the remote host or port changes and rebuilt lazily
    /// by ResolveRemoteEndPoint.
    /// </summary>
    protected EndPoint remoteEndPoint = null;
    // Client's endpoint information used for receive (where the receive came from)
    protected EndPoint receiveEndPoint = null;
    // Interface back to caller: readable values
    private IPAddress destip = null;
    /// <summary>
    /// Unknown (-1) means not set, letting GetAddressFamily fall back to useIPv6; any non-negative
    /// value set via AddressFamily overrides it.
    /// </summary>
    private AddressFamily iAF = AddressFamily.Unknown;
    private bool CaptureIPPacketInfo = false;
    private IntPtr snbuf = IntPtr.Zero;

    /// <summary>
    /// The four delegates are created once here, so every async call reuses the same instances
    /// bound to this object.
    /// </summary>
    internal UdpComponent(object p) : base(p) {
      // Create delegates
      localHostCallback = new System.AsyncCallback(this.OnLocalHostResolved);
      remoteHostCallback = new System.AsyncCallback(this.OnRemoteHostResolved);
      receiveCallback = new System.AsyncCallback(this.OnReceiveCompleted);
      callbackHandlerForPoll = new WaitCallback(doPollWait);
    }

    public virtual void ResetState5() {
      ResetState2();
    }

    /// <summary>
    /// Restores field defaults without touching RemoteHostOrig, ipv6Mode, dontFragment, useIcmpV6,
    /// logLevel or snbuf; it only sets udpSocket to null and does not call CloseSocket itself.
    /// </summary>
    protected internal virtual void ResetState2() {
      MaxPacketSize = 4096;
      responsebuf = new byte[4096];
      RemoteHost = "";
      RemotePort = 0;
      LocalHost = "";
      LocalPort = 0;
      Active = false;
      IncomingPacketQueueSize = (EnvironmentInfo.GetOsMajorVersion() < 6 ? 65536 : 0);
      OutgoingPacketQueueSize = (EnvironmentInfo.GetOsMajorVersion() < 6 ? 65536 : 0);
      receiving = true;
      Connect = false;
      DontRoute = false;
      useIPv6 = false;
      ReadyToSend = false;
      timeToLive = (int)0;
      ShareLocalPort = false;
      typeOfService = (int)0;
      qosTrafficType = (short)0;
      extraFlags = (int)0;
      socketHandle = IntPtr.Zero;
      errorCode = (int)0;
      hCallback = 0;
      udpSocket = null;
      localAddress = null;
      localEndPoint = null;
      remoteip = null;
      remoteEndPoint = null;
      receiveEndPoint = null;
      destip = null;
      iAF = AddressFamily.Unknown;
      CaptureIPPacketInfo = false;
    }

    public override void ReleaseResources(bool disposing) {
      base.ReleaseResources(disposing);
      // Only a non-zero socketHandle is passed on, so repeated release calls after it is cleared
      // do nothing further.
      if (socketHandle != IntPtr.Zero) BufferSender.e(ref socketHandle);
    }

    /// <summary>
    /// Each branch matches a property name; when pi.a() is true it returns the current value as
    /// text, otherwise it applies the new value and returns "". Names no branch matches fall
    /// through to the base class.
    /// </summary>
    protected internal override string ApplyConfig(ConfigReader pi) {
      if (pi.Y("MaxPacketSize") || pi.Y("MaxMessageSize")) {
        if (!pi.a()) {
          SetPacketSize(pi.Y());
          return "";
        }
        // MaxMessageSize is accepted as an alias and maps to the same packet size as
        // MaxPacketSize.
        return "" + GetPacketSize();
      }
      if (pi.Y("InBufferSize")) {
        if (!pi.a()) {
          this.SetInBufferSize(pi.Y());
          return "";
        }
        return "" + GetInBufferSize();
      }
      if (pi.Y("OutBufferSize")) {
        if (!pi.a()) {
          this.SetOutBufferSize(pi.Y());
          return "";
        }
        return "" + GetOutBufferSize();
      }
      if (pi.Y("AbsoluteTimeout")) {
        if (!pi.a()) {
          this.SetBlocking(pi.M());
          return "";
        }
        return "" + IsBlocking();
      }
      if (pi.Y("TimeToLive")) {
        if (!pi.a()) {
          Touch(pi.Y());
          return "";
        }

        return "" + GetTimeToLive();
      }
      if (pi.Y("QOSFlags")) {
        if (!pi.a()) {
          SetQosFlags(pi.Y());
          return "";
        }
        // QOSFlags reads back through HasPendingState, which returns the IP TypeOfService value,
        // live from the socket when Active.
        return "" + HasPendingState();
      }
      if (pi.Y("ShareLocalPort")) {
        if (!pi.a()) {
          this.SetReuseAddress(pi.M());
          return "";
        }
        return "" + GetReuseAddress();
      }
      if (pi.Y("SocketHandle")) {
        if (!pi.a()) {
          SetSocket(pi.N());
          return "";
        }

        // The read side returns the Socket object itself, and the write side expects one, cast in
        // SetSocket.
        return "" + BindCurrentThread();
      }
      if (pi.Y("UseIPv6")) {
        if (pi.a()) {
          return "" + useIPv6;
        }
        // The text "2" selects automatic family mode; any other value is read as a boolean giving
        // mode 1 or 0.
        if (pi.N().Trim().Equals("2")) {
          useIPv6 = true;
          ipv6Mode = (2);
        }
        else {
          useIPv6 = pi.M();
          ipv6Mode = ((useIPv6) ? (1) : 0);
        }
      }
      else if (pi.Y("QOSTrafficType")) {
        if (pi.a()) {
          return "" + qosTrafficType;
        }
        // Known traffic class names map to 0 through 5; for example "Voice" becomes 4. Anything
        // else is read as a number and narrowed to short.
        if (TextUtil.W(pi.N(), "BestEffort")) {
          qosTrafficType = 0;
        }
        else if (TextUtil.W(pi.N(), "Background")) {
          qosTrafficType = 1;
        }
        else if (TextUtil.W(pi.N(), "ExcellentEffort")) {
          qosTrafficType = 2;
        }
        else if (TextUtil.W(pi.N(), "AudioVideo")) {
          qosTrafficType = 3;
        }
        else if (TextUtil.W(pi.N(), "Voice")) {
          qosTrafficType = 4;
        }
        else if (TextUtil.W(pi.N(), "Control")) {
          qosTrafficType = 5;
        }
        else {
          qosTrafficType = (short)pi.Y();
        }
      }
      else if (pi.Y("CaptureIPPacketInfo")) {
        if (pi.a()) {
          return CaptureIPPacketInfo ? "True" : "False";
        }
        else
          CaptureIPPacketInfo = pi.M();
      }
      else if (pi.Y("DestinationAddress")) {
        // Read-only: a write to DestinationAddress is accepted silently and changes nothing.
        if (pi.a()) {
          return (destip == null) ? "" : destip.ToString();
        }
      }
      else if (pi.Y("")) {
        if (pi.a()) {
          return "" + extraFlags;
        }
        else
          extraFlags = pi.Y();
      }
      else if (pi.Y("LocalHost")) {
        if (pi.a()) {
          return this.GetLocalHostAddress();
        }
        else
          this.SetLocalHost(pi.N());
      }
      else if (pi.Y("LocalPort")) {
        if (pi.a()) {
          return "" + GetLocalPort();
        }
        else
          SetLocalPort(pi.Y());
      }
      else if (pi.Y("LogLevel")) {
        if (pi.a()) {
          return "" + GetLogLevel();
        }
        else
          this.SetLogLevel(pi.Y());
      }
      else if (pi.Y("AddressFamily")) {
        if (pi.a()) {
          return "" + (int)iAF;
        }

        // The integer is cast straight to AddressFamily, so -1 returns to automatic selection
        // through useIPv6.
        iAF = (AddressFamily)pi.Y();
      }
      else if (pi.Y("DontFragment")) {
        if (pi.a()) {
          return this.dontFragment ? "True" : "False";
        }
        else
          dontFragment = pi.M();
      }
      else
        return base.ApplyConfig(pi);
      return "";
    }

    /// <summary>
    /// When Active, the current socket is closed first and OpenSocket then takes the non-null
    /// branch, adopting the new socket's endpoints instead of binding.
    /// </summary>
    internal void SetSocket(object s) {
      lock(SyncRoot){
        if (Active)
          CloseSocket();
        udpSocket = (Socket)s;
        if (Active)
          OpenSocket();
      }
    }

    internal object BindCurrentThread() {
      return udpSocket;
    }

    internal void Send(byte[] b) {
      SendData(b, 0, b.Length);
    }

    /// <summary>
    /// Falls back to the stored value when inactive or when the socket rejects the query; IPv6
    /// sockets use the IPv6 option level.
    /// </summary>
    internal virtual int GetTimeToLive() {
      if (Active) {
        try {
          timeToLive = (int)udpSocket.GetSocketOption((udpSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.IpTimeToLive);
        }
        catch {}
      }
      return timeToLive;
    }

    /// <summary>
    /// Out-of-range input is stored as 255, so 300 and -1 both become 255. A value of 0 is stored
    /// but never sent to the socket, leaving the OS default. Failures become error 700.
    /// </summary>
    internal virtual void Touch(int newTimeToLive) {
      timeToLive = (newTimeToLive >= 0 && newTimeToLive <= 255) ? newTimeToLive : 255;
      if (!Active || newTimeToLive == 0) return;
      try {
        udpSocket.SetSocketOption((udpSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, newTimeToLive);
      }
      catch (System.Exception e) {
        string msg = "Could not set TimetoLive: " + ErrorCodeException.GetFullMessage(e);
        throw new ErrorCodeException(700, msg);
      }
    }

    internal int HasPendingState() {
      if (Active) {
        try {
          typeOfService = (int)udpSocket.GetSocketOption((udpSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService);
        }
        catch {}
      }
      return typeOfService;
    }

    /// <summary>
    /// The value is always stored, so it takes effect at the next OpenSocket even when inactive.
    /// Socket errors while Active become error 700.
    /// </summary>
    internal void SetQosFlags(int QOSFlags) {
      this.typeOfService = QOSFlags;
      if (Active) {
        try {
          udpSocket.SetSocketOption((udpSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService, QOSFlags);
        }
        catch (System.Exception e) {
          string msg = "Could not set QOSFlags: " + ErrorCodeException.GetFullMessage(e);
          throw new ErrorCodeException(700, msg);
        }
      }
    }

    /// <summary>
    /// Closes the socket but leaves Active unchanged; any pending receive callback then sees the
    /// socket reference changed and stops.
    /// </summary>
    internal override void RaiseInterrupt() {
      lock(SyncRoot){
        base.RaiseInterrupt();
        CloseSocket();
      }
    }

    /// <summary>Activates/deactivates the component.</summary>
    public virtual void SetFlagBit(bool b) {
      lock(SyncRoot){
        if (b) {
          if (this.IsMonoNonWindows())
            throw new ErrorCodeException(104, "Control is already Active.");
          OpenSocket();
        }
        else if (this.IsMonoNonWindows()){
          CloseSocket();
        }
        Active = b;
      }
    }

    /// <summary>
    /// Returns the Active flag under SyncRoot.
    /// </summary>
    public virtual bool IsMonoNonWindows() {
      lock(SyncRoot){
        return Active;
      }
    }

    /// <summary>
    /// Pushes the buffered settings onto a freshly bound socket. For each setting that the socket
    /// rejects, the value the socket actually uses is read back into the field, so getters report
    /// reality. Broadcast is switched on or off to match whether the remote is 255.255.255.255.
    /// </summary>
    protected virtual void IsRunningOnMono() {
      bool curbc;
      try { 
        if (IncomingPacketQueueSize > 2048)
          udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, IncomingPacketQueueSize);
      }
      catch { // On error, grab value so we at least have a concept of we're slamming with.
        try {
          IncomingPacketQueueSize = (int)udpSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
        }
        catch{} //don't care about error... just want to give user visibility into what's going on here.
      }
      try { 
        if (OutgoingPacketQueueSize > 2048)
          udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, OutgoingPacketQueueSize);
      }
      catch { // On error, grab value so we at least have a concept of we're slamming with.
        try {
          OutgoingPacketQueueSize = (int)udpSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
        }
        catch{} //don't care about error... just want to give user visibility into what's going on here.
      }
      try {
        if (DontRoute)
          udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, DontRoute);
      }
      catch {
        try {
          DontRoute = (bool)udpSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute);
        }
        catch {}
      }
      try
      {
        udpSocket.SetSocketOption((udpSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService, typeOfService);
      }
      catch
      {
        try {
          // This read-back picks the option level from useIPv6 rather than from the socket's
          // family.
          typeOfService = (int)udpSocket.GetSocketOption((useIPv6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService);
        }
        catch {}
      }
      try {
        // Reuses Touch so the same 0-to-255 clamp applies; if it throws, the live TTL is read back
        // instead.
        Touch(timeToLive); 
      }
      catch {
        timeToLive = GetTimeToLive();
      }
      curbc = (((int)udpSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast)) != 0);
      if (curbc != GetSyncRoot())
        udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, GetSyncRoot() ? 1 : 0);
    }

    /// <summary>
    /// Returns false here, so OpenSocket binds IPv6 sockets to IPv6Any unless an override returns
    /// true and routes through GetWaitCount.
    /// </summary>
    protected virtual bool IsWindowsPlatform() {
      return false;
    }

    /// <summary>
    /// Chooses a local IPv6 address. If the remote address has a non-zero scope id, the local
    /// address with the same scope id wins. Otherwise the first address whose text starts with "f"
    /// (as fe80:: link-local addresses do) is chosen, skipping loopback and fe80::5efe forms. No
    /// match throws 118.
    /// </summary>
    protected IPAddress GetWaitCount() {
      long zi = remoteip == null ? 0 : remoteip.ScopeId;
      ArrayList addresses = AddressHelper.F(true);
      int i;
      IPAddress addr;
      string s;
      if (zi > 0){
        for (i = 0; i < addresses.Count; i++) {
          addr = (IPAddress)addresses[i];
          if (zi == addr.ScopeId) {
            return addr;
          }
        }
      }
      else {
        for (i = 0; i < addresses.Count; i++) {
          addr = (IPAddress)addresses[i];
          s = addr.ToString();
          if (!s.StartsWith("f", StringComparison.Ordinal)) continue;
          if (s.EndsWith("::1", StringComparison.Ordinal) || s.IndexOf("::1%", StringComparison.Ordinal) > -1) continue;
          if (s.StartsWith("fe80::5efe", StringComparison.Ordinal)) continue;
          return addr;
        }
      }
      const string msg = "Could not find a valid IPv6 link local address.";
      throw new ErrorCodeException(118, msg);
    }

    protected virtual bool GetStateMessage() {
      return true;
    }

    protected bool GetSyncRoot() {
      return remoteip == IPAddress.Broadcast;
    }

    /// <summary>
    /// Builds the endpoint once and caches it. A missing address throws 102 and port 0 throws 116,
    /// so both must be set before the first send or connect.
    /// </summary>
    protected virtual void ResolveRemoteEndPoint() {
      string msg;
      if (remoteEndPoint == null) {
        if (remoteip == null) {
          throw new ErrorCodeException(102, "The RemoteHost address is invalid.");
        }
        if (RemotePort == 0) {
          msg = "RemotePort can't be zero. Please specify a valid service port number.";
          throw new ErrorCodeException(116, msg);
        }
        remoteEndPoint = new IPEndPoint(remoteip, RemotePort);
      }
    }

    /// <summary>
    /// The empty string for IPv6 makes SetLocalHost leave localAddress null, so OpenSocket falls
    /// back to a wildcard or link-local address rather than resolving the machine name.
    /// </summary>
    protected virtual string GetLocalHostName() {
      if (useIPv6) return "";
      return Dns.GetHostName();
    }

    /// <summary>
    /// AddressFamily.Unknown is -1, so the default falls through to the useIPv6 choice.
    /// </summary>
    protected virtual AddressFamily GetAddressFamily() {
      if ((int)iAF >= 0) return iAF;
      if (useIPv6) {
        return AddressFamily.InterNetworkV6;
      }
      return AddressFamily.InterNetwork;
    }

    protected virtual SocketType GetSocketType() {
      return SocketType.Dgram;
    }

    protected virtual ProtocolType GetProtocolType() {
      return ProtocolType.Udp;
    }

    /// <summary>
    /// Any failure, from creation through BeginReceive, closes the socket and rethrows as an
    /// ErrorCodeException, so a half-opened socket is never left behind.
    /// </summary>
    protected virtual void OpenSocket() {
      //setup the socket if udpSocket is null
      try {
        if (udpSocket == null) {
          udpSocket = new Socket(GetAddressFamily(), this.GetSocketType(), GetProtocolType());
          // With IcmpV6 and useIcmpV6 both set, the socket is recreated with ProtocolType.IP
          // before any options are applied.
          if (GetAddressFamily() == AddressFamily.InterNetworkV6 && GetProtocolType() == ProtocolType.IcmpV6 && useIcmpV6) {
            udpSocket = new Socket(GetAddressFamily(), GetSocketType(), ProtocolType.IP);
          }
          if (ShareLocalPort)
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
          if (dontFragment)
            udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, 1);
          if (useIcmpV6)
            udpSocket.SetSocketOption((GetAddressFamily() == AddressFamily.InterNetworkV6)? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, 1);

          // With no local host configured, a loopback remote gets a matching loopback bind
          // address. Otherwise the machine name is resolved for IPv4, or left empty for IPv6.
          if (localAddress == null && LocalHost.Length == 0)
          {
            if (RemoteHost.Equals("127.0.0.1") || RemoteHost.Equals("localhost"))
            {
              SetLocalHost("127.0.0.1");
            }
            else if (useIPv6 && (RemoteHost.Equals("::1") || RemoteHost.Equals("0:0:0:0:0:0:0:1")))
            {
              SetLocalHost("::1");
            }
            else
              SetLocalHost(GetLocalHostName());
          }
          // Still null when no host was given; wildcard addresses are then used, with IPv6 going
          // through GetWaitCount only when IsWindowsPlatform returns true.
          if (localAddress == null) {
            if (useIPv6) {
              if (IsWindowsPlatform()) {
                localAddress = this.GetWaitCount();
              }
              else {
                localAddress = IPAddress.IPv6Any;
              }
            }
            else {
              localAddress = IPAddress.Any;
            }
          }

          localEndPoint = new IPEndPoint(localAddress, LocalPort); //note that localAddress needs to be valid at this point for this to work

          // Binding must come before IsRunningOnMono and Connect, because those options and the
          // connect act on the bound socket.
          udpSocket.Bind(localEndPoint);

          IsRunningOnMono();

          //If we're dependent on a connected socket then connect
          if (Connect) {
            ResolveRemoteEndPoint();
            udpSocket.Connect(remoteEndPoint);
          }
        }
        else {
          // An externally supplied socket is used as is: no bind, options or connect, only its
          // existing endpoints are recorded.
          localEndPoint = udpSocket.LocalEndPoint;
          remoteEndPoint = udpSocket.RemoteEndPoint;
        }
        // Non-blocking mode makes SendTo raise WSAEWOULDBLOCK instead of stalling, which SendData
        // turns into error 135 plus a background poll.
        udpSocket.Blocking = false;
        receiveEndPoint = null;

        //Allocate our receive buffer
        responsebuf = new byte[MaxPacketSize];

        BeginReceive(); //Kickoff asynchronous receive loop

        ReadyToSend = true;
      }
      catch (System.Exception e) {
        CloseSocket();
        throw new ErrorCodeException(e);
      }
    }

    /// <summary>
    /// Shutdown and Close failures are ignored so closing always completes. Setting udpSocket to
    /// null is what tells pending callbacks and the poll thread to stop.
    /// </summary>
    protected virtual void CloseSocket() {
      if (udpSocket != null) {
        try {
          udpSocket.Shutdown(SocketShutdown.Both);
        }
        catch {};
        try {
          udpSocket.Close();
        }
        catch {}
      }
      udpSocket = null;
      ReadyToSend = false;
    }

    internal void SetConnectOnOpen(bool c) {
      lock(SyncRoot){
        if (Active) {
          throw new ErrorCodeException(117, "Cannot change the property while control is Active.");
        }
        Connect = c;
      }
    }

    internal bool GetConnectOnOpen() {
      return Connect;
    }

    /// <summary>
    /// Takes effect only at the next OpenSocket, which sizes responsebuf from it; datagrams longer
    /// than this cannot be received in full.
    /// </summary>
    internal void SetPacketSize(int iMaxPacketSize) {
      lock(SyncRoot){
        if (Active) {
          throw new ErrorCodeException(112, "Cannot change the MaxPacketSize while control is Active.");
        }
        MaxPacketSize = iMaxPacketSize;
      }
    }

    internal int GetPacketSize() {
      return MaxPacketSize;
    }

    /// <summary>
    /// Null data or a zero size returns without error. The send is synchronous under SyncRoot. On
    /// success the byte count goes to the base class Touch, and ReadyToSend is restored.
    /// </summary>
    internal virtual void SendData(byte[] ba, int StartingOffset, int SizeInBytes) {
      if (ba == null || SizeInBytes == 0) return;
      lock(SyncRoot){
        if (!ReadyToSend) {
          throw new ErrorCodeException(135, "Operation would block.");
        }
        if (!Active) {
          throw new ErrorCodeException(109, "Control must be Active for this operation.");
        }

        try {
          ReadyToSend = false;
          ResolveRemoteEndPoint();
          udpSocket.SendTo(ba,StartingOffset,SizeInBytes,SocketFlags.None, remoteEndPoint);
          ((ClientBase)this).Touch(SizeInBytes);
          ReadyToSend = true;
        }
        catch (System.Exception e) {
          // Would-block leaves ReadyToSend false and starts doPollWait on the pool, passing the
          // current socket so the poll can tell if it has been replaced.
          if (e is SocketException && ErrorCodeException.ExtractErrorCode(e) == 10035) {//WSAEWOULDBLOCK
            ThreadPool.QueueUserWorkItem(callbackHandlerForPoll, udpSocket);
            throw new ErrorCodeException(135, "Operation would block.");
          }

          ReadyToSend = true;
          throw new ErrorCodeException(e);
        }
      }
    }

    /// <summary>
    /// Polls for writability in 10 ms steps until the socket accepts data, then restores
    /// ReadyToSend and calls OnConnected as a ready-to-send signal. Exits early if the socket was
    /// closed or swapped, and exceptions from OnConnected are swallowed.
    /// </summary>
    private void doPollWait(object s) {
      if (udpSocket == null || s != (object)udpSocket) return;
      while (!ReadyToSend) {
        try {
          ReadyToSend = udpSocket.Poll(10000, SelectMode.SelectWrite);
          base.WaitFor(1);
        }
        catch (System.Exception) {
          if (s != (object)udpSocket) return;
        }
      }
      lock(SyncRoot){
        if (s != (object)udpSocket) return;
        ReadyToSend = true;
        try {
          this.OnConnected();
        }
        catch {}//whatever user code does, we don't care...
        // Wakes any thread waiting on SyncRoot for send readiness.
        NetworkHelper.PulseMonitor(SyncRoot);
      }//end lock
    }

    /// <summary>
    /// Same as Send, but an empty array also returns early.
    /// </summary>
    internal virtual void SendPacket(byte[] ba) {
      if (ba == null || ba.Length == 0) return;
      this.SendData(ba, 0, ba.Length);
    }

    public bool GetReuseAddress() {
      return ShareLocalPort;
    }

    /// <summary>
    /// Stored only; it is applied as ReuseAddress when OpenSocket creates a socket.
    /// </summary>
    public void SetReuseAddress(bool b) {
      ShareLocalPort = b;
    }

    public override int GetLogLevel() {
      return logLevel;
    }

    public override void SetLogLevel(int level) {
      logLevel = level;
    }

    /// <summary>
    /// When Active, sizes above 2048 are applied immediately and failures become error 700. The
    /// field is updated only if that succeeds, and sizes of 2048 or less are kept but never
    /// applied.
    /// </summary>
    internal void SetInBufferSize(int n) {
      lock(SyncRoot){
        if (Active) {
          try {
            if (n > 2048)
              udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, n);
          }
          catch (System.Exception e) {
            string msg = "Could not set InBufferSize: " + ErrorCodeException.GetFullMessage(e);
            throw new ErrorCodeException(700, msg);
          }
        }
        IncomingPacketQueueSize = n;
      }
    }

    internal int GetInBufferSize() {
      return IncomingPacketQueueSize;
    }

    /// <summary>
    /// Same rules as SetInBufferSize, applied to the send buffer.
    /// </summary>
    internal void SetOutBufferSize(int n) {
      lock(SyncRoot){
        if (Active) {
          try {
            if (n > 2048)
              udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, n);
          }
          catch (System.Exception e) {
            string msg = "Could not set OutBufferSize: " + ErrorCodeException.GetFullMessage(e);
            throw new ErrorCodeException(700, msg);
          }
        }
        OutgoingPacketQueueSize = n;
      }
    }

    internal int GetOutBufferSize() {
      return OutgoingPacketQueueSize;
    }

    /// <summary>
    /// Blocks the caller until resolution finishes. Literal IP addresses are parsed directly, names
    /// go through asynchronous DNS, and the loop waits in 100 ms steps until OnLocalHostResolved
    /// sets localAddress or LastError. An empty host clears the bind address.
    /// </summary>
    internal void SetLocalHost(string host) {
      lock(SyncRoot){
        if (Active) {
          throw new ErrorCodeException(107, "Cannot change the LocalHost while control is Active.");
        }

        hCallback++;
        localAddress = null;
        localEndPoint = null;
        this.LocalHost = ((host != null) ? host : "");
        if (LocalHost.Length == 0) {
          return;
        }

        if (IPAddress.TryParse(host, out localAddress)) {
          // In automatic mode a literal local address also decides whether IPv6 is used.
          if (ipv6Mode == 2) useIPv6 = (localAddress.AddressFamily == AddressFamily.InterNetworkV6);
          return;
        }

        ResetState();
        base.LastError = null;

        Dns.BeginGetHostEntry(LocalHost, localHostCallback, hCallback);
        while (localAddress == null && base.LastError == null) {
          WaitFor(100);
        }
      }
    }

    /// <summary>
    /// Starts from the first resolved address, then prefers the first one in the wanted family, so
    /// a host with only IPv6 addresses still yields one when IPv4 is wanted. LocalHost is replaced
    /// by the chosen address's text.
    /// </summary>
    internal void OnLocalHostResolved(System.IAsyncResult ar) {
      IPHostEntry host;
      int i;
      lock(SyncRoot){
        if(!hCallback.Equals(ar.AsyncState)) {//stale callback.  Don't overwrite the hostname
          return;
        }

        try {
          host = Dns.EndGetHostEntry(ar);
          localAddress = host.AddressList[(int)0];
          for (i = 0; i < host.AddressList.Length; i++) {
            if (host.AddressList[i].AddressFamily == ((useIPv6) ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)) {
              localAddress = host.AddressList[i];
              break;
            }
          }
          if (ipv6Mode == 2)
            useIPv6 = (localAddress.AddressFamily == AddressFamily.InterNetworkV6);
          LocalHost = localAddress.ToString();
        }
        catch (System.Exception e) {
          base.LastError = new ErrorCodeException(e);
        }
        NetworkHelper.PulseMonitor(SyncRoot);
      }
    }

    /// <summary>
    /// While open, this is the bound address, which may be a wildcard; otherwise it is the machine
    /// name, or an empty string in IPv6 mode, not the configured LocalHost.
    /// </summary>
    internal string GetLocalHostAddress() {
      lock(SyncRoot){
        if (Active && udpSocket != null) {
          return ((IPEndPoint)udpSocket.LocalEndPoint).Address.ToString();
        }
        return GetLocalHostName();
      }
    }

    /// <summary>
    /// The new port is used by the next bind; port 0 lets the OS pick one, which GetLocalPort
    /// reports while Active.
    /// </summary>
    internal void SetLocalPort(int port) {
      lock(SyncRoot){
        if (Active) {
          throw new ErrorCodeException(106, "Cannot change the LocalPort at this time. A connection is in progress.");
        }
        localEndPoint = null;
        this.LocalPort = port;
      }
    }

    internal int GetLocalPort() {
      lock(SyncRoot){
        if (Active) {
          return ((IPEndPoint)udpSocket.LocalEndPoint).Port;
        }
        return this.LocalPort;
      }
    }

    /// <summary>Sets the name/IP address of the remote host.</summary>
    public virtual void SetRemoteHost(string host) {
      lock(SyncRoot){
        if (Active && Connect) {
          throw new ErrorCodeException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
        }

        hCallback++;
        remoteip = null;
        remoteEndPoint = null;
        this.RemoteHost = ((host != null) ? host : "");
        RemoteHostOrig = RemoteHost;
        if (RemoteHost.Length == 0) {
          return;
        }

        if (udpSocket != null) {
          int curbc = (int)udpSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast);
          if (curbc != 0)
            udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 0);
        }

        if (host.Equals("255.255.255.255")) {
          remoteip = IPAddress.Broadcast;
          if (udpSocket != null) {
            int curbc = (int)udpSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast);
            if (curbc != 1)
              udpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
          }
          return;
        }
        if (IPAddress.TryParse(RemoteHost, out remoteip)){
          if (ipv6Mode == 2){
            useIPv6 = remoteip.AddressFamily == AddressFamily.InterNetworkV6;
            // In automatic mode a family change drops a mismatched local address so the next open
            // does not bind IPv4 while targeting IPv6, or the reverse.
            if (localAddress != null && localAddress.AddressFamily != remoteip.AddressFamily) localAddress = null;
          }
          return; //we're done here...
        }

        base.LastError = null;

        Dns.BeginGetHostEntry(RemoteHost, remoteHostCallback, hCallback);
        while (remoteip == null && base.LastError == null) {
          WaitFor(100);
        }
      }
    }

    /// <summary>
    /// Unlike the local case, only an address of the wanted family is accepted. If none exists,
    /// error 102 is stored in LastError, which ends the waiting loop in SetRemoteHost.
    /// </summary>
    internal void OnRemoteHostResolved(System.IAsyncResult ar) {
      IPHostEntry host;
      int i;
      lock(SyncRoot){
        if(!hCallback.Equals(ar.AsyncState)) {//stale callback.  Don't overwrite the hostname
          return;
        }

        try {
          host = Dns.EndGetHostEntry(ar);
          for (i = 0; i < host.AddressList.Length; i++) {
            if (host.AddressList[i].AddressFamily == ((useIPv6) ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)) {
              remoteip = host.AddressList[i];
              break;
            }
          }
          if (ipv6Mode == 2 && remoteip != null) {
            useIPv6 = (remoteip.AddressFamily == AddressFamily.InterNetworkV6);
            if (localAddress != null &&  localAddress.AddressFamily != remoteip.AddressFamily) {
              localAddress = null;
            }
          }
          if (remoteip == null) {
            throw new ErrorCodeException(102, ((useIPv6) ? "IPv6 address" : "Address") + " not found for specified host.");
          }
          RemoteHost = remoteip.ToString();
        }
        catch (System.Exception e) {
          base.LastError = new ErrorCodeException(e);
        }
        NetworkHelper.PulseMonitor(SyncRoot);
      }
    }

    internal string GetRemoteHost() {
      return RemoteHost;
    }

    internal void SetRemotePort(int port) {
      lock(SyncRoot){
        if (Active && Connect) {
          throw new ErrorCodeException(100, "Cannot change the RemotePort at this time. A connection is in progress.");
        }
        remoteEndPoint = null;
        this.RemotePort = port;
      }
    }

    internal int GetRemotePort() {
      return RemotePort;
    }

    /// <summary>
    /// The pulse wakes an OnReceiveCompleted call that is holding a packet while receiving was
    /// false.
    /// </summary>
    public virtual void SetReceiveEnabled(bool ReceiveEvents) {
      lock(SyncRoot){
        receiving = ReceiveEvents;
        NetworkHelper.PulseMonitor(SyncRoot);
      }
    }

    public virtual bool IsReceiveEnabled() {
      return receiving;
    }

    /// <summary>
    /// Posts one asynchronous receive into responsebuf with a wildcard endpoint of the right
    /// family. It retries only when the post fails with ConnectionReset and stops on any other
    /// error, after reporting each failure through FireError.
    /// </summary>
    internal void BeginReceive() {
      bool active = false;
      while (udpSocket != null && !active) {//hook an active reception
        try {
          if (useIPv6)
            receiveEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
          else
            receiveEndPoint = new IPEndPoint(IPAddress.Any, 0);

          // The message form also returns the packet's destination address, stored in destip.
          if (CaptureIPPacketInfo)
            udpSocket.BeginReceiveMessageFrom(responsebuf, 0, MaxPacketSize, SocketFlags.None, ref receiveEndPoint, receiveCallback, udpSocket);
          else
            udpSocket.BeginReceiveFrom(responsebuf, 0, MaxPacketSize, SocketFlags.None, ref receiveEndPoint, receiveCallback, udpSocket);
          active = true;//exit loop
        }
        catch (System.Exception e) {
          ErrorCodeException f = new ErrorCodeException(e);
          FireError(f.GetErrorCode(),f.GetDescription());
          if (!(e is SocketException) || ((SocketException)e).SocketErrorCode != SocketError.ConnectionReset)
            break;//only a reset left by an earlier send is passed over
        }
      }
    }

    /// <summary>
    /// Ignores completions for a socket that has since been closed or replaced. It copies exactly
    /// rc bytes out of the shared buffer, since the next receive overwrites it. It then counts the
    /// bytes, delivers the packet, and re-arms BeginReceive, which runs after both success and
    /// socket errors.
    /// </summary>
    private void OnReceiveCompleted(System.IAsyncResult ar) {
      int rc;
      SocketFlags flags;
      IPPacketInformation packetInformation;
      lock(SyncRoot){
        if(ar.AsyncState != (object)udpSocket) return;
        try {
          rc = 0;
          if (CaptureIPPacketInfo) {
            flags = SocketFlags.None;
            rc = udpSocket.EndReceiveMessageFrom(ar, ref flags, ref receiveEndPoint, out packetInformation);
            destip = packetInformation.Address;
          }
          else {
            rc = udpSocket.EndReceiveFrom(ar, ref receiveEndPoint);
          }
          // Holds the lock while waiting, but WaitMonitor lets SetReceiveEnabled pulse it. A
          // socket change during the wait abandons the packet and ends the loop.
          while (!receiving){//held off for whatever reason...
            NetworkHelper.WaitMonitor(SyncRoot, 100);
            if(ar.AsyncState != (object)udpSocket) return;
          }

          byte[] rs = new byte[rc];
          Array.Copy(responsebuf, 0, rs, 0, rc);

          ((ClientBase)this).Touch(rc);
          IPEndPoint iep = (IPEndPoint)receiveEndPoint;
          string rh = iep.Address.ToString();
          int rp = iep.Port;
          this.OnDataReceived(rs, rh, rp);

          // OnDataReceived may have closed or replaced the socket, so the loop stops here instead
          // of posting a receive on it.
          if(ar.AsyncState != (object)udpSocket) return;
        }
        catch (System.Exception e) {
          // Would-block and not-a-socket errors are ignored quietly. A reset is reported as the
          // destination being unreachable, and other socket errors are reported with their
          // message. Non-socket exceptions are swallowed, and receiving still resumes.
          if(e is SocketException) {
            int socketError = ((SocketException)e).ErrorCode;
            const int WSAEWOULDBLOCK = 10035;
            const int WSAENOTSOCK = 10038;
            const int WSWSAECONNRESET = 10054;
            switch(socketError) {
            case WSAEWOULDBLOCK:
              break;
            case WSAENOTSOCK:
              break;
            case WSWSAECONNRESET:
              this.ReportError(socketError, "Destination unreachable (service unavailable?).");
              break;
            default:
              this.ReportError(socketError, "Winsock error in recv(): " + e.Message);
              break;
            }
          }
        }
        BeginReceive();
      }
    }

    public virtual void ReportError(int kaa, string eo) {
      FireError(kaa, eo);
    }

    /// <summary>
    /// Called under SyncRoot with a fresh copy of the packet and the sender's address and port; it
    /// does nothing here.
    /// </summary>
    public virtual void OnDataReceived(byte[] data, string srcIP, int srcPort) {
    }

    public virtual void OnConnected() {}

    /// <summary>
    /// Does nothing here, so errors from BeginReceive and ReportError are dropped unless a subclass
    /// handles them.
    /// </summary>
    public override void FireError(int erc, string et) {
    }

  }
}
