using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Asn1Codec
{
	/// <summary>
	/// Base of the TCP (and TLS) client components. It owns the socket object (a TcpConnection that calls
	/// back into it), connects to the remote host directly or through a firewall (HTTP tunnel, SOCKS4/4A,
	/// SOCKS5), starts TLS (internal engine or the platform provider), sends, receives, waits with the
	/// component timeout and turns the socket callbacks into the component events (connected, disconnected,
	/// data in, data sent, ready to send, error, connection status, TLS status and server authentication).
	/// Events raised on another thread than the component's master thread are handed to it through an
	/// ActionQueue and fire while the master thread waits.
	/// </summary>
	internal class ConnectionHandler : ClientBase, ISslEvents
	{
		// length of the data delivered in the spare buffer (set by the socket object)
		public int agb = 0;
		// preferred Diffie-Hellman group size for the TLS server side
		public int aex = 1024;
		// TLS start mode in effect for the current connection (0 automatic, 1 implicit, 2 explicit, 3 none)
		protected internal int afr = 3;
		// send readiness: 1 when data can be sent, 0 after a send would have blocked
		protected internal int afp = 1;
		// use the system security provider (SSPI) for NTLM/Kerberos authentication
		protected internal bool E = false;
		// deliver received data in one reused buffer instead of a new array per chunk
		public bool UseSpareBuffer = false;

		private TcpConnection channel = null;
		private Socket acceptedSocket = null;
		private ActionQueue actions = null;

		private string remoteHost = "";
		private int remotePort = 0;
		private string localHost = "";
		private int localPort = 0;
		private FirewallSettings firewall = null;

		private byte[] eol = SecurityProviderBase.EmptyBytes;
		private bool singleLineMode = false;
		private int maxLineLength = 2048;
		private bool acceptData = true;
		private bool linger = true;
		private int lingerTime = 0;
		private bool keepAlive = false;
		private int keepAliveTime = 0;
		private int keepAliveInterval = 0;
		private int inBufferSize = 0;
		private int outBufferSize = 0;
		private int maxReadRate = 0;
		private bool closeStreamAfterTransfer = true;
		private int connectTimeout = 0;
		protected internal bool sendBlocking = true;

		private int sslStartMode = 3;
		private bool sslClientMode = true;
		private int sslProvider = 0;
		private bool forceInternalSsl = false;
		private CertificateRecord sslCert = null;
		private int sslCipherStrength = 0;
		private int sslEnabledProtocols = 16320;
		private string sslCipherSuites = "*";
		private int sslSecurityFlags = 0;
		private bool requestClientCert = false;
		protected internal bool sslAllowWeakDh = false;
		private string tls12SignatureAlgorithms = "";
		protected internal string tls12SupportedGroups = "";
		private string tls13SignatureSchemes = "";
		private string tls13KeyShareGroups = "";
		private string trustedCerts = "";
		private bool checkCrl = false;
		private string alpnProtocols = "";
		protected internal SessionCache sslSessionCache = null;
		private string kerberosSpn = "";
		private NtlmAuthenticator authenticator = null;

		private bool tcpConnected = false;
		private bool connectPending = false;
		private bool blockingConnect = false;
		private bool connectedFired = false;
		private bool firewallActive = false;
		private bool asyncSslPending = false;
		private bool handshakeDone = false;
		private ErrorCodeException handshakeError = null;
		private long handshakeStart = 0;
		private int dataLength = 0;
		private bool idleClosing = false;
		private MemoryStream firewallInput = null;

		internal ConnectionHandler(object owner, object context) : this(owner, null, context)
		{
		}

		internal ConnectionHandler(object owner, Socket socket, object context) : base(context)
		{
			EventSink = owner as IEventSink;
			acceptedSocket = socket;
			actions = new ActionQueue(this);
			channel = new TcpConnection(this, socket, SyncRoot);
			InitializeDefaults();
		}

		private void InitializeDefaults()
		{
			remoteHost = "";
			remotePort = 0;
			localHost = "";
			localPort = 0;
			firewall = null;
			eol = SecurityProviderBase.EmptyBytes;
			singleLineMode = false;
			maxLineLength = 2048;
			acceptData = true;
			linger = true;
			lingerTime = 0;
			keepAlive = false;
			keepAliveTime = 0;
			keepAliveInterval = 0;
			inBufferSize = 0;
			outBufferSize = 0;
			maxReadRate = 0;
			closeStreamAfterTransfer = true;
			connectTimeout = 0;
			sendBlocking = true;
			sslStartMode = 3;
			sslClientMode = true;
			sslProvider = 0;
			forceInternalSsl = false;
			sslCert = null;
			sslCipherStrength = 0;
			sslEnabledProtocols = 16320;
			sslCipherSuites = "*";
			sslSecurityFlags = 0;
			requestClientCert = false;
			sslAllowWeakDh = false;
			tls12SignatureAlgorithms = "";
			tls12SupportedGroups = "";
			tls13SignatureSchemes = "";
			tls13KeyShareGroups = "";
			trustedCerts = "";
			checkCrl = false;
			alpnProtocols = "";
			kerberosSpn = "";
			aex = 1024;
			afp = 1;
			if (channel != null)
			{
				channel.SetDelimiter(eol);
				channel.SetMasked(false);
				channel.SetMaxChunkSize(maxLineLength);
				channel.SetAutoProcess(true);
				channel.SetBlocking(true);
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Owner, reset, dispose

		/// <summary>Sets the component object the events are reported to.</summary>
		public virtual void SetOwner(object value)
		{
			EventSink = value as IEventSink;
		}

		/// <summary>Disconnects and returns the connection settings to their defaults.</summary>
		public virtual void Reset()
		{
			try
			{
				if (!yx())
				{
					t(false, false);
				}
			}
			catch (ErrorCodeException)
			{
			}
			lock (SyncRoot)
			{
				InitializeDefaults();
			}
		}

		/// <summary>Interrupts the operation in progress.</summary>
		public virtual void Cancel()
		{
			Interrupt();
		}

		/// <summary>Interrupts the operation in progress (it fails with error 301).</summary>
		public void rg()
		{
			RaiseInterrupt();
		}

		/// <summary>Ends an operation: the thread that started it stops being the master thread.</summary>
		public void rr()
		{
			PopMasterThread();
		}

		public override void ReleaseResources(bool disposing)
		{
			Dispose(disposing);
		}

		/// <summary>Closes the connection and releases the socket object.</summary>
		public virtual void Dispose(bool disposing)
		{
			if (disposing && !IsDisposed)
			{
				try
				{
					if (channel != null && channel.GetActiveSocket() != null)
					{
						channel.SetFlags(false, false);
					}
				}
				catch (Exception)
				{
				}
				try
				{
					CloseRecordFile();
				}
				catch (Exception)
				{
				}
				if (channel != null)
				{
					channel.Dispose();
				}
			}
			base.ReleaseResources(disposing);
		}

		// ----------------------------------------------------------------------------------------------
		// Settings inherited names that callers expect with other return types

		/// <summary>The code-page mode of the component text (0 default, 1 multi-byte Japanese).</summary>
		public new int GetStateCode()
		{
			return ((SecurityProviderBase)this).GetStateCode();
		}

		/// <summary>The charset name of the component text.</summary>
		public new string GetStateMessage()
		{
			return ((SecurityProviderBase)this).GetStateMessage();
		}

		/// <summary>Sets the code-page mode of the component text.</summary>
		public void q(int mode)
		{
			SetStateValue(mode);
		}

		// ----------------------------------------------------------------------------------------------
		// Remote and local endpoint

		/// <summary>Sets the host (name or address) to connect to.</summary>
		public void SetRemoteHost(string value)
		{
			lock (SyncRoot)
			{
				if (connectPending || tcpConnected)
				{
					throw new ErrorCodeException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
				}
				remoteHost = value == null ? "" : value.Trim();
			}
		}

		/// <summary>The remote host: the peer address while connected, otherwise the host set.</summary>
		public string yy()
		{
			lock (SyncRoot)
			{
				if ((tcpConnected || acceptedSocket != null) && !firewallActive && channel.GetActiveSocket() != null)
				{
					return channel.GetRemoteHost();
				}
				return remoteHost;
			}
		}

		/// <summary>Sets the remote port.</summary>
		public void gV(int value)
		{
			lock (SyncRoot)
			{
				if (connectPending || tcpConnected)
				{
					throw new ErrorCodeException(100, "Cannot change the RemotePort at this time. A connection is in progress.");
				}
				if (value < 0 || value > 65535)
				{
					throw new ErrorCodeException(100, "Invalid RemotePort.");
				}
				remotePort = value;
			}
		}

		/// <summary>The remote port.</summary>
		public int yV()
		{
			lock (SyncRoot)
			{
				if ((tcpConnected || acceptedSocket != null) && !firewallActive && channel.GetActiveSocket() != null)
				{
					return channel.GetRemotePort();
				}
				return remotePort;
			}
		}

		/// <summary>Sets the local interface (name or address) to bind to.</summary>
		public void rf(string value)
		{
			localHost = value == null ? "" : value.Trim();
		}

		/// <summary>Returns the local interface to its default (any interface).</summary>
		public void rT()
		{
			rf("");
		}

		/// <summary>The local interface: the bound address while connected, otherwise the one set.</summary>
		public virtual string rD()
		{
			if (tcpConnected && channel.GetActiveSocket() != null)
			{
				return channel.GetLocalHost();
			}
			return localHost;
		}

		/// <summary>Sets the local port to bind to (0 lets the system choose).</summary>
		public void rO(int value)
		{
			if (value < 0 || value > 65535)
			{
				throw new ErrorCodeException(106, "Invalid LocalPort.");
			}
			localPort = value;
		}

		/// <summary>The local port: the bound port while connected, otherwise the one set.</summary>
		public virtual int rE()
		{
			if (tcpConnected && channel.GetActiveSocket() != null)
			{
				return channel.GetLocalPort();
			}
			return localPort;
		}

		/// <summary>Sets the firewall (HTTP tunnel or SOCKS proxy) the connection goes through; null for none.</summary>
		public void SetFirewall(FirewallSettings value)
		{
			lock (SyncRoot)
			{
				if (connectPending || tcpConnected)
				{
					throw new ErrorCodeException(211, "Cannot change the Firewall while connected.");
				}
				firewall = value;
			}
		}

		/// <summary>The firewall settings in use; null when none are set.</summary>
		public FirewallSettings GetFirewall()
		{
			return firewall;
		}

		/// <summary>True while the socket goes to the firewall host instead of the remote host.</summary>
		public bool HadFirewallError()
		{
			return firewallActive;
		}

		// ----------------------------------------------------------------------------------------------
		// Socket settings

		/// <summary>Sets the end-of-line sequence that splits the incoming data; empty for none.</summary>
		public void gM(byte[] value)
		{
			lock (SyncRoot)
			{
				eol = value == null ? SecurityProviderBase.EmptyBytes : value;
				channel.SetDelimiter(eol);
			}
		}

		/// <summary>The end-of-line sequence.</summary>
		public byte[] ys()
		{
			return eol;
		}

		/// <summary>Single-line mode: the incoming data is split at CR, LF or CRLF.</summary>
		public void OH(bool value)
		{
			lock (SyncRoot)
			{
				singleLineMode = value;
				channel.SetMasked(value);
			}
		}

		/// <summary>Sets the largest chunk of data delivered at once (the maximum line length).</summary>
		public void gT(int value)
		{
			lock (SyncRoot)
			{
				if (value < 1)
				{
					throw new ErrorCodeException(202, "Invalid MaxLineLength.");
				}
				maxLineLength = value;
				channel.SetMaxChunkSize(value);
			}
		}

		/// <summary>Enables or disables the delivery of incoming data.</summary>
		public void gK(bool value)
		{
			lock (SyncRoot)
			{
				acceptData = value;
				channel.SetAutoProcess(value);
			}
		}

		/// <summary>Linger on close.</summary>
		public void gC(bool value)
		{
			lock (SyncRoot)
			{
				linger = value;
				channel.ApplyLinger(value);
			}
		}

		public bool yD()
		{
			return linger;
		}

		/// <summary>Linger time in seconds.</summary>
		public void ge(int value)
		{
			lock (SyncRoot)
			{
				lingerTime = value;
				channel.SetLingerTime(value);
			}
		}

		public int yQ()
		{
			return lingerTime;
		}

		/// <summary>TCP keep-alive time in milliseconds.</summary>
		public void gf(int value)
		{
			lock (SyncRoot)
			{
				keepAliveTime = value;
				channel.SetKeepAliveTime(value);
			}
		}

		public int yF()
		{
			return keepAliveTime;
		}

		/// <summary>TCP keep-alive retry interval in milliseconds.</summary>
		public void gq(int value)
		{
			lock (SyncRoot)
			{
				keepAliveInterval = value;
				channel.SetKeepAliveInterval(value);
			}
		}

		public int yi()
		{
			return keepAliveInterval;
		}

		/// <summary>TCP keep-alive.</summary>
		public void rv(bool value)
		{
			lock (SyncRoot)
			{
				keepAlive = value;
				channel.ApplyKeepAlive(value);
			}
		}

		public bool rj()
		{
			return keepAlive;
		}

		/// <summary>Size of the socket send buffer; 0 keeps the system default.</summary>
		public void Ls(int value)
		{
			lock (SyncRoot)
			{
				outBufferSize = value;
				if (value > 0)
				{
					channel.SetSendBufferSize(value);
				}
			}
		}

		public int yw()
		{
			return outBufferSize;
		}

		/// <summary>Size of the socket receive buffer; 0 keeps the system default.</summary>
		public void gA(int value)
		{
			lock (SyncRoot)
			{
				inBufferSize = value;
				if (value > 0)
				{
					if (tcpConnected || connectPending)
					{
						channel.ApplyReceiveBufferSize(value);
					}
					else
					{
						channel.SetReceiveBufferSize(Math.Max(value, channel.GetMaxChunkSize() + 1));
					}
				}
			}
		}

		public int yR()
		{
			return inBufferSize;
		}

		/// <summary>Close the caller's streams when a transfer ends.</summary>
		public void OP(bool value)
		{
			closeStreamAfterTransfer = value;
		}

		public bool CO()
		{
			return closeStreamAfterTransfer;
		}

		/// <summary>Largest amount of data delivered per read; 0 for no limit.</summary>
		public void LO(int value)
		{
			lock (SyncRoot)
			{
				maxReadRate = value;
				channel.SetMaxReadRate(value);
			}
		}

		public int yb()
		{
			return maxReadRate;
		}

		/// <summary>Blocking sends (true: a send waits until all data is out; false: it may fail with "would block").</summary>
		public void rN(bool value)
		{
			lock (SyncRoot)
			{
				sendBlocking = value;
				channel.SetBlocking(value);
			}
		}

		/// <summary>Absolute timeout: the timeout is not extended by activity.</summary>
		public void M(bool value)
		{
			SetBlocking(value);
		}

		public bool a()
		{
			return IsBlocking();
		}

		/// <summary>Timeout in seconds for establishing the connection including the TLS handshake; 0 uses the component timeout.</summary>
		public void X(int value)
		{
			connectTimeout = value;
		}

		public virtual void SetEnabled(bool value)
		{
			channel.SetEnabled(value);
		}

		public virtual bool IsEnabled()
		{
			return channel.IsEnabled();
		}

		// ----------------------------------------------------------------------------------------------
		// TLS settings

		/// <summary>TLS start mode: 0 automatic, 1 implicit, 2 explicit, 3 none.</summary>
		public void Oi(int value)
		{
			if (value < 0 || value > 3)
			{
				throw new ErrorCodeException(202, "Invalid SSLStartMode.");
			}
			sslStartMode = value;
		}

		public int CD()
		{
			return sslStartMode;
		}

		/// <summary>TLS enabled (any start mode other than none).</summary>
		public void OT(bool value)
		{
			if (value)
			{
				if (sslStartMode == 3)
				{
					sslStartMode = 0;
				}
			}
			else
			{
				sslStartMode = 3;
			}
		}

		public bool Ch()
		{
			return sslStartMode != 3;
		}

		/// <summary>TLS role: true for the client side, false for the server side.</summary>
		public void Ob(bool value)
		{
			sslClientMode = value;
		}

		public bool ri()
		{
			return sslClientMode;
		}

		/// <summary>Certificate (with private key) presented to the peer.</summary>
		public void ri(CertificateRecord value)
		{
			sslCert = value;
		}

		public CertificateRecord rC()
		{
			return sslCert;
		}

		/// <summary>TLS provider: "0"/"Automatic", "1"/"Platform" or "2"/"Internal".</summary>
		public void rK(string value)
		{
			string text = value == null ? "" : value.Trim();
			if (text.Length == 0 || text == "0" || string.Equals(text, "Automatic", StringComparison.OrdinalIgnoreCase))
			{
				sslProvider = 0;
			}
			else if (text == "1" || string.Equals(text, "Platform", StringComparison.OrdinalIgnoreCase))
			{
				sslProvider = 1;
			}
			else if (text == "2" || string.Equals(text, "Internal", StringComparison.OrdinalIgnoreCase))
			{
				sslProvider = 2;
			}
			else
			{
				throw new ErrorCodeException(202, "Invalid SSLProvider value.");
			}
			SetFlagBit(sslProvider == 2);
		}

		public int rK()
		{
			return sslProvider;
		}

		/// <summary>Use the internal TLS engine instead of the platform provider.</summary>
		public void V(bool value)
		{
			forceInternalSsl = value;
		}

		public void ry(int value)
		{
			sslCipherStrength = value;
		}

		public int ry()
		{
			return sslCipherStrength;
		}

		/// <summary>Enabled protocols (bit mask: 48 SSL3, 192 TLS1.0, 768 TLS1.1, 3072 TLS1.2, 12288 TLS1.3).</summary>
		public void rw(int value)
		{
			sslEnabledProtocols = value;
		}

		public int rw()
		{
			return sslEnabledProtocols;
		}

		/// <summary>Enabled cipher suites (names separated by ';', "*" for all).</summary>
		public void Oz(string value)
		{
			sslCipherSuites = TextIsBlank(value) ? "*" : value.Trim();
		}

		public string CK()
		{
			return sslCipherSuites;
		}

		/// <summary>Certificate validation flags (0x80000000 skips the host name check).</summary>
		public void rS(int value)
		{
			sslSecurityFlags = value;
		}

		public int rS()
		{
			return sslSecurityFlags;
		}

		/// <summary>TLS server side: ask the client for a certificate.</summary>
		public void Ou(bool value)
		{
			requestClientCert = value;
		}

		public bool Cw()
		{
			return requestClientCert;
		}

		/// <summary>Accept weak Diffie-Hellman parameters.</summary>
		public void e(bool value)
		{
			sslAllowWeakDh = value;
		}

		/// <summary>TLS 1.2 signature algorithms; empty keeps the engine default.</summary>
		public void OO(string value)
		{
			tls12SignatureAlgorithms = value == null ? "" : value;
		}

		public string Z()
		{
			return tls12SignatureAlgorithms;
		}

		/// <summary>TLS 1.2 supported groups; empty keeps the engine default.</summary>
		public void Os(string value)
		{
			tls12SupportedGroups = value == null ? "" : value;
		}

		/// <summary>TLS 1.3 signature schemes; empty keeps the engine default.</summary>
		public void ON(string value)
		{
			tls13SignatureSchemes = value == null ? "" : value;
		}

		public string Cl()
		{
			return tls13SignatureSchemes;
		}

		/// <summary>TLS 1.3 key share groups; empty keeps the engine default.</summary>
		public void Og(string value)
		{
			tls13KeyShareGroups = value == null ? "" : value;
		}

		public string CU()
		{
			return tls13KeyShareGroups;
		}

		/// <summary>Trusted CA certificates (PEM) used to validate the peer certificate.</summary>
		public void OC(string value)
		{
			trustedCerts = value == null ? "" : value;
		}

		public string CQ()
		{
			return trustedCerts;
		}

		/// <summary>Check certificate revocation lists.</summary>
		public void OX(bool value)
		{
			checkCrl = value;
		}

		public bool Ci()
		{
			return checkCrl;
		}

		/// <summary>ALPN protocols offered (comma separated).</summary>
		public void OL(string value)
		{
			alpnProtocols = value == null ? "" : value;
		}

		public string CC()
		{
			return alpnProtocols;
		}

		/// <summary>The object receiving the events of the component this connection belongs to.</summary>
		public void Ow(object value)
		{
			SetOwner(value);
		}

		/// <summary>Negotiated TLS value by setting name (SSLNegotiatedVersion, SSLNegotiatedCipher, ...).</summary>
		public string V(string name)
		{
			Hashtable info = channel.GetSavedHeaders();
			if (info == null || name == null)
			{
				return "";
			}
			foreach (DictionaryEntry entry in info)
			{
				if (string.Equals((string)entry.Key, name, StringComparison.OrdinalIgnoreCase))
				{
					return entry.Value == null ? "" : entry.Value.ToString();
				}
			}
			return "";
		}

		/// <summary>Checks a cipher suite list before it is used; unknown names raise an error (internal engine only).</summary>
		public static void b(bool useInternal, string cipherSuites)
		{
			if (!useInternal || cipherSuites == null || cipherSuites.Trim().Length == 0 || cipherSuites.IndexOf('*') >= 0)
			{
				return;
			}
			string[] names = cipherSuites.Split(new char[] { ';', ',' });
			for (int i = 0; i < names.Length; i++)
			{
				string name = names[i].Trim();
				if (name.Length > 0 && CipherSuite.FindByName(name, false) < 0)
				{
					throw new ErrorCodeException(202, "Unsupported cipher suite: " + name + ".");
				}
			}
		}

		/// <summary>Kerberos service principal name; empty derives it from the remote host.</summary>
		public string Ca()
		{
			return kerberosSpn;
		}

		// ----------------------------------------------------------------------------------------------
		// Configuration settings

		protected internal override string ApplyConfig(ConfigReader config)
		{
			return GetProperty(config);
		}

		/// <summary>Settings of the classes between the protocol client and the connection.</summary>
		protected internal virtual string GetProperty(ConfigReader config)
		{
			return GetSetting(config);
		}

		/// <summary>Settings of the classes between the protocol client and the connection.</summary>
		protected internal virtual string GetSetting(ConfigReader config)
		{
			return ReadProperty(config);
		}

		/// <summary>Settings of the classes between the protocol client and the connection; then the connection settings.</summary>
		protected internal virtual string ReadProperty(ConfigReader config)
		{
			return ApplyConnectionSetting(config);
		}

		private string ApplyConnectionSetting(ConfigReader config)
		{
			if (config.Y("KeepAlive"))
			{
				if (config.a()) return "" + rj();
				rv(config.M());
			}
			else if (config.Y("KeepAliveTime"))
			{
				if (config.a()) return "" + yF();
				gf(config.Y());
			}
			else if (config.Y("KeepAliveInterval"))
			{
				if (config.a()) return "" + yi();
				gq(config.Y());
			}
			else if (config.Y("Linger"))
			{
				if (config.a()) return "" + yD();
				gC(config.M());
			}
			else if (config.Y("LingerTime"))
			{
				if (config.a()) return "" + yQ();
				ge(config.Y());
			}
			else if (config.Y("InBufferSize"))
			{
				if (config.a()) return "" + yR();
				gA(config.Y());
			}
			else if (config.Y("OutBufferSize"))
			{
				if (config.a()) return "" + yw();
				Ls(config.Y());
			}
			else if (config.Y("MaxLineLength"))
			{
				if (config.a()) return "" + maxLineLength;
				gT(config.Y());
			}
			else if (config.Y("SingleLineMode"))
			{
				if (config.a()) return "" + singleLineMode;
				OH(config.M());
			}
			else if (config.Y("CloseStreamAfterTransfer"))
			{
				if (config.a()) return "" + CO();
				OP(config.M());
			}
			else if (config.Y("ConnectionTimeout"))
			{
				if (config.a()) return "" + connectTimeout;
				X(config.Y());
			}
			else if (config.Y("LocalHost"))
			{
				if (config.a()) return rD();
				rf(config.N());
			}
			else if (config.Y("LocalPort"))
			{
				if (config.a()) return "" + rE();
				rO(config.Y());
			}
			else if (config.Y("KerberosSPN"))
			{
				if (config.a()) return kerberosSpn;
				kerberosSpn = config.N();
			}
			else if (config.Y("SSLProvider"))
			{
				if (config.a()) return "" + rK();
				rK(config.N());
			}
			else if (config.Y("SSLCipherStrength"))
			{
				if (config.a()) return "" + ry();
				ry(config.Y());
			}
			else if (config.Y("SSLEnabledProtocols"))
			{
				if (config.a()) return "" + rw();
				rw(config.Y());
			}
			else if (config.Y("SSLEnabledCipherSuites"))
			{
				if (config.a()) return CK();
				Oz(config.N());
			}
			else if (config.Y("SSLSecurityFlags"))
			{
				if (config.a()) return "" + rS();
				rS(config.Y());
			}
			else if (config.Y("SSLCACerts"))
			{
				if (config.a()) return CQ();
				OC(config.N());
			}
			else if (config.Y("SSLCheckCRL"))
			{
				if (config.a()) return "" + Ci();
				OX(config.M());
			}
			else if (config.Y("SSLAlpnProtocols"))
			{
				if (config.a()) return CC();
				OL(config.N());
			}
			else if (config.Y("TLS12SignatureAlgorithms"))
			{
				if (config.a()) return Z();
				OO(config.N());
			}
			else if (config.Y("TLS12SupportedGroups"))
			{
				if (config.a()) return tls12SupportedGroups;
				Os(config.N());
			}
			else if (config.Y("TLS13SignatureAlgorithms"))
			{
				if (config.a()) return Cl();
				ON(config.N());
			}
			else if (config.Y("TLS13KeyShareGroups"))
			{
				if (config.a()) return CU();
				Og(config.N());
			}
			else if (config.Y("SSLNegotiatedVersion") || config.Y("SSLNegotiatedCipher") || config.Y("SSLNegotiatedCipherSuite") || config.Y("SSLNegotiatedKeySize") || config.Y("SSLNegotiatedKeyExchange") || config.Y("SSLNegotiatedKeyExchangeSize"))
			{
				if (config.a()) return V(config.j());
			}
			else
			{
				return base.ApplyConfig(config);
			}
			return "";
		}

		// ----------------------------------------------------------------------------------------------
		// Connect and disconnect

		/// <summary>True while the connection to the remote host is established.</summary>
		public bool yE()
		{
			return tcpConnected;
		}

		/// <summary>True when no connection is established or in progress.</summary>
		public bool yx()
		{
			lock (SyncRoot)
			{
				return !tcpConnected && !connectPending && channel.GetActiveSocket() == null;
			}
		}

		/// <summary>Connects or disconnects.</summary>
		public void gP(bool value)
		{
			if (value)
			{
				if (!yE())
				{
					t(true, true);
				}
			}
			else
			{
				t(false, false);
			}
		}

		/// <summary>Disconnects from the remote host.</summary>
		public virtual void Disconnect()
		{
			gP(false);
		}

		/// <summary>Aborts the connection at once (after a fatal TLS error).</summary>
		public void rv()
		{
			try
			{
				t(false, false);
			}
			catch (ErrorCodeException)
			{
			}
		}

		/// <summary>
		/// Connects (connect = true) or disconnects (connect = false). A connect with wait = true blocks until
		/// the connection (firewall negotiation and implicit TLS included) is ready or fails; with wait = false it
		/// returns at once and the connection completes through the socket callbacks.
		/// </summary>
		public void t(bool connect, bool wait)
		{
			if (connect)
			{
				Connect(wait);
			}
			else
			{
				lock (SyncRoot)
				{
					connectPending = false;
					if (channel.GetActiveSocket() != null)
					{
						channel.SetFlags(false, false);
					}
					else if (tcpConnected)
					{
						Ly(null);
					}
				}
			}
		}

		/// <summary>Sets the TLS start mode in effect (afr) for the connection about to be made.</summary>
		internal virtual void DetermineState()
		{
			afr = sslStartMode;
			if (afr == 0)
			{
				afr = 1;
			}
		}

		private void Connect(bool wait)
		{
			string host;
			int port;
			lock (SyncRoot)
			{
				if (tcpConnected || connectPending)
				{
					return;
				}
				if (wait)
				{
					ResetState();
				}
				DetermineState();
				host = remoteHost;
				port = remotePort;
				firewallActive = acceptedSocket == null && firewall != null && firewall.GetType() != 0 && !TextIsBlank(firewall.GetHost());
				if (acceptedSocket == null)
				{
					if (TextIsBlank(host))
					{
						throw new ErrorCodeException(102, "The RemoteHost address is invalid.");
					}
					if (port <= 0)
					{
						throw new ErrorCodeException(100, "Invalid RemotePort.");
					}
					channel.SetLocalHost(localHost);
					channel.SetLocalPort(localPort);
					if (firewallActive)
					{
						channel.SetRemoteHost(firewall.GetHost());
						channel.SetRemotePort(firewall.GetPort() > 0 ? firewall.GetPort() : (firewall.GetType() == 1 ? 80 : 1080));
					}
					else
					{
						channel.SetRemoteHost(host);
						channel.SetRemotePort(port);
					}
				}
				else
				{
					Socket socket = acceptedSocket;
					acceptedSocket = null;
					channel.SetRemoteHost(NetworkHelper.GetRemoteAddress(socket));
					channel.SetRemotePort(NetworkHelper.GetRemotePort(socket));
				}
				channel.SetAutoProcess(wait ? false : acceptData);
				connectedFired = false;
				handshakeDone = false;
				handshakeError = null;
				asyncSslPending = false;
				connectPending = true;
				blockingConnect = wait;
				afp = 1;
			}
			try
			{
				lock (SyncRoot)
				{
					channel.SetFlags(true, wait);
				}
			}
			catch (ErrorCodeException)
			{
				lock (SyncRoot)
				{
					connectPending = false;
					blockingConnect = false;
					firewallActive = false;
				}
				throw;
			}
			if (!wait)
			{
				return;
			}
			try
			{
				PumpEvents();
				if (!tcpConnected)
				{
					ThrowAndClearErrors();
					throw new ErrorCodeException(1120, "Connection dropped by remote host.");
				}
				if (firewallActive)
				{
					NegotiateFirewall(host, port);
					V("Firewall connection complete", null);
				}
				V("Remote host connection complete", null);
				if (afr == 1)
				{
					StartSsl(true);
				}
				lock (SyncRoot)
				{
					connectPending = false;
					blockingConnect = false;
				}
				FireConnectedEvent(null);
				lock (SyncRoot)
				{
					channel.SetAutoProcess(acceptData);
				}
			}
			catch (ErrorCodeException error)
			{
				lock (SyncRoot)
				{
					connectPending = false;
					blockingConnect = false;
				}
				if (!connectedFired)
				{
					OnConnected(error.GetErrorCode(), error.GetDescription());
				}
				try
				{
					t(false, false);
				}
				catch (ErrorCodeException)
				{
				}
				throw;
			}
		}

		private void FireConnectedEvent(ErrorCodeException error)
		{
			if (error == null)
			{
				connectedFired = true;
				OnConnected(0, "OK");
			}
			else
			{
				OnConnected(error.GetErrorCode(), error.GetDescription());
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Firewall negotiation

		private void NegotiateFirewall(string host, int port)
		{
			byte[] savedEol;
			bool savedSingleLine;
			lock (SyncRoot)
			{
				savedEol = channel.GetDelimiter();
				savedSingleLine = channel.IsMasked();
				firewallInput = new MemoryStream();
				channel.SetDelimiter(SecurityProviderBase.EmptyBytes);
				channel.SetMasked(false);
				channel.SetAutoProcess(true);
			}
			try
			{
				int type = firewall.GetType();
				if (type == 1)
				{
					TunnelThroughHttpProxy(host, port);
				}
				else if (type == 2 || type == 10)
				{
					ConnectThroughSocks4(host, port, type == 10);
				}
				else if (type == 3)
				{
					ConnectThroughSocks5(host, port);
				}
				else
				{
					throw new ErrorCodeException(202, "Invalid firewall type.");
				}
				firewall.SetConnected(true);
			}
			finally
			{
				lock (SyncRoot)
				{
					byte[] rest = firewallInput.ToArray();
					firewallInput = null;
					channel.SetAutoProcess(false);
					channel.SetDelimiter(savedEol);
					channel.SetMasked(savedSingleLine);
					if (rest.Length > 0 && tcpConnected)
					{
						channel.ReadBytes(rest, 0, rest.Length);
					}
				}
			}
		}

		private void TunnelThroughHttpProxy(string host, int port)
		{
			string target = (host.IndexOf(':') >= 0 ? "[" + host + "]" : host) + ":" + port;
			string request = "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n";
			string authorization = firewall.GetAuthorization();
			if (!TextIsBlank(authorization))
			{
				if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && authorization.IndexOf(' ') < 0)
				{
					authorization = "Basic " + authorization;
				}
				request += "Proxy-Authorization: " + authorization + "\r\n";
			}
			request += "\r\n";
			channel.Send(System.Text.Encoding.ASCII.GetBytes(request));

			string response = ReadFirewallHeaders();
			int lineEnd = response.IndexOf("\r\n", StringComparison.Ordinal);
			string statusLine = lineEnd < 0 ? response : response.Substring(0, lineEnd);
			string[] parts = statusLine.Split(' ');
			int status = 0;
			if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out status))
			{
				throw new ErrorCodeException(0, "Firewall error: invalid response from the proxy: " + statusLine);
			}
			if (status / 100 != 2)
			{
				throw new ErrorCodeException(status, "Firewall error: " + statusLine);
			}
		}

		private void ConnectThroughSocks4(string host, int port, bool resolveRemotely)
		{
			MemoryStream request = new MemoryStream();
			request.WriteByte(4);
			request.WriteByte(1);
			request.WriteByte((byte)(port >> 8));
			request.WriteByte((byte)port);
			if (resolveRemotely)
			{
				request.Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
			}
			else
			{
				byte[] address = NetworkHelper.ResolveAddress(host, false).GetAddressBytes();
				request.Write(address, 0, 4);
			}
			byte[] user = System.Text.Encoding.ASCII.GetBytes(firewall.GetUser());
			request.Write(user, 0, user.Length);
			request.WriteByte(0);
			if (resolveRemotely)
			{
				byte[] name = System.Text.Encoding.ASCII.GetBytes(host);
				request.Write(name, 0, name.Length);
				request.WriteByte(0);
			}
			channel.Send(request.ToArray());

			byte[] reply = ReadFirewallBytes(8);
			if (reply[1] != 90)
			{
				throw new ErrorCodeException(reply[1], "Firewall error: SOCKS4 request rejected (code " + reply[1] + ").");
			}
		}

		private void ConnectThroughSocks5(string host, int port)
		{
			string user = firewall.GetUser();
			string password = firewall.GetPassword();
			bool useLogin = !TextIsBlank(user);
			channel.Send(useLogin ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] reply = ReadFirewallBytes(2);
			if (reply[0] != 5)
			{
				throw new ErrorCodeException(0, "Firewall error: invalid SOCKS5 response.");
			}
			if (reply[1] == 2)
			{
				byte[] userBytes = System.Text.Encoding.UTF8.GetBytes(user);
				byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password == null ? "" : password);
				MemoryStream login = new MemoryStream();
				login.WriteByte(1);
				login.WriteByte((byte)userBytes.Length);
				login.Write(userBytes, 0, userBytes.Length);
				login.WriteByte((byte)passwordBytes.Length);
				login.Write(passwordBytes, 0, passwordBytes.Length);
				channel.Send(login.ToArray());
				reply = ReadFirewallBytes(2);
				if (reply[1] != 0)
				{
					throw new ErrorCodeException(reply[1], "Firewall error: SOCKS5 authentication failed.");
				}
			}
			else if (reply[1] != 0)
			{
				throw new ErrorCodeException(reply[1], "Firewall error: no acceptable SOCKS5 authentication method.");
			}

			MemoryStream request = new MemoryStream();
			request.WriteByte(5);
			request.WriteByte(1);
			request.WriteByte(0);
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
			{
				byte[] bytes = address.GetAddressBytes();
				request.WriteByte((byte)(address.AddressFamily == AddressFamily.InterNetworkV6 ? 4 : 1));
				request.Write(bytes, 0, bytes.Length);
			}
			else
			{
				byte[] name = System.Text.Encoding.ASCII.GetBytes(host);
				request.WriteByte(3);
				request.WriteByte((byte)name.Length);
				request.Write(name, 0, name.Length);
			}
			request.WriteByte((byte)(port >> 8));
			request.WriteByte((byte)port);
			channel.Send(request.ToArray());

			reply = ReadFirewallBytes(4);
			if (reply[1] != 0)
			{
				throw new ErrorCodeException(reply[1], "Firewall error: SOCKS5 request failed (code " + reply[1] + ").");
			}
			int addressLength;
			if (reply[3] == 1)
			{
				addressLength = 4;
			}
			else if (reply[3] == 4)
			{
				addressLength = 16;
			}
			else
			{
				addressLength = ReadFirewallBytes(1)[0];
			}
			ReadFirewallBytes(addressLength + 2);
		}

		private byte[] ReadFirewallBytes(int count)
		{
			while (true)
			{
				lock (SyncRoot)
				{
					if (firewallInput.Length >= count)
					{
						byte[] all = firewallInput.ToArray();
						byte[] result = new byte[count];
						Array.Copy(all, 0, result, 0, count);
						firewallInput = new MemoryStream();
						firewallInput.Write(all, count, all.Length - count);
						return result;
					}
					if (!tcpConnected)
					{
						throw new ErrorCodeException(1120, "Firewall error: connection closed by the firewall host.");
					}
				}
				W();
			}
		}

		private string ReadFirewallHeaders()
		{
			while (true)
			{
				lock (SyncRoot)
				{
					byte[] all = firewallInput.ToArray();
					string text = System.Text.Encoding.ASCII.GetString(all);
					int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
					if (end >= 0)
					{
						firewallInput = new MemoryStream();
						firewallInput.Write(all, end + 4, all.Length - end - 4);
						return text.Substring(0, end + 2);
					}
					if (!tcpConnected)
					{
						throw new ErrorCodeException(1120, "Firewall error: connection closed by the firewall host.");
					}
				}
				W();
			}
		}

		// ----------------------------------------------------------------------------------------------
		// TLS

		/// <summary>Starts TLS on the established connection and waits until the handshake ends.</summary>
		public void CF()
		{
			StartSsl(true);
		}

		private bool UseInternalSsl()
		{
			return forceInternalSsl || HasPendingState() || sslProvider == 2 || SecurityProviderBase.IsRunningOnMono() || !SecurityProviderBase.IsWindowsPlatform();
		}

		private IRequestHandle CreateSslFilter()
		{
			IRequestHandle filter;
			if (UseInternalSsl())
			{
				TlsHandshakeEngine engine = new TlsHandshakeEngine(sslClientMode, sslSecurityFlags);
				if (tls12SignatureAlgorithms.Length > 0) engine.SetTls12SignatureAlgorithms(tls12SignatureAlgorithms);
				if (tls12SupportedGroups.Length > 0) engine.SetSupportedGroups(tls12SupportedGroups);
				if (tls13SignatureSchemes.Length > 0) engine.SetSignatureSchemes(tls13SignatureSchemes);
				if (tls13KeyShareGroups.Length > 0) engine.SetKeyShareGroups(tls13KeyShareGroups);
				engine.SetCheckCrl(checkCrl);
				engine.SetAlpnList(alpnProtocols);
				engine.SetAllowWeakDh(sslAllowWeakDh);
				engine.SetEphemeralDhBits(aex);
				filter = engine;
			}
			else
			{
				filter = new SslChannel(sslClientMode, false, 0, "", sslSecurityFlags, true, 0, false);
			}
			filter.SetEventSink(this);
			filter.SetEnabledProtocols(sslEnabledProtocols);
			filter.SetExpectedHostName(sslCipherSuites);
			filter.SetServerName(sslClientMode ? remoteHost : "");
			filter.SetLocalCertificate(sslCert);
			filter.SetRequestClientCert(requestClientCert);
			filter.SetClientIdentity(trustedCerts);
			filter.SetAllowSessionResume(true);
			if (sslSessionCache != null)
			{
				filter.SetSessionCache(sslSessionCache);
			}
			return filter;
		}

		private void StartSsl(bool wait)
		{
			if (!tcpConnected)
			{
				throw new ErrorCodeException(1117, "Action impossible while not connected.");
			}
			IRequestHandle filter = CreateSslFilter();
			lock (SyncRoot)
			{
				handshakeDone = false;
				handshakeError = null;
				asyncSslPending = !wait;
				handshakeStart = ArrayCopier.c();
				channel.StartFiltering(filter);
			}
			if (!wait)
			{
				return;
			}
			while (!handshakeDone)
			{
				if (!tcpConnected)
				{
					ThrowAndClearErrors();
					throw new ErrorCodeException(1120, "Connection dropped by remote host during the TLS handshake.");
				}
				if (connectTimeout > 0 && ArrayCopier.c() - handshakeStart > (long)connectTimeout * TickScale)
				{
					throw new ErrorCodeException(201, "Timeout.");
				}
				W();
			}
			if (handshakeError != null)
			{
				throw handshakeError;
			}
		}

		/// <summary>TLS handshake result (null on success), reported by the TLS filter.</summary>
		public void LK(ErrorCodeException error)
		{
			if (OffMasterThread())
			{
				Enqueue(delegate { actions.QueueLK(error); }, false);
			}
			else
			{
				FireDisconnected(error);
			}
		}

		/// <summary>Handles the end of the TLS handshake (ActionQueue action 8).</summary>
		internal void FireDisconnected(ErrorCodeException error)
		{
			bool completeAsync;
			lock (SyncRoot)
			{
				handshakeDone = true;
				handshakeError = error;
				completeAsync = asyncSslPending;
				asyncSslPending = false;
				NetworkHelper.PulseMonitor(SyncRoot);
			}
			if (error == null)
			{
				V("SSL handshake complete", null);
			}
			if (completeAsync)
			{
				lock (SyncRoot)
				{
					connectPending = false;
				}
				FireConnectedEvent(error);
				if (error != null)
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(CloseLater));
				}
			}
		}

		private void CloseLater(object state)
		{
			try
			{
				lock (SyncRoot)
				{
					t(false, false);
				}
			}
			catch (Exception)
			{
			}
		}

		void ISslEvents.FireSSLStatus(string message)
		{
			LH(message);
		}

		void ISslEvents.FireSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept)
		{
			C(certificate, subject, issuer, status, accept);
		}

		/// <summary>TLS status message from the TLS filter.</summary>
		public void LH(string message)
		{
			if (OffMasterThread())
			{
				Enqueue(delegate { actions.QueueLH(message); }, false);
			}
			else
			{
				FireStatus(message);
			}
		}

		/// <summary>Peer certificate check from the TLS filter; accept[0] holds the answer when it returns.</summary>
		public void C(byte[] certificate, string subject, string issuer, string status, bool[] accept)
		{
			if (OffMasterThread())
			{
				Enqueue(delegate { actions.QueueC(certificate, subject, issuer, status, accept); }, true);
			}
			else
			{
				FireData(certificate, subject, issuer, status, accept);
			}
		}

		internal void FireStatus(string message)
		{
			FireSSLStatus(message);
		}

		internal void FireData(byte[] certificate, string subject, string issuer, string status, bool[] accept)
		{
			FireSSLServerAuthentication(certificate, subject, issuer, status, accept);
		}

		/// <summary>SSLStatus event.</summary>
		public virtual void FireSSLStatus(string message)
		{
		}

		/// <summary>SSLServerAuthentication event: accept[0] comes in as the result of the certificate check and may be changed.</summary>
		public virtual void FireSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept)
		{
		}

		// ----------------------------------------------------------------------------------------------
		// Sending

		/// <summary>Sends data (blocking unless the socket is set non-blocking).</summary>
		public void gi(byte[] data)
		{
			if (data == null || data.Length == 0)
			{
				return;
			}
			if (!tcpConnected)
			{
				throw new ErrorCodeException(1117, "Action impossible while not connected.");
			}
			channel.Send(data);
		}

		/// <summary>Sends a block of data and waits until it is sent; mode 1 is protocol text, other modes count as transfer data.</summary>
		internal void v(byte[] data, int offset, int count, int mode)
		{
			if (!tcpConnected)
			{
				throw new ErrorCodeException(1117, "Action impossible while not connected.");
			}
			channel.WriteBlock(data, offset, count, mode);
		}

		/// <summary>Sends data; mode 1 is protocol text, other modes count as transfer data.</summary>
		internal virtual void SendBytes(byte[] data, int mode)
		{
			v(data, 0, data.Length, mode);
		}

		// ----------------------------------------------------------------------------------------------
		// Waiting

		/// <summary>Waits for socket events once, with the component timeout.</summary>
		public void W()
		{
			WaitRemaining();
		}

		internal override void WaitFor(int milliseconds)
		{
			ProcessEvents(milliseconds);
		}

		/// <summary>Waits up to the given time and processes the pending socket events.</summary>
		internal virtual void ProcessEvents(int milliseconds)
		{
			PumpEvents();
			base.WaitFor(milliseconds);
			PumpEvents();
		}

		private bool OffMasterThread()
		{
			Thread master = MasterThread;
			return master != null && Thread.CurrentThread != master;
		}

		private delegate void QueueAction();

		private void Enqueue(QueueAction queue, bool waitDone)
		{
			lock (SyncRoot)
			{
				while (!actions.IsIdle())
				{
					NetworkHelper.WaitMonitor(SyncRoot, 20);
				}
				queue();
				NetworkHelper.PulseMonitor(SyncRoot);
				if (waitDone)
				{
					while (!actions.IsIdle())
					{
						NetworkHelper.WaitMonitor(SyncRoot, 20);
					}
				}
			}
		}

		private void PumpEvents()
		{
			lock (SyncRoot)
			{
				if (!OffMasterThread())
				{
					if (!actions.IsIdle())
					{
						actions.Flush();
					}
					if (!IsDisposed)
					{
						channel.Flush2();
					}
				}
				CheckTimeouts();
			}
		}

		private void CheckTimeouts()
		{
			if (idleClosing || !tcpConnected)
			{
				return;
			}
			long now = ArrayCopier.c();
			bool idle = Interval > 0 && LastTick != 0 && now - LastTick > (long)Interval * TickScale;
			bool handshakeTimedOut = asyncSslPending && connectTimeout > 0 && now - handshakeStart > (long)connectTimeout * TickScale;
			if (idle || handshakeTimedOut)
			{
				idleClosing = true;
				if (handshakeTimedOut)
				{
					RecordException(new ErrorCodeException(201, "Timeout."));
				}
				ThreadPool.QueueUserWorkItem(new WaitCallback(CloseIdle));
			}
		}

		private void CloseIdle(object state)
		{
			try
			{
				lock (SyncRoot)
				{
					t(false, false);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				idleClosing = false;
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Callbacks of the socket object

		/// <summary>Connection attempt result from the socket object (null: connected).</summary>
		public void Lr(ErrorCodeException error)
		{
			if (error == null)
			{
				OpenRecordFile();
			}
			LM(error);
		}

		/// <summary>Connection attempt result, handed to the master thread.</summary>
		public void LM(ErrorCodeException error)
		{
			if (OffMasterThread())
			{
				Enqueue(delegate { actions.QueueLM(error); }, false);
			}
			else
			{
				FireConnected(error);
			}
		}

		/// <summary>Handles the connection attempt result (ActionQueue action 4).</summary>
		internal void FireConnected(ErrorCodeException error)
		{
			bool async;
			lock (SyncRoot)
			{
				if (error != null)
				{
					tcpConnected = false;
					connectPending = false;
					firewallActive = false;
				}
				else
				{
					tcpConnected = true;
					UpdateLastTick();
				}
				async = !blockingConnect;
				NetworkHelper.PulseMonitor(SyncRoot);
			}
			if (error != null)
			{
				FireConnectedEvent(error);
				return;
			}
			if (!async)
			{
				return;
			}
			V("Remote host connection complete", null);
			if (afr == 1)
			{
				try
				{
					StartSsl(false);
				}
				catch (ErrorCodeException failure)
				{
					lock (SyncRoot)
					{
						connectPending = false;
						asyncSslPending = false;
					}
					FireConnectedEvent(failure);
					ThreadPool.QueueUserWorkItem(new WaitCallback(CloseLater));
				}
			}
			else
			{
				lock (SyncRoot)
				{
					connectPending = false;
				}
				FireConnectedEvent(null);
			}
		}

		/// <summary>The connection was closed (error null for a normal close).</summary>
		public void Ly(ErrorCodeException error)
		{
			bool notify;
			lock (SyncRoot)
			{
				bool wasConnected = tcpConnected;
				tcpConnected = false;
				connectPending = false;
				asyncSslPending = false;
				if (firewallActive && firewall != null)
				{
					firewall.SetConnected(false);
				}
				firewallActive = false;
				notify = connectedFired && wasConnected;
				connectedFired = false;
				NetworkHelper.PulseMonitor(SyncRoot);
			}
			try
			{
				CloseRecordFile();
			}
			catch (Exception)
			{
			}
			if (notify)
			{
				V("Remote host disconnected", error);
				if (error == null)
				{
					OnDisconnected(0, "OK");
				}
				else
				{
					OnDisconnected(error.GetErrorCode(), error.GetDescription());
				}
			}
		}

		/// <summary>Length of the chunk about to be delivered; any data counts as activity.</summary>
		public void o(int length)
		{
			dataLength = length;
			UpdateLastTick();
		}

		/// <summary>Received data from the socket object; complete is true when the chunk ended at the end-of-line.</summary>
		public void O(byte[] data, bool complete)
		{
			int length = (UseSpareBuffer && dataLength < data.Length) ? dataLength : data.Length;
			if (firewallInput != null)
			{
				firewallInput.Write(data, 0, length);
				if (complete && eol.Length > 0)
				{
					firewallInput.Write(eol, 0, eol.Length);
				}
				NetworkHelper.PulseMonitor(SyncRoot);
				return;
			}
			if (length != data.Length)
			{
				byte[] copy = new byte[length];
				Array.Copy(data, 0, copy, 0, length);
				data = copy;
			}
			ProcessIncoming(data, complete);
		}

		/// <summary>Records transferred data (direction 0 sent, 1 received) for RecordToFile/RecordToString.</summary>
		public void m(int direction, byte[] data, int offset, int length)
		{
			RecordData(direction == 0 ? 1 : 0, data, offset, length);
		}

		/// <summary>Data was sent (count bytes of data).</summary>
		public void S(int count, byte[] data)
		{
			OnDataReceived(count, data);
		}

		/// <summary>A non-fatal socket error (a "not connected" error while closing a socket that never connected is not reported).</summary>
		public void LV(ErrorCodeException error)
		{
			if (error != null && !tcpConnected && error.GetErrorCode() == 10057)
			{
				return;
			}
			ReportError(error);
		}

		/// <summary>A send would have blocked: the connection is not ready to send.</summary>
		public void Gm()
		{
			afp = 0;
		}

		/// <summary>The connection is ready to send (after connecting or after a send would have blocked).</summary>
		public void Ga()
		{
			Lj(null);
		}

		/// <summary>Ready-to-send notification, handed to the master thread.</summary>
		public void Lj(ErrorCodeException error)
		{
			if (OffMasterThread())
			{
				Enqueue(delegate { actions.QueueLj(error); }, false);
			}
			else
			{
				FireReady(error);
			}
		}

		/// <summary>Handles the ready-to-send notification (ActionQueue action 5).</summary>
		internal virtual void FireReady(ErrorCodeException error)
		{
			afp = 1;
		}

		/// <summary>Connection status notification, handed to the master thread.</summary>
		public void V(string connectionEvent, ErrorCodeException error)
		{
			if (OffMasterThread())
			{
				Enqueue(delegate { actions.QueueV(connectionEvent, error); }, false);
			}
			else
			{
				FireMessage(connectionEvent, error);
			}
		}

		/// <summary>Handles a connection status notification (ActionQueue action 7).</summary>
		internal void FireMessage(string connectionEvent, ErrorCodeException error)
		{
			if (error == null)
			{
				OnMessage(connectionEvent, 0, "OK", "");
			}
			else
			{
				OnMessage(connectionEvent, error.GetErrorCode(), error.GetDescription(), "");
			}
		}

		/// <summary>Reports an error (ActionQueue action 6).</summary>
		internal void FireError(ErrorCodeException error, object first, object second)
		{
			ReportError(error);
		}

		// ----------------------------------------------------------------------------------------------
		// Events for the derived classes

		/// <summary>Connected event (code 0 on success).</summary>
		public virtual void OnConnected(int code, string description)
		{
		}

		/// <summary>Disconnected event (code 0 for a normal close).</summary>
		public virtual void OnDisconnected(int code, string description)
		{
		}

		/// <summary>ConnectionStatus event.</summary>
		public virtual void OnMessage(string connectionEvent, int code, string description, string extra)
		{
		}

		/// <summary>DataIn event: isLast is true when the data ended at the end-of-line sequence.</summary>
		public virtual void ProcessIncoming(byte[] data, bool isLast)
		{
		}

		/// <summary>Data sent event: count bytes of transfer data went out.</summary>
		public virtual void OnDataReceived(int count, byte[] data)
		{
		}

		// ----------------------------------------------------------------------------------------------
		// NTLM and Kerberos authentication helpers

		/// <summary>
		/// Next authentication token (base64) for mechanism "NTLM", "Negotiate" or "Kerberos"; challenge is the
		/// base64 token from the server (empty for the first step).
		/// </summary>
		public string H(string mechanism, string user, string password, string target, string challenge)
		{
			byte[] token = SecurityProviderBase.EmptyBytes;
			string text = challenge == null ? "" : challenge.Trim();
			if (text.Length > 0)
			{
				try
				{
					token = Convert.FromBase64String(text);
				}
				catch (FormatException)
				{
					throw new ErrorCodeException(161, "Invalid authentication challenge from the server.");
				}
			}
			if (token.Length == 0 || authenticator == null)
			{
				authenticator = new NtlmAuthenticator(false, E, false);
			}
			byte[] result = authenticator.GetAuthenticationToken(mechanism, user == null ? "" : user, "", password == null ? "" : password, target == null ? "" : target, token, null);
			return result == null ? "" : Convert.ToBase64String(result);
		}

		/// <summary>
		/// GSSAPI security layer step: unwraps the server's offer and answers "no security layer" for the
		/// authorization identity; both tokens are base64.
		/// </summary>
		public string d(string challenge, string user)
		{
			if (authenticator == null)
			{
				throw new ErrorCodeException(161, "Authentication has not been started.");
			}
			byte[] token = SecurityProviderBase.EmptyBytes;
			string text = challenge == null ? "" : challenge.Trim();
			if (text.Length > 0)
			{
				token = Convert.FromBase64String(text);
			}
			if (token.Length > 0)
			{
				authenticator.DecryptSealedData(token, token.Length, new bool[1]);
			}
			byte[] identity = System.Text.Encoding.UTF8.GetBytes(user == null ? "" : user);
			byte[] reply = new byte[4 + identity.Length];
			reply[0] = 1;
			Array.Copy(identity, 0, reply, 4, identity.Length);
			byte[] wrapped = authenticator.UnsealMessage(reply, reply.Length, false);
			if (wrapped == null || wrapped.Length == 0)
			{
				wrapped = reply;
			}
			return Convert.ToBase64String(wrapped);
		}

		private static bool TextIsBlank(string value)
		{
			return value == null || value.Trim().Length == 0;
		}
	}
}
