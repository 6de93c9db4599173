using System;
using System.Net.Sockets;
using System.Collections;
using System.Windows.Forms;

namespace Asn1Codec
{ 
  internal class SecureServer: ConnectionBase2
  {
    protected internal int MaxConnections = 100000;
    private bool shuttingDown = false;
    protected internal bool Enabled = false;
    protected internal IUploadEvents EventSink = null;
    protected internal SessionCache Options = new SessionCache();
    private int preferredDHGroupBits = 1024;

    public Hashtable Connections = new Hashtable();
    public ObjectList ClosedConnections = new ObjectList();

    private byte[] hostKey = SecurityProviderBase.EmptyBytes;

    private bool secureMode = false;
    
    private int timeout = 0;
    private int connectionTimeout = 0;
    private int maxLineLength = 2048;
    private int idleTimeout = 0;

    private string allowedClients = "*";

    private IRedirectEvents serverEvents = null;

    public SecureServer(object owner, object context): base(owner, context)
    {
      if (owner is IRedirectEvents) {
        serverEvents = (IRedirectEvents)owner;
      }

      Initialize();
      
      if (owner is IUploadEvents)
      {
        EventSink = (IUploadEvents)owner;
        Ob(false);
        try
        {
          Oi(3);
        }
        catch (ErrorCodeException) { }
      }
    }
    
    public override void Reset()
    {
      Initialize();
    }
    
    private void Initialize()
    {
      MaxConnections = 100000;
      shuttingDown = false;
      this.Enabled = false;

      Options = new SessionCache();

      preferredDHGroupBits = 1024;

      Connections = new Hashtable();
      ClosedConnections = new ObjectList();

      hostKey = SecurityProviderBase.EmptyBytes;
      secureMode = false;

      timeout = 0;
      connectionTimeout = 0;
      maxLineLength = 2048;
      SetWaitCount(0);
      if (EnvironmentInfo.GetOsMajorVersion() >= 6) {
        gA(65536);
        Ls(16384);
      }
      base.R = false;
      T = true;
    }
    
    public override void ReleaseResources(bool disposing)
    {
      if (disposing && !IsDisposed) Shutdown();
      base.ReleaseResources(disposing);
    }
    
    public void WriteToConnection(object connectionId, byte[] data)
    {
      GetConnection(connectionId).gi(data);
    }
    
    public void CloseConnection(object connectionId)
    {
      GetConnection(connectionId).gP(false);
    }
    
    public virtual void Shutdown()
    {
      object syncRoot;
      System.Threading.Monitor.Enter(syncRoot = SyncRoot);

      try
      {
        if (shuttingDown) {
          return;
        }
        shuttingDown = true;

        try
        {
          Start(false);
        }
        catch (ErrorCodeException)
        {
        }
      }
      finally
      {
        System.Threading.Monitor.Exit(syncRoot);
      }

      try
      {
        while (ClosedConnections.Y() < Connections.Count)
        {
          WaitRemaining();
        }
        
        Hashtable snapshot = (Hashtable)Connections.Clone();
        object key;
        System.Collections.IEnumerator keys = snapshot.Keys.GetEnumerator();
        while(keys.MoveNext()) {
          key = keys.Current;
          if (Connections.ContainsKey(key) == true) {
            GetConnection(key).t(false, false);
          }
        }

        while(Connections.Count > 0)
        {
          WaitRemaining();
        }

        ClosedConnections.Clear();
      }
      finally
      {
        shuttingDown = false;
      }
    }

    public override void SetEnabled(bool enabled)
    {
      this.Enabled = enabled;
    }

    public override bool IsEnabled()
    {
      return this.Enabled;
    }

