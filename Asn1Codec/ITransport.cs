using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Asn1Codec
{
	/// <summary>
	/// HTTP client over the component's TCP/TLS connection (ConnectionHandler). It sends a request (GET, POST,
	/// PUT, DELETE, HEAD or a custom method) with its headers and a body taken from bytes, a stream or a file,
	/// reads the response status, headers and body (Content-Length, chunked or until close; gzip and deflate
	/// content encodings are decoded), follows redirects, keeps cookies, authenticates (Basic, Digest, NTLM,
	/// Negotiate, or any Authorization value such as an OAuth bearer token), goes through an HTTP proxy (plain
	/// or CONNECT tunnel) or the connection firewall, keeps the connection open between requests, and speaks
	/// HTTP/2 (Http2Connection, StreamContext) when "HTTPVersion" is 2.0 and the server selects "h2" by ALPN.
	/// A status of 300 or above that is not followed fails with error 151 after the response body is stored.
	/// Events go to the overridable methods below; their default implementations forward to the owner's
	/// IEventSink (ReportError = Connected, ReportItem = ConnectionStatus, ReportNotice = Disconnected,
	/// ReportCount = EndTransfer, ReportDetail = Error, ReportName = Header, ReportResult = Log,
	/// ReportFlags = Redirect, ReportHeaders = SetCookie, ReportSize = Status, ReportState = StartTransfer,
	/// ReportChunk = Transfer).
	/// </summary>
	internal class ITransport : ConnectionHandler
	{
		private const int MaxRedirects = 20;
		private const int BlockSize = 65536;
		private const string DefaultUserAgent = "nsoftware CloudMail HTTP client";

		// request settings
		private string url = "";
		private string urlScheme = "http";
		private string urlHost = "";
		private string urlAuthority = "";
		private int urlPort = 80;
		private string urlPath = "/";
		private string urlQuery = "";
		private string contentType = "";
		private byte[] postData = SecurityProviderBase.EmptyBytes;
		private string attachedFile = "";
		private ByteStream uploadStream = null;
		private string customMethod = "";
		private int followRedirects = 0;
		private long transferredDataLimit = 0;
		private string otherHeaders = "";
		private string authorization = "";
		private int authScheme = 0;
		private string user = "";
		private string password = "";
		private string userAgent = DefaultUserAgent;
		private string httpVersion = "1.1";
		private bool allowCompression = true;
		private bool transferredRequest = false;
		private ProxyAuthentication proxy = null;
		private ObjectList cookies = new ObjectList();

		// the request as sent (kept when TransferredRequest is on): header block and body
		protected internal byte[] bek = SecurityProviderBase.EmptyBytes;
		protected internal ByteBuffer bel = new ByteBuffer();

		// authentication state
		private DigestAuthenticator digest = null;
		private bool digestReady = false;
		private int ntlmStep = 0;
		private string ntlmChallenge = "";

		// response
		private ByteBuffer transferredData = new ByteBuffer();
		private TextBuffer transferredHeaders = new TextBuffer();
		private string statusLine = "";
		private int statusCode = 0;
		private string responseVersion = "";
		private ObjectList responseFields = new ObjectList();
		private long contentLength = -1;
		private bool chunked = false;
		private bool closeAfterResponse = false;
		private ContentDecoder decoder = null;
		private long receivedBodyBytes = 0;
		private bool transferStarted = false;
		private bool noBody = false;

		// connection
		private ByteBuffer incoming = new ByteBuffer(BlockSize);
		private string connectedRoute = "";
		private bool plainProxyRoute = false;
		private FirewallSettings proxyTunnel = null;
		private FirewallSettings userFirewall = null;
		private Http2Connection http2 = null;
		private bool h2HeadersSeen = false;
		private bool h2Done = false;
		private ErrorCodeException h2Error = null;
		private bool h2GoAway = false;
		private bool redirectedAway = false;

		public ITransport(object owner, object context) : base(owner, context)
		{
			SetWaitCount(60);
			SetUsePlatformSecurityApi(true);
			gT(BlockSize);
		}

		// ----------------------------------------------------------------------------------------------
		// Request settings

		/// <summary>Sets the URL of the next request (scheme, host, port, path and query).</summary>
		public void KJ(string value)
		{
			SetUrl(value == null ? "" : value.Trim());
		}

		/// <summary>The path of the URL set (without the query).</summary>
		public string qk()
		{
			return urlPath;
		}

		/// <summary>Content-Type of the request body; empty sends none.</summary>
		public void KM(string value)
		{
			contentType = value == null ? "" : value;
		}

		/// <summary>Body of the next POST/PUT (or custom method) request; a request uses it once.</summary>
		public void KQ(byte[] value)
		{
			postData = value == null ? SecurityProviderBase.EmptyBytes : value;
			if (postData.Length > 0)
			{
				attachedFile = "";
				uploadStream = null;
			}
		}

		/// <summary>File whose content is the body of the next POST/PUT request (instead of the bytes set); used once.</summary>
		public void SetAttachedFile(string path)
		{
			attachedFile = path == null ? "" : path;
		}

		/// <summary>Stream whose content is the body of the next POST/PUT request (instead of the bytes set).</summary>
		public void SetUploadStream(ByteStream stream)
		{
			uploadStream = stream;
		}

		/// <summary>Method of the next request started with KA/KV (instead of the one of the action); empty for none.</summary>
		public void iV(string value)
		{
			customMethod = value == null ? "" : value.Trim();
		}

		/// <summary>Follow redirects: 0 never, 1 always, 2 only to the same scheme.</summary>
		public void ig(int value)
		{
			if (value < 0 || value > 2)
			{
				throw new ErrorCodeException(202, "Invalid FollowRedirects value.");
			}
			followRedirects = value;
		}

		/// <summary>Most bytes of a response body kept in the transferred data; 0 keeps all.</summary>
		public void @is(long value)
		{
			transferredDataLimit = value < 0 ? 0 : value;
		}

		/// <summary>Extra request header lines ("Name: value", separated by CRLF).</summary>
		public void iR(string value)
		{
			otherHeaders = value == null ? "" : value;
		}

		public string qL()
		{
			return otherHeaders;
		}

		/// <summary>Value of the Authorization request header (e.g. "Bearer token"); empty computes it from the user and password.</summary>
		public void ie(string value)
		{
			authorization = value == null ? "" : value;
		}

		public string qM()
		{
			return authorization;
		}

		/// <summary>Authentication scheme used with the user and password: 0 Basic, 1 Digest, 2 proprietary (Authorization as set), 3 none, 4 NTLM, 5 Negotiate.</summary>
		public void iu(int value)
		{
			authScheme = value;
			digestReady = false;
			ntlmStep = 0;
		}

		/// <summary>User name for the server's authentication.</summary>
		public void iK(string value)
		{
			user = value == null ? "" : value;
			digestReady = false;
			ntlmStep = 0;
		}

		/// <summary>Password for the server's authentication.</summary>
		public void ii(string value)
		{
			password = value == null ? "" : value;
			digestReady = false;
			ntlmStep = 0;
		}

		/// <summary>HTTP proxy the requests go through (null or an empty host for none).</summary>
		public void SetProxy(ProxyAuthentication value)
		{
			proxy = value;
		}

		/// <summary>The cookies sent with the requests and updated by the Set-Cookie headers received (Cookie items).</summary>
		public ObjectList GetCookies()
		{
			return cookies;
		}

		/// <summary>True when the request as sent is kept (setting "TransferredRequest").</summary>
		public bool qc()
		{
			return transferredRequest;
		}

		// ----------------------------------------------------------------------------------------------
		// Response

		/// <summary>Body of the last response (decoded when it was compressed).</summary>
		public byte[] bv()
		{
			return transferredData.ToArray();
		}

		/// <summary>Header lines of the last response ("Name: value" lines ending with CRLF).</summary>
		public string bq()
		{
			return transferredHeaders.ToText();
		}

		/// <summary>Status line of the last response.</summary>
		public string qW()
		{
			return statusLine;
		}

		/// <summary>Status code of the last response.</summary>
		public int GetStatusCode()
		{
			return statusCode;
		}

		// ----------------------------------------------------------------------------------------------
		// Requests

		/// <summary>GET request to the URL (the URL set when empty).</summary>
		public void R(string target)
		{
			Request("GET", target);
		}

		/// <summary>POST request to the URL with the body set.</summary>
		public void Y(string target)
		{
			Request("POST", target);
		}

		/// <summary>PUT request to the URL with the body set.</summary>
		public void s(string target)
		{
			Request("PUT", target);
		}

		/// <summary>DELETE request to the URL.</summary>
		public void e(string target)
		{
			Request("DELETE", target);
		}

		/// <summary>HEAD request to the URL.</summary>
		public void l(string target)
		{
			Request("HEAD", target);
		}

		/// <summary>
		/// Runs an action on the URL set: 1 GET, 2 POST, 3 HEAD, 4 reset the request headers, 5 PUT, 6 DELETE
		/// (0 does nothing). A method set with iV replaces the one of the action for this request.
		/// </summary>
		public void KA(int action)
		{
			string method;
			switch (action)
			{
				case 0:
					return;
				case 1:
					method = "GET";
					break;
				case 2:
					method = "POST";
					break;
				case 3:
					method = "HEAD";
					break;
				case 4:
					q();
					return;
				case 5:
					method = "PUT";
					break;
				case 6:
					method = "DELETE";
					break;
				default:
					throw new ErrorCodeException(202, "Invalid HTTP action: " + action + ".");
			}
			if (customMethod.Length > 0)
			{
				method = customMethod;
			}
			Request(method, "");
		}

		/// <summary>Runs an action on the URL set (see KA).</summary>
		public void KV(int action)
		{
			KA(action);
		}

		/// <summary>Resets the request headers: content type, authorization, extra headers, cookies, the custom method and the attached file or stream.</summary>
		public void q()
		{
			contentType = "";
			authorization = "";
			otherHeaders = "";
			customMethod = "";
			attachedFile = "";
			uploadStream = null;
			cookies.Clear();
			digestReady = false;
			ntlmStep = 0;
		}

		/// <summary>Resets the whole HTTP state (request, response, cookies) and the connection settings.</summary>
		public void X()
		{
			url = "";
			urlScheme = "http";
			urlHost = "";
			urlAuthority = "";
			urlPort = 80;
			urlPath = "/";
			urlQuery = "";
			postData = SecurityProviderBase.EmptyBytes;
			followRedirects = 0;
			transferredDataLimit = 0;
			authScheme = 0;
			userAgent = DefaultUserAgent;
			httpVersion = "1.1";
			allowCompression = true;
			transferredRequest = false;
			proxy = null;
			q();
			bek = SecurityProviderBase.EmptyBytes;
			bel = new ByteBuffer();
			ClearResponse();
			http2 = null;
			connectedRoute = "";
			base.Reset();
			gT(BlockSize);
		}

		public override void Reset()
		{
			X();
		}

		/// <summary>Processes the pending events (socket data, events handed from other threads).</summary>
		public void b()
		{
			ProcessEvents(0);
		}

		/// <summary>Closes the connection kept open between requests.</summary>
		public virtual void Close()
		{
			CloseConnection();
		}

		/// <summary>Hook for additional request header lines ("Name: value\r\n").</summary>
		protected internal virtual void WriteHeaders(TextBuffer output)
		{
		}

		/// <summary>
		/// URL-encodes text (UTF-8). With component true everything except the unreserved characters is
		/// encoded (a query or path component); otherwise the URL delimiters are left as they are.
		/// </summary>
		public static string @or(string text, bool component)
		{
			if (text == null)
			{
				return "";
			}
			byte[] data = Encoding.UTF8.GetBytes(text);
			StringBuilder result = new StringBuilder(data.Length * 3);
			for (int i = 0; i < data.Length; i++)
			{
				char c = (char)data[i];
				bool unreserved = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~';
				if (unreserved || (!component && data[i] < 128 && ":/?#[]@!$&'()*+,;=%".IndexOf(c) >= 0))
				{
					result.Append(c);
				}
				else
				{
					result.Append('%').Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
				}
			}
			return result.ToString();
		}

		// ----------------------------------------------------------------------------------------------
		// Logging and the HTTP/2 stream interface

		/// <summary>Log message at the given level (fired when the level is within LogLevel).</summary>
		public void F(int level, string message, string logType)
		{
			if (level <= GetLogLevel())
			{
				FireLog(level, message, logType);
			}
		}

		/// <summary>Informational log message (level 2).</summary>
		public void oo(string message, string logType)
		{
			F(2, message, logType);
		}

		/// <summary>Debug log message (level 3).</summary>
		public void oS(string message, string logType)
		{
			F(3, message, logType);
		}

		/// <summary>The log level in effect (how much detail the HTTP/2 stream logs).</summary>
		public int rA()
		{
			return GetLogLevel();
		}

		/// <summary>Sends text (each char one byte) on the connection.</summary>
		public void I(string text)
		{
			byte[] data = TextUtil.kH(text);
			v(data, 0, data.Length, 1);
		}

		/// <summary>
		/// Event of the HTTP/2 stream: 1 a header block (ObjectList of HeaderField), 2 response data (byte[]),
		/// 3 the end of the stream, 4 a stream or connection error (ErrorCodeException), 5 the server is going
		/// away (the connection closes after this response).
		/// </summary>
		public void X(int kind, object data)
		{
			switch (kind)
			{
				case 1:
					Http2Headers((ObjectList)data);
					break;
				case 2:
					byte[] bytes = (byte[])data;
					if (h2HeadersSeen && bytes != null && bytes.Length > 0)
					{
						DeliverBody(bytes, 0, bytes.Length);
					}
					break;
				case 3:
					h2Done = true;
					break;
				case 4:
					h2Error = data as ErrorCodeException;
					if (h2Error == null)
					{
						h2Error = new ErrorCodeException(1120, "HTTP/2 stream error.");
					}
					h2Done = true;
					break;
				case 5:
					h2GoAway = true;
					break;
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Configuration settings

		protected internal override string ReadProperty(ConfigReader config)
		{
			if (config.Y("TransferredRequest"))
			{
				if (config.a()) return transferredRequest ? "On" : "Off";
				transferredRequest = TextUtil.W(config.N().Trim(), "on") || config.M();
			}
			else if (config.Y("TransferredDataLimit"))
			{
				if (config.a()) return "" + transferredDataLimit;
				@is(config.k());
			}
			else if (config.Y("TransferredData"))
			{
				if (config.a()) return TextUtil.kU(bv());
			}
			else if (config.Y("TransferredHeaders"))
			{
				if (config.a()) return bq();
			}
			else if (config.Y("StatusLine"))
			{
				if (config.a()) return qW();
			}
			else if (config.Y("HTTPVersion"))
			{
				if (config.a()) return httpVersion;
				string value = config.N().Trim();
				if (value == "2" || value == "2.0")
				{
					httpVersion = "2.0";
				}
				else if (value == "1.0" || value == "1.1")
				{
					httpVersion = value;
				}
				else
				{
					throw new ErrorCodeException(202, "Invalid HTTPVersion: " + value + ".");
				}
			}
			else if (config.Y("AllowHTTPCompression"))
			{
				if (config.a()) return "" + allowCompression;
				allowCompression = config.M();
			}
			else if (config.Y("UserAgent"))
			{
				if (config.a()) return userAgent;
				userAgent = config.N();
			}
			else
			{
				return base.ReadProperty(config);
			}
			return "";
		}

		// ----------------------------------------------------------------------------------------------
		// Events (default: the owner's IEventSink)

		public virtual void FireLog(int logLevel, string message, string logType)
		{
			if (EventSink != null) EventSink.ReportResult(logLevel, message, logType);
		}

		public virtual void FireTransfer(int direction, long bytesTransferred, int percentDone, byte[] text)
		{
			if (EventSink != null) EventSink.ReportChunk(direction, bytesTransferred, percentDone, text);
		}

		public virtual void OnHeader(string field, string value)
		{
			if (EventSink != null) EventSink.ReportName(field, value);
		}

		public virtual void OnRedirect(string location, bool[] accept)
		{
			if (EventSink != null) EventSink.ReportFlags(location, accept);
		}

		public virtual void OnSetCookie(string name, string value, string expires, string domain, string path, bool secure)
		{
			if (EventSink != null) EventSink.ReportHeaders(name, value, expires, domain, path, secure);
		}

		public virtual void OnStartTransfer(int direction)
		{
			if (EventSink != null) EventSink.ReportState(direction);
		}

		public virtual void OnEndTransfer(int direction)
		{
			if (EventSink != null) EventSink.ReportCount(direction);
		}

		public virtual void OnStatus(string httpVersion, int statusCode, string description)
		{
			if (EventSink != null) EventSink.ReportSize(httpVersion, statusCode, description);
		}

		public virtual void OnConnectionStatus(string connectionEvent, int statusCode, string description, string extra)
		{
			if (EventSink != null) EventSink.ReportItem(connectionEvent, statusCode, description);
		}

		public override void OnMessage(string connectionEvent, int code, string description, string extra)
		{
			OnConnectionStatus(connectionEvent, code, description, extra);
		}

		public override void OnConnected(int code, string description)
		{
			if (EventSink != null) EventSink.ReportError(code, description);
		}

		public override void OnDisconnected(int code, string description)
		{
			if (EventSink != null) EventSink.ReportNotice(code, description);
		}

		public override void FireError(int code, string description)
		{
			if (EventSink != null) EventSink.ReportDetail(code, description);
		}

		public override void FireSSLStatus(string message)
		{
			if (EventSink != null) EventSink.FireSSLStatus(message);
		}

		public override void FireSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept)
		{
			if (EventSink != null) EventSink.FireSSLServerAuthentication(certificate, subject, issuer, status, accept);
		}

		/// <summary>Received data: kept until the request in progress reads it; any data extends the timeout.</summary>
		public override void ProcessIncoming(byte[] data, bool isLast)
		{
			lock (SyncRoot)
			{
				incoming.Append(data);
			}
			Touch(data.Length);
		}

		// ----------------------------------------------------------------------------------------------
		// URL handling

		private void SetUrl(string value)
		{
			url = value;
			if (value.Length == 0)
			{
				urlHost = "";
				urlAuthority = "";
				urlPath = "/";
				urlQuery = "";
				return;
			}
			string rest = value;
			int fragment = rest.IndexOf('#');
			if (fragment >= 0)
			{
				rest = rest.Substring(0, fragment);
			}
			string scheme = "http";
			int schemeEnd = rest.IndexOf("://", StringComparison.Ordinal);
			if (schemeEnd >= 0)
			{
				scheme = rest.Substring(0, schemeEnd).ToLower(CultureInfo.InvariantCulture);
				rest = rest.Substring(schemeEnd + 3);
			}
			if (scheme != "http" && scheme != "https")
			{
				throw new ErrorCodeException(153, "Specified URLScheme is invalid: " + scheme + ".");
			}
			int pathStart = rest.IndexOfAny(new char[] { '/', '?' });
			string authority = pathStart < 0 ? rest : rest.Substring(0, pathStart);
			string pathAndQuery = pathStart < 0 ? "/" : rest.Substring(pathStart);
			int at = authority.LastIndexOf('@');
			if (at >= 0)
			{
				string credentials = authority.Substring(0, at);
				authority = authority.Substring(at + 1);
				int colon = credentials.IndexOf(':');
				iK(TextUtil.n(3, colon < 0 ? credentials : credentials.Substring(0, colon)));
				if (colon >= 0)
				{
					ii(TextUtil.n(3, credentials.Substring(colon + 1)));
				}
			}
			string host = authority;
			int port = scheme == "https" ? 443 : 80;
			int portStart = authority.StartsWith("[", StringComparison.Ordinal) ? authority.IndexOf("]:", StringComparison.Ordinal) + 1 : authority.LastIndexOf(':');
			if (portStart > 0)
			{
				host = authority.Substring(0, portStart);
				string portText = authority.Substring(portStart + 1);
				if (portText.Length > 0 && (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535))
				{
					throw new ErrorCodeException(152, "Invalid port in URL: " + value + ".");
				}
				if (portText.Length == 0)
				{
					port = scheme == "https" ? 443 : 80;
					authority = host;
				}
			}
			if (host.StartsWith("[", StringComparison.Ordinal) && host.EndsWith("]", StringComparison.Ordinal))
			{
				host = host.Substring(1, host.Length - 2);
			}
			if (host.Length == 0)
			{
				throw new ErrorCodeException(152, "No server specified in URL.");
			}
			if (pathAndQuery.StartsWith("?", StringComparison.Ordinal))
			{
				pathAndQuery = "/" + pathAndQuery;
			}
			int query = pathAndQuery.IndexOf('?');
			urlScheme = scheme;
			urlHost = host;
			urlAuthority = authority;
			urlPort = port;
			urlPath = query < 0 ? pathAndQuery : pathAndQuery.Substring(0, query);
			urlQuery = query < 0 ? "" : pathAndQuery.Substring(query);
		}

		private string CurrentUrl()
		{
			return urlScheme + "://" + urlAuthority + urlPath + urlQuery;
		}

		private string ResolveLocation(string location)
		{
			if (location.IndexOf("://", StringComparison.Ordinal) > 0)
			{
				return location;
			}
			if (location.StartsWith("//", StringComparison.Ordinal))
			{
				return urlScheme + ":" + location;
			}
			if (location.StartsWith("/", StringComparison.Ordinal))
			{
				return urlScheme + "://" + urlAuthority + location;
			}
			if (location.StartsWith("?", StringComparison.Ordinal))
			{
				return urlScheme + "://" + urlAuthority + urlPath + location;
			}
			int slash = urlPath.LastIndexOf('/');
			return urlScheme + "://" + urlAuthority + (slash < 0 ? "/" : urlPath.Substring(0, slash + 1)) + location;
		}

		// ----------------------------------------------------------------------------------------------
		// Request processing

		private void Request(string method, string target)
		{
			ResetState();
			customMethod = "";
			redirectedAway = false;
			if (!TextUtil.ky(target))
			{
				KJ(target);
			}
			if (urlHost.Length == 0)
			{
				throw new ErrorCodeException(152, "No server specified in URL.");
			}
			BodySource body = OpenBody(method);
			postData = SecurityProviderBase.EmptyBytes;
			attachedFile = "";
			bool digestRetried = false;
			int redirects = 0;
			while (true)
			{
				Exchange(method, body);

				if (statusCode == 401 && HandleAuthenticationChallenge(ref digestRetried))
				{
					continue;
				}

				string location = FindResponseHeader("Location");
				if (statusCode >= 300 && statusCode < 400 && statusCode != 304 && location.Length > 0)
				{
					string next = ResolveLocation(location);
					bool sameScheme = next.StartsWith(urlScheme + ":", StringComparison.OrdinalIgnoreCase);
					bool[] accept = new bool[] { followRedirects == 1 || (followRedirects == 2 && sameScheme) };
					OnRedirect(next, accept);
					if (accept[0])
					{
						if (++redirects > MaxRedirects)
						{
							throw new ErrorCodeException(151, "HTTP protocol error. Too many redirects.");
						}
						string previousHost = urlHost;
						bool wasHttps = urlScheme == "https";
						SetUrl(next);
						if (!string.Equals(previousHost, urlHost, StringComparison.OrdinalIgnoreCase) || (wasHttps && urlScheme != "https"))
						{
							redirectedAway = true;
						}
						if (statusCode == 303 || ((statusCode == 301 || statusCode == 302) && method == "POST"))
						{
							if (method != "HEAD")
							{
								method = "GET";
							}
							body = BodySource.Empty;
						}
						continue;
					}
				}
				break;
			}
			if (statusCode >= 300)
			{
				throw new ErrorCodeException(151, "HTTP protocol error. " + statusLine.Substring(statusLine.IndexOf(' ') + 1));
			}
		}

		private bool HandleAuthenticationChallenge(ref bool digestRetried)
		{
			if (authorization.Length > 0 || user.Length == 0)
			{
				return false;
			}
			if (authScheme == 1 && !digestRetried)
			{
				string challenge = FindChallenge("Digest");
				if (challenge == null)
				{
					return false;
				}
				if (digest == null)
				{
					digest = new DigestAuthenticator();
				}
				digest.SetCredentials(user, password);
				digest.ParseChallenge(challenge);
				digestReady = true;
				digestRetried = true;
				return true;
			}
			if ((authScheme == 4 || authScheme == 5) && ntlmStep == 1 && http2 == null)
			{
				string challenge = FindChallenge(authScheme == 4 ? "NTLM" : "Negotiate");
				if (challenge == null || challenge.Length == 0 || !yE())
				{
					ntlmStep = 0;
					return false;
				}
				ntlmChallenge = challenge;
				ntlmStep = 2;
				return true;
			}
			return false;
		}

		private string FindChallenge(string scheme)
		{
			for (int i = 0; i < responseFields.Count; i++)
			{
				HeaderParameter field = (HeaderParameter)responseFields[i];
				if (!TextUtil.W(field.GetName(), "WWW-Authenticate"))
				{
					continue;
				}
				string value = field.GetValue().Trim();
				if (value.Length >= scheme.Length && string.Compare(value, 0, scheme, 0, scheme.Length, StringComparison.OrdinalIgnoreCase) == 0 && (value.Length == scheme.Length || value[scheme.Length] == ' '))
				{
					return value.Substring(scheme.Length).Trim();
				}
			}
			return null;
		}

		private string BuildAuthorization(string method, byte[] bodyBytes)
		{
			if (redirectedAway)
			{
				return "";
			}
			if (authorization.Length > 0)
			{
				return authorization;
			}
			if (user.Length == 0)
			{
				return "";
			}
			switch (authScheme)
			{
				case 0:
					return "Basic " + TextUtil.t(1, user + ":" + password);
				case 1:
					if (!digestReady)
					{
						return "";
					}
					digest.SetRequestData(method, urlPath + urlQuery, bodyBytes);
					return digest.BuildAuthorizationHeader();
				case 4:
				case 5:
					if (http2 != null)
					{
						return "";
					}
					string mechanism = authScheme == 4 ? "NTLM" : "Negotiate";
					if (ntlmStep == 2)
					{
						ntlmStep = 3;
						return mechanism + " " + H(mechanism, user, password, urlHost, ntlmChallenge);
					}
					ntlmStep = 1;
					return mechanism + " " + H(mechanism, user, password, urlHost, "");
				default:
					return "";
			}
		}

		private string BuildProxyAuthorization()
		{
			if (proxy == null)
			{
				return "";
			}
			if (proxy.GetScheme() == 2)
			{
				return proxy.GetAuthorizationHeader();
			}
			if (proxy.GetScheme() == 0 && proxy.GetUserName().Length > 0)
			{
				return "Basic " + TextUtil.t(1, proxy.GetUserName() + ":" + proxy.GetPassword());
			}
			return "";
		}

		/// <summary>One request and its response, on a kept connection when possible.</summary>
		private void Exchange(string method, BodySource body)
		{
			bool reused = EnsureConnection();
			try
			{
				SendAndReceive(method, body);
			}
			catch (StaleConnectionException)
			{
				if (!reused)
				{
					CloseConnection();
					throw new ErrorCodeException(1120, "Connection dropped by remote host.");
				}
				CloseConnection();
				ResetState();
				EnsureConnection();
				try
				{
					SendAndReceive(method, body);
				}
				catch (StaleConnectionException)
				{
					CloseConnection();
					throw new ErrorCodeException(1120, "Connection dropped by remote host.");
				}
				catch (ErrorCodeException)
				{
					CloseConnection();
					throw;
				}
			}
			catch (ErrorCodeException)
			{
				CloseConnection();
				throw;
			}
			if (closeAfterResponse || h2GoAway)
			{
				CloseConnection();
			}
		}

		private void SendAndReceive(string method, BodySource body)
		{
			try
			{
				if (http2 != null)
				{
					SendAndReceiveHttp2(method, body);
				}
				else
				{
					SendAndReceiveHttp1(method, body);
				}
			}
			catch (StaleConnectionException)
			{
				throw;
			}
			catch (ErrorCodeException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Connection

		/// <summary>Connects to the host of the URL (or the proxy); returns true when a kept connection is reused.</summary>
		private bool EnsureConnection()
		{
			bool https = urlScheme == "https";
			bool useProxy = proxy != null && !TextUtil.ky(proxy.GetHost());
			bool tunnel = false;
			bool tls = https;
			string host = urlHost;
			int port = urlPort;
			if (useProxy)
			{
				int sslMode = proxy.GetFlags();
				tunnel = sslMode == 3 || (sslMode == 0 && https) || (sslMode == 1 && https);
				if (!tunnel)
				{
					host = proxy.GetHost();
					port = proxy.GetPort() > 0 ? proxy.GetPort() : 80;
					tls = sslMode == 1;
				}
			}
			bool h2 = httpVersion == "2.0" && tls && (!useProxy || tunnel);
			string route = (tls ? "https://" : "http://") + host + ":" + port + (tunnel ? "|" + proxy.GetHost() + ":" + proxy.GetPort() : "") + (h2 ? "|h2" : "");

			if (yE() && route == connectedRoute)
			{
				try
				{
					ProcessEvents(0);
				}
				catch (ErrorCodeException)
				{
					CloseConnection();
				}
				if (yE())
				{
					return true;
				}
			}
			CloseConnection();

			FirewallSettings current = GetFirewall();
			if (current != proxyTunnel)
			{
				userFirewall = current;
			}
			if (tunnel)
			{
				proxyTunnel = new FirewallSettings();
				proxyTunnel.SetType(1);
				proxyTunnel.SetHost(proxy.GetHost());
				proxyTunnel.SetPort(proxy.GetPort() > 0 ? proxy.GetPort() : 80);
				proxyTunnel.SetAuthorization(BuildProxyAuthorization());
				SetFirewall(proxyTunnel);
			}
			else
			{
				SetFirewall(userFirewall);
			}

			SetRemoteHost(host);
			gV(port);
			OT(tls);
			OL(h2 ? "h2,http/1.1" : "");
			lock (SyncRoot)
			{
				incoming.s();
			}
			F(2, "Connecting to " + host + ":" + port + ".", "Info");
			t(true, true);
			connectedRoute = route;
			plainProxyRoute = useProxy && !tunnel;
			h2GoAway = false;
			http2 = null;
			if (h2 && TextUtil.W(V("SSLNegotiatedALPN"), "h2"))
			{
				http2 = new Http2Connection(this);
				http2.SetTimeout(GetWaitCount());
				http2.SendPreface();
				F(2, "HTTP/2 selected by the server.", "Info");
			}
			return false;
		}

		private void CloseConnection()
		{
			connectedRoute = "";
			if (http2 != null)
			{
				http2.Detach();
				http2 = null;
			}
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
				incoming.s();
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Request headers and body

		private ObjectList BuildRequestFields(string method, BodySource body)
		{
			ObjectList fields = new ObjectList();
			fields.Add(new HeaderParameter("Host", urlAuthority));
			if (userAgent.Length > 0)
			{
				fields.Add(new HeaderParameter("User-Agent", userAgent));
			}
			if (allowCompression)
			{
				fields.Add(new HeaderParameter("Accept-Encoding", "gzip, deflate"));
			}
			string auth = BuildAuthorization(method, body.Bytes);
			if (auth.Length > 0)
			{
				fields.Add(new HeaderParameter("Authorization", auth));
			}
			if (plainProxyRoute)
			{
				string proxyAuth = BuildProxyAuthorization();
				if (proxyAuth.Length > 0)
				{
					fields.Add(new HeaderParameter("Proxy-Authorization", proxyAuth));
				}
			}
			string cookieHeader = BuildCookieHeader();
			if (cookieHeader.Length > 0)
			{
				fields.Add(new HeaderParameter("Cookie", cookieHeader));
			}
			bool bodyMethod = method != "GET" && method != "HEAD" && method != "DELETE" && method != "OPTIONS";
			if (body.Length > 0 || bodyMethod)
			{
				if (contentType.Length > 0)
				{
					fields.Add(new HeaderParameter("Content-Type", contentType));
				}
				fields.Add(new HeaderParameter("Content-Length", "" + body.Length));
			}
			AddHeaderLines(fields, otherHeaders);
			TextBuffer extra = new TextBuffer();
			WriteHeaders(extra);
			AddHeaderLines(fields, extra.ToText());
			return fields;
		}

		private static void AddHeaderLines(ObjectList fields, string text)
		{
			if (TextUtil.ky(text))
			{
				return;
			}
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				int colon = line.IndexOf(':');
				if (colon <= 0)
				{
					continue;
				}
				string name = line.Substring(0, colon).Trim();
				string value = line.Substring(colon + 1).Trim();
				for (int j = fields.Count - 1; j >= 0; j--)
				{
					if (TextUtil.W(((HeaderParameter)fields[j]).GetName(), name) && !TextUtil.W(name, "Cookie"))
					{
						fields.RemoveAt(j);
					}
				}
				fields.Add(new HeaderParameter(name, value));
			}
		}

		private string BuildCookieHeader()
		{
			StringBuilder result = new StringBuilder();
			string host = urlHost.ToLower(CultureInfo.InvariantCulture);
			for (int i = 0; i < cookies.Count; i++)
			{
				Cookie cookie = (Cookie)cookies[i];
				string domain = cookie.GetDomain().ToLower(CultureInfo.InvariantCulture).TrimStart('.');
				if (domain.Length > 0 && host != domain && !host.EndsWith("." + domain, StringComparison.Ordinal))
				{
					continue;
				}
				string path = cookie.GetPath();
				if (path.Length > 0 && !urlPath.StartsWith(path, StringComparison.Ordinal))
				{
					continue;
				}
				if (cookie.IsSecure() && urlScheme != "https")
				{
					continue;
				}
				if (result.Length > 0)
				{
					result.Append("; ");
				}
				result.Append(cookie.GetName()).Append('=').Append(cookie.GetValue());
			}
			return result.ToString();
		}

		/// <summary>The body of a request: bytes, a file read at each send, or a stream read once.</summary>
		private sealed class BodySource
		{
			internal static readonly BodySource Empty = new BodySource(SecurityProviderBase.EmptyBytes, "");
			internal readonly byte[] Bytes;
			internal readonly string File;
			internal readonly long Length;

			internal BodySource(byte[] bytes, string file)
			{
				Bytes = bytes;
				File = file;
				Length = file.Length > 0 ? new FileInfo(file).Length : bytes.Length;
			}
		}

		private BodySource OpenBody(string method)
		{
			if (method == "GET" || method == "HEAD" || method == "DELETE" || method == "OPTIONS")
			{
				return BodySource.Empty;
			}
			if (attachedFile.Length > 0)
			{
				if (!File.Exists(attachedFile))
				{
					throw new ErrorCodeException(302, "Can't open AttachedFile: " + attachedFile + ".");
				}
				return new BodySource(SecurityProviderBase.EmptyBytes, attachedFile);
			}
			if (uploadStream != null)
			{
				ByteBuffer content = new ByteBuffer();
				byte[] block = new byte[BlockSize];
				int read;
				try
				{
					while ((read = uploadStream.y(block, 0, block.Length)) > 0)
					{
						content.Append(block, 0, read);
					}
					if (CO())
					{
						uploadStream.u();
					}
				}
				catch (IOException ex)
				{
					throw new ErrorCodeException(305, ex.Message);
				}
				uploadStream = null;
				return new BodySource(content.ToArray(), "");
			}
			return new BodySource(postData, "");
		}

		/// <summary>Reads the body in blocks; the handler gets each block and whether it is the last one.</summary>
		private void ReadBody(BodySource body, BodyBlockHandler handler)
		{
			if (body.File.Length == 0)
			{
				int offset = 0;
				do
				{
					int count = Math.Min(BlockSize, body.Bytes.Length - offset);
					handler(body.Bytes, offset, count, offset + count >= body.Bytes.Length);
					offset += count;
				}
				while (offset < body.Bytes.Length);
				return;
			}
			ByteStream file = null;
			try
			{
				file = new FileReadStream(body.File);
				byte[] block = new byte[BlockSize];
				long sent = 0;
				int read;
				while ((read = file.y(block, 0, block.Length)) > 0)
				{
					sent += read;
					handler(block, 0, read, sent >= body.Length);
				}
			}
			catch (IOException ex)
			{
				throw new ErrorCodeException(302, "Can't read AttachedFile: " + ex.Message);
			}
			finally
			{
				if (file != null)
				{
					file.u();
				}
			}
		}

		private delegate void BodyBlockHandler(byte[] data, int offset, int count, bool last);

		// ----------------------------------------------------------------------------------------------
		// HTTP/1.x

		private void SendAndReceiveHttp1(string method, BodySource body)
		{
			ObjectList fields = BuildRequestFields(method, body);
			string target = plainProxyRoute ? CurrentUrl() : urlPath + urlQuery;
			string version = httpVersion == "1.0" ? "HTTP/1.0" : "HTTP/1.1";
			StringBuilder head = new StringBuilder();
			head.Append(method).Append(' ').Append(target).Append(' ').Append(version).Append("\r\n");
			for (int i = 0; i < fields.Count; i++)
			{
				HeaderParameter field = (HeaderParameter)fields[i];
				head.Append(field.GetName()).Append(": ").Append(field.GetValue()).Append("\r\n");
			}
			head.Append("\r\n");
			byte[] headBytes = TextUtil.kN(head.ToString());

			ClearResponse();
			lock (SyncRoot)
			{
				incoming.s();
			}
			RecordRequestHead(headBytes);
			F(1, method + " " + CurrentUrl(), "Info");
			F(2, head.ToString(), "RequestHeaders");
			try
			{
				v(headBytes, 0, headBytes.Length, 1);
				SendBody(body, delegate (byte[] data, int offset, int count) { v(data, offset, count, 1); });
			}
			catch (ErrorCodeException)
			{
				if (!yE())
				{
					throw new StaleConnectionException();
				}
				throw;
			}
			ReadResponseHttp1(method);
		}

		private delegate void BodyWriter(byte[] data, int offset, int count);

		private void SendBody(BodySource body, BodyWriter writer)
		{
			if (body.Length == 0)
			{
				return;
			}
			long sent = 0;
			OnStartTransfer(0);
			ReadBody(body, delegate (byte[] data, int offset, int count, bool last)
			{
				if (count <= 0)
				{
					return;
				}
				writer(data, offset, count);
				sent += count;
				RecordRequestBody(data, offset, count);
				byte[] chunk = new byte[count];
				Array.Copy(data, offset, chunk, 0, count);
				FireTransfer(0, sent, body.Length > 0 ? (int)(sent * 100 / body.Length) : 0, chunk);
			});
			OnEndTransfer(0);
			F(3, "Request body: " + sent + " bytes.", "RequestBody");
		}

		private void RecordRequestHead(byte[] head)
		{
			bel = new ByteBuffer();
			bek = transferredRequest ? head : SecurityProviderBase.EmptyBytes;
		}

		private void RecordRequestBody(byte[] data, int offset, int count)
		{
			if (transferredRequest)
			{
				bel.Append(data, offset, count);
			}
		}

		private void ReadResponseHttp1(string method)
		{
			string head;
			while (true)
			{
				head = ReadHeaderBlock();
				int code = ParseStatusLine(head);
				if (code >= 100 && code < 200 && code != 101)
				{
					continue;
				}
				break;
			}
			ParseHeaderBlock(head);

			string transferEncoding = FindResponseHeader("Transfer-Encoding");
			string connection = FindResponseHeader("Connection");
			chunked = transferEncoding.ToLower(CultureInfo.InvariantCulture).IndexOf("chunked", StringComparison.Ordinal) >= 0;
			closeAfterResponse = TextUtil.W(connection, "close") || (responseVersion == "1.0" && !TextUtil.W(connection, "keep-alive")) || httpVersion == "1.0";
			noBody = method == "HEAD" || statusCode == 204 || statusCode == 304 || (statusCode >= 100 && statusCode < 200);
			if (noBody)
			{
				return;
			}
			StartBody();
			if (chunked)
			{
				ReadChunkedBody();
			}
			else if (contentLength >= 0)
			{
				ReadFixedBody(contentLength);
			}
			else
			{
				closeAfterResponse = true;
				ReadBodyUntilClose();
			}
			EndBody();
		}

		private string ReadHeaderBlock()
		{
			byte[] terminator = new byte[] { 13, 10, 13, 10 };
			int searched = 0;
			while (true)
			{
				lock (SyncRoot)
				{
					int end = incoming.IndexOf(terminator, Math.Max(0, searched - 3));
					if (end >= 0)
					{
						string text = TextUtil.kc(incoming.Slice(0, end));
						incoming.N(0, end + 4);
						return text;
					}
					searched = incoming.GetLength();
				}
				if (!ReceiveMore(searched))
				{
					if (searched == 0)
					{
						throw new StaleConnectionException();
					}
					throw new ErrorCodeException(1120, "Connection dropped by remote host before the response headers were received.");
				}
			}
		}

		/// <summary>Waits until more than have bytes are received; false when the connection closed first.</summary>
		private bool ReceiveMore(int have)
		{
			while (true)
			{
				lock (SyncRoot)
				{
					if (incoming.GetLength() > have)
					{
						return true;
					}
				}
				if (!yE())
				{
					lock (SyncRoot)
					{
						return incoming.GetLength() > have;
					}
				}
				W();
			}
		}

		private int ParseStatusLine(string head)
		{
			int lineEnd = head.IndexOf("\r\n", StringComparison.Ordinal);
			string line = lineEnd < 0 ? head : head.Substring(0, lineEnd);
			string[] parts = line.Split(new char[] { ' ' }, 3);
			int code;
			if (parts.Length < 2 || !parts[0].StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out code))
			{
				throw new ErrorCodeException(151, "HTTP protocol error. Invalid status line: " + line);
			}
			statusLine = line;
			statusCode = code;
			responseVersion = parts[0].Substring(5);
			string description = parts.Length > 2 ? parts[2] : "";
			F(1, line, "Info");
			OnStatus(responseVersion, code, description);
			return code;
		}

		private void ParseHeaderBlock(string head)
		{
			F(2, head, "ResponseHeaders");
			string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
			string name = null;
			string value = null;
			for (int i = 1; i < lines.Length; i++)
			{
				string line = lines[i];
				if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && name != null)
				{
					value += " " + line.Trim();
					continue;
				}
				if (name != null)
				{
					HandleResponseHeader(name, value);
				}
				int colon = line.IndexOf(':');
				if (colon <= 0)
				{
					name = null;
					continue;
				}
				name = line.Substring(0, colon).Trim();
				value = line.Substring(colon + 1).Trim();
			}
			if (name != null)
			{
				HandleResponseHeader(name, value);
			}
		}

		private void ReadFixedBody(long length)
		{
			long remaining = length;
			while (remaining > 0)
			{
				byte[] block = TakeIncoming(remaining);
				if (block != null)
				{
					DeliverBody(block, 0, block.Length);
					remaining -= block.Length;
					continue;
				}
				if (!ReceiveMore(0))
				{
					throw new ErrorCodeException(1120, "Connection dropped by remote host before the response body was complete.");
				}
			}
		}

		private void ReadBodyUntilClose()
		{
			while (true)
			{
				byte[] block = TakeIncoming(long.MaxValue);
				if (block != null)
				{
					DeliverBody(block, 0, block.Length);
					continue;
				}
				if (!ReceiveMore(0))
				{
					return;
				}
			}
		}

		private void ReadChunkedBody()
		{
			while (true)
			{
				string sizeLine = ReadLine();
				int extension = sizeLine.IndexOf(';');
				if (extension >= 0)
				{
					sizeLine = sizeLine.Substring(0, extension);
				}
				long size;
				if (!long.TryParse(sizeLine.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) || size < 0)
				{
					throw new ErrorCodeException(151, "HTTP protocol error. Invalid chunk size: " + sizeLine);
				}
				if (size == 0)
				{
					break;
				}
				ReadFixedBody(size);
				ReadLine();
			}
			while (ReadLine().Length > 0)
			{
			}
		}

		private string ReadLine()
		{
			byte[] lineEnd = new byte[] { 13, 10 };
			while (true)
			{
				int have;
				lock (SyncRoot)
				{
					int end = incoming.IndexOf(lineEnd);
					if (end >= 0)
					{
						string line = TextUtil.kc(incoming.Slice(0, end));
						incoming.N(0, end + 2);
						return line;
					}
					have = incoming.GetLength();
				}
				if (!ReceiveMore(have))
				{
					throw new ErrorCodeException(1120, "Connection dropped by remote host before the response body was complete.");
				}
			}
		}

		private byte[] TakeIncoming(long most)
		{
			lock (SyncRoot)
			{
				int count = (int)Math.Min(incoming.GetLength(), most);
				if (count <= 0)
				{
					return null;
				}
				byte[] block = incoming.Slice(0, count);
				incoming.N(0, count);
				return block;
			}
		}

		// ----------------------------------------------------------------------------------------------
		// HTTP/2

		private void SendAndReceiveHttp2(string method, BodySource body)
		{
			ObjectList fields = BuildRequestFields(method, body);
			ObjectList headers = new ObjectList();
			headers.Add(new HeaderField(":method", method));
			headers.Add(new HeaderField(":scheme", urlScheme));
			headers.Add(new HeaderField(":authority", urlAuthority));
			headers.Add(new HeaderField(":path", urlPath + urlQuery));
			StringBuilder logText = new StringBuilder();
			for (int i = 0; i < fields.Count; i++)
			{
				HeaderParameter field = (HeaderParameter)fields[i];
				string name = field.GetName().ToLower(CultureInfo.InvariantCulture);
				if (name == "host" || HeadersFrame.IsHopByHopHeader(name, field.GetValue()))
				{
					continue;
				}
				headers.Add(new HeaderField(name, field.GetValue()));
				logText.Append(name).Append(": ").Append(field.GetValue()).Append("\r\n");
			}

			ClearResponse();
			h2HeadersSeen = false;
			h2Done = false;
			h2Error = null;
			RecordRequestHead(TextUtil.kN(method + " " + urlPath + urlQuery + " HTTP/2.0\r\n" + logText + "\r\n"));
			F(1, method + " " + CurrentUrl() + " (HTTP/2)", "Info");
			F(2, logText.ToString(), "RequestHeaders");

			http2.OpenStream(headers, body.Length == 0);
			SendBody(body, delegate (byte[] data, int offset, int count)
			{
				http2.ReceiveData(data, offset, count, false);
			});
			if (body.Length > 0)
			{
				http2.ReceiveData(SecurityProviderBase.EmptyBytes, 0, 0, true);
			}

			bool started = false;
			while (!h2Done)
			{
				http2.FlushStream();
				byte[] frame = TakeFrame();
				if (frame != null)
				{
					started = true;
					http2.HandleData(frame, 0, false);
					continue;
				}
				if (!yE())
				{
					http2.HandleData(SecurityProviderBase.EmptyBytes, 0, true);
					if (!started)
					{
						http2 = null;
						throw new StaleConnectionException();
					}
					break;
				}
				http2.CheckTimeouts();
				W();
			}
			if (h2Error != null)
			{
				throw h2Error;
			}
			if (!h2HeadersSeen)
			{
				throw new ErrorCodeException(1120, "Connection dropped by remote host before the response headers were received.");
			}
			EndBody();
		}

		/// <summary>One complete HTTP/2 frame from the received data, or null.</summary>
		private byte[] TakeFrame()
		{
			lock (SyncRoot)
			{
				if (incoming.GetLength() < 9)
				{
					return null;
				}
				int length = (incoming.ByteAt(0) << 16) | (incoming.ByteAt(1) << 8) | incoming.ByteAt(2);
				if (incoming.GetLength() < length + 9)
				{
					return null;
				}
				byte[] frame = incoming.Slice(0, length + 9);
				incoming.N(0, length + 9);
				return frame;
			}
		}

		private void Http2Headers(ObjectList fields)
		{
			if (fields == null)
			{
				return;
			}
			if (h2HeadersSeen)
			{
				for (int i = 0; i < fields.Count; i++)
				{
					HeaderField trailer = (HeaderField)fields[i];
					HandleResponseHeader(trailer.Name(), trailer.Value());
				}
				return;
			}
			int code = 0;
			for (int i = 0; i < fields.Count; i++)
			{
				HeaderField field = (HeaderField)fields[i];
				if (field.Name() == ":status")
				{
					int.TryParse(field.Value(), NumberStyles.None, CultureInfo.InvariantCulture, out code);
				}
			}
			if (code >= 100 && code < 200)
			{
				return;
			}
			statusCode = code;
			responseVersion = "2.0";
			statusLine = "HTTP/2.0 " + code;
			F(1, statusLine, "Info");
			OnStatus(responseVersion, code, "");
			StringBuilder logText = new StringBuilder();
			for (int i = 0; i < fields.Count; i++)
			{
				HeaderField field = (HeaderField)fields[i];
				if (field.Name().StartsWith(":", StringComparison.Ordinal))
				{
					continue;
				}
				logText.Append(field.Name()).Append(": ").Append(field.Value()).Append("\r\n");
				HandleResponseHeader(field.Name(), field.Value());
			}
			F(2, logText.ToString(), "ResponseHeaders");
			h2HeadersSeen = true;
			StartBody();
		}

		// ----------------------------------------------------------------------------------------------
		// Response

		private void ClearResponse()
		{
			transferredData = new ByteBuffer();
			transferredHeaders = new TextBuffer();
			statusLine = "";
			statusCode = 0;
			responseVersion = "";
			responseFields = new ObjectList();
			contentLength = -1;
			chunked = false;
			closeAfterResponse = false;
			decoder = null;
			receivedBodyBytes = 0;
			transferStarted = false;
			noBody = false;
		}

		private string FindResponseHeader(string name)
		{
			for (int i = 0; i < responseFields.Count; i++)
			{
				HeaderParameter field = (HeaderParameter)responseFields[i];
				if (TextUtil.W(field.GetName(), name))
				{
					return field.GetValue();
				}
			}
			return "";
		}

		private void HandleResponseHeader(string name, string value)
		{
			responseFields.Add(new HeaderParameter(name, value));
			transferredHeaders.AppendText(name).AppendText(": ").AppendText(value).AppendText("\r\n");
			if (TextUtil.W(name, "Content-Length"))
			{
				long length;
				if (long.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length))
				{
					contentLength = length;
				}
			}
			else if (TextUtil.W(name, "Content-Encoding"))
			{
				string encoding = value.Trim().ToLower(CultureInfo.InvariantCulture);
				if (encoding == "gzip" || encoding == "x-gzip" || encoding == "deflate")
				{
					decoder = new ContentDecoder();
					decoder.SetEncoding(encoding == "x-gzip" ? "gzip" : encoding);
				}
			}
			else if (TextUtil.W(name, "Set-Cookie"))
			{
				StoreCookie(value);
			}
			OnHeader(name, value);
		}

		private void StoreCookie(string header)
		{
			Cookie parsed = Cookie.Parse(header);
			if (parsed == null || parsed.GetName().Length == 0)
			{
				return;
			}
			ObjectList parameters = HeaderParameter.Parse(header);
			string path = parsed.GetPath();
			if (path.Length == 0)
			{
				int slash = urlPath.LastIndexOf('/');
				path = slash <= 0 ? "/" : urlPath.Substring(0, slash);
			}
			string domain = parsed.GetDomain().Length > 0 ? parsed.GetDomain() : urlHost;
			string cookieDomain = domain.ToLower(CultureInfo.InvariantCulture).TrimStart('.');
			string requestHost = urlHost.ToLower(CultureInfo.InvariantCulture);
			if (requestHost != cookieDomain && !requestHost.EndsWith("." + cookieDomain, StringComparison.Ordinal))
			{
				return;
			}
			bool secure = parsed.IsSecure() || header.ToLower(CultureInfo.InvariantCulture).Replace(" ", "").IndexOf(";secure", StringComparison.Ordinal) >= 0;
			bool expired = false;
			string maxAge = HeaderParameter.FindValue(parameters, "max-age");
			int seconds;
			if (maxAge.Length > 0 && int.TryParse(maxAge, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out seconds))
			{
				expired = seconds <= 0;
			}
			else if (parsed.GetExpires().Length > 0)
			{
				DateTime when;
				if (DateTime.TryParse(parsed.GetExpires().Replace("-", " "), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
				{
					expired = when < DateTime.UtcNow;
				}
			}
			Cookie stored = new Cookie(parsed.GetName(), parsed.GetValue(), parsed.GetExpires(), domain, path, secure, parsed.GetExpires().Length == 0 && maxAge.Length == 0);
			for (int i = cookies.Count - 1; i >= 0; i--)
			{
				if (stored.Equals(cookies[i]))
				{
					cookies.RemoveAt(i);
				}
			}
			if (!expired)
			{
				cookies.Add(stored);
			}
			OnSetCookie(parsed.GetName(), parsed.GetValue(), parsed.GetExpires(), parsed.GetDomain(), parsed.GetPath(), secure);
		}

		private void StartBody()
		{
			if (!transferStarted)
			{
				transferStarted = true;
				OnStartTransfer(1);
			}
		}

		private void EndBody()
		{
			if (!transferStarted)
			{
				return;
			}
			transferStarted = false;
			OnEndTransfer(1);
			F(3, "Response body: " + transferredData.GetLength() + " bytes.", "ResponseBody");
		}

		private void DeliverBody(byte[] data, int offset, int count)
		{
			receivedBodyBytes += count;
			int percent = contentLength > 0 ? (int)Math.Min(100, receivedBodyBytes * 100 / contentLength) : 0;
			byte[] block;
			if (decoder != null)
			{
				if (!decoder.DecodeChunk(data, offset, count))
				{
					return;
				}
				block = decoder.GetDecodedBuffer();
			}
			else
			{
				block = new byte[count];
				Array.Copy(data, offset, block, 0, count);
			}
			if (block.Length == 0)
			{
				return;
			}
			int keep = block.Length;
			if (transferredDataLimit > 0)
			{
				keep = (int)Math.Max(0, Math.Min(keep, transferredDataLimit - transferredData.GetLength()));
			}
			if (keep > 0)
			{
				transferredData.Append(block, 0, keep);
			}
			FireTransfer(1, receivedBodyBytes, percent, block);
		}

		/// <summary>Raised when a kept connection turns out to be closed before any response byte came.</summary>
		private sealed class StaleConnectionException : Exception
		{
		}
	}
}