    protected internal override string ApplyConfig(ConfigReader setting)
    {
      if (setting.Y("MaxConnections")) {
        if (setting.a()) return "" + GetMaxConnections();
        SetMaxConnections(setting.Y());
      } else if (setting.Y("MaxLineLength") || setting.Y("DefaultMaxLineLength")) {
        if (setting.a()) return "" + GetBufferSize();
        SetBufferSize(setting.Y());
      } else if (setting.Y("PreferredDHGroupBits")) {
        if (setting.a()) return "" + preferredDHGroupBits;
        preferredDHGroupBits = setting.Y();
      } else if (setting.Y("SSLProvider")) {
        if (setting.a()) return "" + rK();
        rK(setting.N());
      } else if (setting.Y("SSLCipherStrength")) {
        if (setting.a()) return "" + ry();
        ry(setting.Y());
      } else if (setting.Y("SSLEnabledProtocols")) {
        if (setting.a()) return "" + rw();
        rw(setting.Y());
      } else if (setting.Y("SSLEnabledCipherSuites") || setting.Y("DefaultSSLEnabledCipherSuites")) {
        if (TextUtil.ky(setting.B())) {
          if (setting.a()) return CK();
          Oz(setting.G());
        } else {
          ClientConnection connection = (ClientConnection)GetConnection(setting.B());
          if (setting.a()) return connection.F();
          connection.X(setting.N());
        }
      } else if (setting.Y("SSLSecurityFlags")) {
        if (setting.a()) return "" + rS();
        rS(setting.Y());
      } else if (setting.Y("SSLClientMode")) {
        if (setting.a()) return "" + ri();
        Ob(setting.M());
      } else if (setting.Y("KeepAlive")) {
        if (setting.a()) return "" + rj();
        rv(setting.M());
      } else if (setting.Y("Linger")) {
        if (setting.a()) return "" + yD();
        gC(setting.M());
      } else if (setting.Y("DefaultConnectionTimeout")) {
        if (setting.a()) return "" + GetConnectionTimeout();
        SetConnectionTimeout(setting.Y());
      } else if (setting.Y("AllowedClients")) {
        if (setting.a()) return GetAllowedClients();
        SetAllowedClients(setting.N());
      } else if (setting.Y("DefaultIdleTimeout")) {
        if (setting.a()) return "" + GetIdleTimeout();
        SetIdleTimeout(setting.Y());
      } else if (setting.Y("IdleTimeout")) {
        if (!TextUtil.ky(setting.B())) {
          ConnectionHandler connection = GetConnection(setting.B());
          if (setting.a()) return "" + connection.GetInterval();
          connection.SetInterval(setting.Y());
        }
      } else if ((setting.Y("SSLNegotiatedVersion") || setting.Y("SSLNegotiatedCipher") || setting.Y("SSLNegotiatedCipherSuite") || setting.Y("SSLNegotiatedKeySize") || setting.Y("SSLNegotiatedKeyExchange") || setting.Y("SSLNegotiatedKeyExchangeSize")) && setting.a()) {
        if (!TextUtil.ky(setting.B())) {
          ConnectionHandler connection = GetConnection(setting.B());
          return connection.V(setting.j());
        }
      } else return base.ApplyConfig(setting);

      return "";
    }
    
    public byte[] GetHostKey()
    {
      return hostKey;
    }
    
    public bool IsSecureMode()
    {
      return secureMode;
    }
    
    public void SetSecureMode(bool value)
    {
      secureMode = value;
    }
    
    public string GetAllowedClients()
    {
      return allowedClients;
    }
    
    public void SetAllowedClients(string value)
    {
      allowedClients = value;
    }
    
    public int GetTimeout()
    {
      return timeout;
    }
    
    public virtual void SetTimeout(int value)
    {
      timeout = value;
      SocketOptions.rN(value > 0);
    }
    
    public int GetConnectionTimeout()
    {
      return connectionTimeout;
    }
    
    public void SetConnectionTimeout(int value)
    {
      connectionTimeout = value;
    }
    
    public virtual int GetIdleTimeout()
    {
      return idleTimeout;
    }
    
    public virtual void SetIdleTimeout(int value)
    {
      idleTimeout = value;
    }
    
    public int GetBufferSize()
    {
      return maxLineLength;
    }
    
    public void SetBufferSize(int value)
    {
      maxLineLength = value;
    }

    protected internal override bool HasCapacity()
    {
      return Connections.Count < MaxConnections;
    }

    public override void Start(bool active)
    {
      if (active && Ch()) {
        if (rC() == null) {
          String message = "A valid certificate is required before the server can be activated.";
          throw new ErrorCodeException(282, message);
        }
        ConnectionHandler.b(HasPendingState(), CK());
      }
      base.Start(active);
    }

    protected internal override bool TryAccept(System.Net.Sockets.Socket socket)
    {
      bool[] accept = new bool[]{Connections.Count < MaxConnections};
      
      accept[0] = accept[0] && IsAllowedClient(NetworkHelper.GetRemoteAddress(socket));

      OnAuthenticate(NetworkHelper.GetRemoteAddress(socket), NetworkHelper.GetRemotePort(socket), accept);

      if (accept[0])
      {
        string connectionId = "" + socket.GetHashCode();
        ConnectionHandler connection = CreateConnection(socket, connectionId);
        connection.SetUseMasterThread(false);

        connection.SetWaitCount(GetTimeout());
        connection.X(GetConnectionTimeout());
        connection.gM(GetHostKey());
        connection.OH(IsSecureMode());
        
        connection.gT(GetBufferSize());
        
        connection.gC(yD());
        connection.ge(yQ());
        connection.gf(yF());
        connection.gq(yi());
        connection.rv(rj());
        connection.Ls(yw());
        connection.gA(yR());
        connection.OP(CO());
        connection.LO(yb());
        
        connection.SetStateValue(GetStateCode());
        connection.SetStateMessage(GetStateMessage());
        connection.SetThreadCulture(IsRunningOnMono());
        connection.SetThreadUICulture(GetLastError());
        connection.M(a());
        connection.SetStateFlags(StateFlags);
        
        connection.Ou(Cw());
        connection.ry(ry());
        connection.Oz(CK());
        connection.rw(rw());
        connection.e(F());
        connection.OO(Z());
        connection.Os(b());
        connection.q(GetStateCode());
        connection.rS(rS());
        
        connection.ON(Cl());
        connection.Oi(CD());
        
        connection.Ou(Cw());
        connection.Ob(false);
        
        connection.ri(rC());
        connection.Og(CU());
        connection.SetEnabled(IsEnabled());
        connection.Ow(this);
        connection.OC(CQ());
        connection.aex = preferredDHGroupBits;
        
        connection.SetInterval(GetIdleTimeout());
        connection.OX(Ci());        

        connection.V(HasPendingState());

        connection.OL(CC());

        NetworkHelper.SetDictionaryValue(Connections, connectionId, connection);
        System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RunConnection), connection);
      }

      return accept[0];
    }
    
    protected internal virtual void RunConnection(object state)
    {
      ClientConnection connection;

      try
      {
        if (!TextUtil.ky(GetLastError()))
        {
          System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(GetLastError());
        }
        if (!TextUtil.ky(IsRunningOnMono()))
        {
          System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(IsRunningOnMono());
        }
      }
      catch {}
      
      connection = (ClientConnection)state;
      object syncRoot;
      System.Threading.Monitor.Enter(syncRoot = connection.GetSyncRoot());

      try
      {
        connection.t(true, false);
      }
      finally
      {
        System.Threading.Monitor.Exit(syncRoot);
      }
    }

    protected internal virtual ConnectionHandler CreateConnection(System.Net.Sockets.Socket socket, string connectionId)
    {
      ClientConnection connection = new ClientConnection(this, socket, SyncRoot, connectionId);
      connection.gs(Options);
      return connection;
    }

    public void SetMaxConnections(int value)
    {
      object syncRoot;
      System.Threading.Monitor.Enter(syncRoot = SyncRoot);
      try
      {
        MaxConnections = value;
      }
      finally
      {
        System.Threading.Monitor.Exit(syncRoot);
      }
    }

    public int GetMaxConnections()
    {
      object syncRoot;
      System.Threading.Monitor.Enter(syncRoot = SyncRoot);
      try
      {
        return MaxConnections;
      }
      finally
      {
        System.Threading.Monitor.Exit(syncRoot);
      }
    }

    protected internal ConnectionHandler GetConnection(object connectionId)
    {
      Object connection = null;

      object syncRoot;
      System.Threading.Monitor.Enter(syncRoot = SyncRoot);
      try
      {
        connection = Connections[connectionId];
      }
      finally
      {
        System.Threading.Monitor.Exit(syncRoot);
      }

      if (connection == null)
      {
        throw new ErrorCodeException(126, "Invalid connectionID.");
      }
      return (ConnectionHandler)connection;
    }

    public bool IsValidName(string name)
    {
      if (name.Contains(":")) return false;
      int index = 0;
      for (;index < name.Length;index++) {
        if ((name[index] >= 'a' && name[index] <= 'z') || (name[index] >= 'A' && name[index] <= 'Z') || (name[index] == '-')) {
          return true;
        }
      }
      return false;
    }

    public bool IsAllowedClient(string address)
    {
      if (allowedClients == null || allowedClients.Equals("*") || allowedClients.Trim().Equals("")) return true;

      string[] patterns = TextUtil.s(allowedClients, ",");
      for (int i = 0;i < patterns.Length;i++) {
        string pattern = patterns[i].Trim();
        if (WildcardMatcher.IsMatch(address, pattern)) return true;
        if (IsValidName(pattern)) {
          string[] hostAddresses = NetworkHelper.GetHostAddressTexts(pattern);
          for (int j = 0;j < hostAddresses.Length;j++) {
            if (hostAddresses[j].ToString().Equals(address)) return true;
          }
        }
      }
      return false;
    }

    protected internal virtual void OnAuthenticate(string address, int port, bool[] accept)
    {
      if (serverEvents != null)
      {
        serverEvents.SetRedirectFlags(address, port, accept);
      }
    }
   
    public void HandleDisconnect(object connectionId, int code, string description)
    {
      if (Connections.ContainsKey(connectionId))
      {
        if (code == 0)
        {
          ClosedConnections.Add(connectionId);
        }
        OnDisconnected((string)connectionId, code, description);
        if (code != 0 && Connections.ContainsKey(connectionId))
        {
          Connections.Remove(connectionId);
        }
      }
    }
    
    protected internal virtual void OnDisconnected(string connectionId, int code, string description)
    {
      if (serverEvents != null)
      {
        serverEvents.SetRedirect(connectionId, code, description);
      }
    }
    
    public void ReceiveData(object connectionId, byte[] data, bool endOfLine)
    {
      OnDataReceived((string)connectionId, data, endOfLine);
    }
    
    protected internal virtual void OnDataReceived(string connectionId, byte[] data, bool endOfLine)
    {
      if (serverEvents != null)
      {
        serverEvents.SetRedirectBody(connectionId, data, endOfLine);
      }
    }
    
    public void RemoveConnection(object connectionId, int code, string description)
    {
      if (Connections.ContainsKey(connectionId))
      {
        OnConnectionClosed((string)connectionId, code, description);
        object syncRoot;
        System.Threading.Monitor.Enter(syncRoot = SyncRoot);
        try
        {
          if (ClosedConnections.Contains(connectionId))
          {
            ClosedConnections.W(connectionId);
          }
          Connections.Remove(connectionId);
        }
        finally
        {
          System.Threading.Monitor.Exit(syncRoot);
        }
      }
    }
    
    protected internal virtual void OnConnectionClosed(string connectionId, int code, string description)
    {
      if (serverEvents != null)
      {
        serverEvents.SetRedirectTarget(connectionId, code, description);
      }
    }
    
    public void NotifyClosed(object connectionId)
    {
      OnClosed((string)connectionId);
    }
    
    public virtual void OnClosed(string connectionId)
    {
      if (serverEvents != null)
      {
        serverEvents.SetRedirectUrl(connectionId);
      }
    }
    
    public void ReportError(object connectionId, int code, string description)
    {
      OnError((string)connectionId, code, description);
    }
    
    protected internal virtual void OnError(string connectionId, int code, string description)
    {
      if (serverEvents != null)
      {
        serverEvents.SetRedirectPort(connectionId, code, connectionId + ": " + description);
      }
    }

    public override void FireError(int code, string description)
    {
      OnError("0", code, description);
    }

    public virtual void OnMessage(object connectionId, string text)
    {
      if (EventSink != null)
      {
        EventSink.SetFileName((string)connectionId, text);
      }
    }

    public virtual void OnHandshake(object connectionId, byte[] data, string first, string second, string third, bool[] flags)
    {
      if (EventSink != null)
      {
        EventSink.SendFile((string)connectionId, data, first, second, third, flags);
      }
    }

    public virtual void OnDirectoryListing(object connectionId, string first, string second, int[] numbers, string[] names, string[] values, string[] extras)
    {
      if (EventSink != null)
      {
        EventSink.SendFields((string)connectionId, first, second, numbers, names, values, extras);
      }
    }

    internal override void WaitFor(int interval)
    {
      base.WaitFor(interval);

      Hashtable snapshot = (Hashtable)Connections.Clone();
      object key;
      System.Collections.IEnumerator keys = snapshot.Keys.GetEnumerator();
      while(keys.MoveNext()) {
        key = keys.Current;
        ConnectionHandler connection = (ConnectionHandler)snapshot[key];
        if (connection != null && connection.GetInterval() > 0) {
          connection.WaitFor(interval);
        }
      }
    }

  }

  internal sealed class MailboxAddress: CloneableBase
  {
    public MailboxAddress(): this("", "", "", 0) {}
    public MailboxAddress(string address): this("", address, "", 0) {}
    public MailboxAddress(string address, int rank): this("", address, "", rank) {}

    private string displayName = "";
    private string address = "";
    private string comment = "";
    private int rank = 0;

    public MailboxAddress(string displayName, string address, string comment, int rank)
    {
      this.displayName = displayName;
      this.address = address;
      this.comment = comment;
      this.rank = rank;
    }

    public string GetDisplayName()
    {
      return displayName;
    }

    public string GetAddress()
    {
      return address;
    }

    public string GetComment()
    {
      return comment;
    }

    public int GetRank()
    {
      return rank;
    }

    public void SetDisplayName(string value)
    {
      displayName = value;
    }

    public void SetAddress(string value)
    {
      address = value;
    }

    public void SetComment(string value)
    {
      comment = value;
    }

    public void SetRank(int value)
    {
      rank = value;
    }

    public string FormatAddress()
    {
      if (displayName.Length > 0) {
        return "\"" + displayName + "\" <" + address + ">";
      } else {
        return address;
      }
    }

    public override bool Equals(object obj)
    {
      if (obj is MailboxAddress)
      {
        MailboxAddress other = (MailboxAddress)obj;
        return address.Equals(other.GetAddress()) && rank == other.GetRank();
      }
      return false;
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }

    public override object Clone()
    {
      return MemberwiseClone();
    }
  }
  
  internal sealed class NameValuePair: CloneableBase
  {
    private string name;
    private string value;
    private bool enabled;

    public NameValuePair(): this("", "") {}
    public NameValuePair(string name, string value): this(name, value, true) {}

    public NameValuePair(string name, string value, bool enabled)
    {
      this.name = name;
      this.value = value;
      this.enabled = enabled;
    }

    public string GetName()
    {
      return name;
    }

    public string GetValue()
    {
      return value;
    }

    public bool IsEnabled()
    {
      return enabled;
    }

    public void SetName(string name)
    {
      this.name = name;
    }

    public void SetValue(string value)
    {
      this.value = value;
    }

    public override object Clone()
    {
      return MemberwiseClone();
    }
  }

  internal abstract class SaslMechanism
  {
    public void SetWrapMode(int mode)
    {
      WrapMode = mode;
    }

    public abstract String BuildResponse(String user, String secret, String authorization);
    protected internal int WrapMode = -1;

    protected SaslMechanism() {}
  }

  internal sealed class PlainSaslMechanism: SaslMechanism
  {
    public override string BuildResponse(String user, String secret, String authorization)
    {
      string response = authorization + "\0" + user + "\0" + secret;
      if (WrapMode != -1) {
        response = TextUtil.t(WrapMode, response);
        if (WrapMode == 1) response = response.Replace("\r", "").Replace("\n", "");
      }
      return response;
    }
  }

  internal sealed class XOAuth2Mechanism: SaslMechanism
  {
    public override string BuildResponse(String user, String secret, String authorization)
    {
      if (!authorization.StartsWith("Bearer ", System.StringComparison.Ordinal)) authorization = "Bearer " + authorization;
      string response = "user=" + user + "\u0001" + "auth=" + authorization + "\u0001" + "\u0001";
      if (WrapMode != -1) {
        response = TextUtil.kV(TextUtil.e(TextUtil.kH(response), false));
      }
      return response;
    }
  }
  
  internal sealed class AddressListParser
  {
    public static void ReplaceAddresses(ObjectList list, string text, int rank)
    {
      for (int i = (list.Y() - 1);i >= 0;i--)
      {
        if (((MailboxAddress)list.e(i)).GetRank() == rank) {
          list.t(i);
        }
      }

      AddressListParser parser = new AddressListParser(text);
      while (parser.ReadNextAddress()) {
        list.Add(new MailboxAddress(parser.GetName(), parser.GetAddress(), "", rank)); 
      }
    }

    public static string FormatAddresses(ObjectList list, int rank)
    {
      TextBuffer buffer = new TextBuffer();
      for (int i = 0;i < list.Y();i++) {
        MailboxAddress entry = (MailboxAddress)list.F(i);
        if (entry.GetRank() == rank) {
          if (buffer.GetLength() > 0)
            buffer.AppendText(", ");
          buffer.AppendText(entry.FormatAddress());
        }
      }
      return buffer.ToText();
    }

    private int state = 0;
    private int position = 0;
    private int length = 0;

    private char[] chars = null;

    private string address = "";
    private string name = "";

    internal AddressListParser(string text)
    {
      chars = text.ToCharArray();
      length = chars.Length;
    }

    public bool ReadNextAddress()
    {
      if (position == length)
      {
        return false;
      }

      name = address = "";

      int start = position;
      int end = position;
      bool inQuotes = false;

      for (; position < length;)
      {
        char ch = chars[position++];
        
        if (Char.IsWhiteSpace(ch))
        {
          continue;
        }

        switch (state)
        {
          case 0:
            if (ch == ',' || ch == ';') {
              continue;
            }
            start = position - 1;
            state = 1;
            goto case 1;
          case 1:
            if (ch == '<' && end > start && !inQuotes)
            {
              if (chars[start] == '"')
              {
                start++;
              }
              if (chars[end - 1] == '"')
              {
                end--;
              }
              name = new String(chars, start, end - start);
              start = position - 1;
              state = 2;
              goto case 2;
            }
            if (!Char.IsWhiteSpace(ch))
            {
              if (ch == '"')
              {
                inQuotes = !inQuotes;
              }
              if (!inQuotes && (ch == ',' || ch == ';'))
              {
                if (chars[start] == '<')
                {
                  start++;
                }
                if (chars[end - 1] == '>')
                {
                  end--;
                }
                address = new String(chars, start, end - start);
                state = 0;
                return true;
              }
              if (ch == '\\' && inQuotes != false && position < length) position++;  // Skip escaped character
            }
            end = position;
            break;
          case 2:
            if (!Char.IsWhiteSpace(ch))
            {
              if (ch == ',' || ch == ';')
              {
                if (chars[start] == '<')
                {
                  start++;
                }
                if (chars[end - 1] == '>')
                {
                  end--;
                }
                address = new String(chars, start, end - start);
                state = 0;
                return true;
              }
              end = position;
            }
            else {
              end = position;
            }
            break;
        }
      }

      // If we get here we have reached the end of the string,
      // so what remains is the last address. 
      if (start != end) {
        if (chars[start] == '<') {
          start++;
        }
        if (chars[end - 1] == '>') {
          end--;
        }
        address = new string(chars, start, end - start);
      }
      return (start != end);
    }

    public string GetAddress()
    {
      return address;
    }

    public string GetName()
    {
      return name;
    }
  }
}
