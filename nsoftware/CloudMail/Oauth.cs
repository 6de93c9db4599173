using System;
using System.ComponentModel;
using System.Drawing.Design;
using Asn1Codec;

namespace nsoftware.CloudMail
{
	/// <summary>
	/// The Oauth component: obtains OAuth 2.0 access tokens from an authorization server. ClientProfile and
	/// GrantType select the flow (authorization code through the browser and the component's own redirect web
	/// server, implicit, password, client credentials, device code, JWT bearer assertion or Microsoft 365 admin
	/// consent); GetAuthorization runs it and returns the value of the Authorization header ("Bearer token").
	/// A refresh token that is set is exchanged for a new access token instead.
	/// </summary>
	[LicenseProvider(typeof(OauthExtraValues))]
	public class Oauth : Component, IHttpEvents
	{
		private OAuthAuthorizer engine;
		private OauthFollowRedirects followRedirects = OauthFollowRedirects.frAlways;
		private Proxy proxy = new Proxy();
		private Firewall firewall = new Firewall();

		public Oauth()
		{
			LicenseManager.Validate(typeof(Oauth), this);
			engine = new OAuthAuthorizer(this, new object());
			engine.SetProxy(proxy.Unwrap());
			engine.SetFirewall(firewall.Unwrap());
		}

		/// <summary>The runtime licence key that the licence provider found for this component, if any.</summary>
		[Browsable(false)]
		public string RuntimeLicense { get; set; }

		/// <summary>Shows the component's About box at design time.</summary>
		[Editor(typeof(AboutOauthTypeEditor), typeof(UITypeEditor))]
		public string About
		{
			get { return ""; }
			set { }
		}

		// ----------------------------------------------------------------------------------------------
		// Events

		public event EventHandler<OauthConnectedEventArgs> Connected;
		public event EventHandler<OauthConnectionStatusEventArgs> ConnectionStatus;
		public event EventHandler<OauthDisconnectedEventArgs> Disconnected;
		public event EventHandler<OauthEndTransferEventArgs> EndTransfer;
		public event EventHandler<OauthErrorEventArgs> Error;
		public event EventHandler<OauthHeaderEventArgs> Header;
		public event EventHandler<OauthLaunchBrowserEventArgs> LaunchBrowser;
		public event EventHandler<OauthLogEventArgs> Log;
		public event EventHandler<OauthRedirectEventArgs> Redirect;
		public event EventHandler<OauthReturnURLEventArgs> ReturnURL;
		public event EventHandler<OauthSetCookieEventArgs> SetCookie;
		public event EventHandler<OauthSSLServerAuthenticationEventArgs> SSLServerAuthentication;
		public event EventHandler<OauthSSLStatusEventArgs> SSLStatus;
		public event EventHandler<OauthStartTransferEventArgs> StartTransfer;
		public event EventHandler<OauthStatusEventArgs> Status;
		public event EventHandler<OauthTransferEventArgs> Transfer;

		// ----------------------------------------------------------------------------------------------
		// Properties

		/// <summary>The access token the server returned (or one set to be used).</summary>
		[DefaultValue("")]
		public string AccessToken
		{
			get { return engine.GetAccessToken(); }
			set { Run(() => engine.SetAccessToken(value)); }
		}

		/// <summary>The authorization code (set by the redirect, or by the caller for the web server profile); for the device profile, the device code.</summary>
		[DefaultValue("")]
		public string AuthorizationCode
		{
			get { return engine.GetAuthorizationCode(); }
			set { Run(() => engine.SetAuthorizationCode(value)); }
		}

		/// <summary>The scope of the access requested.</summary>
		[DefaultValue("")]
		public string AuthorizationScope
		{
			get { return engine.GetScope(); }
			set { Run(() => engine.SetScope(value)); }
		}

		/// <summary>The id of the client application (the user name with the password grant).</summary>
		[DefaultValue("")]
		public string ClientId
		{
			get { return engine.GetClientId(); }
			set { Run(() => engine.SetClientId(value)); }
		}

		/// <summary>The type of client application, which selects the flow.</summary>
		[DefaultValue(OauthClientProfiles.cfApplication)]
		public OauthClientProfiles ClientProfile
		{
			get { return (OauthClientProfiles)engine.GetFlowMode(); }
			set { Run(() => engine.SetFlowMode((int)value)); }
		}

		/// <summary>The secret of the client application (the password with the password grant).</summary>
		[DefaultValue("")]
		public string ClientSecret
		{
			get { return engine.GetClientSecret(); }
			set { Run(() => engine.SetClientSecret(value)); }
		}

		/// <summary>The cookies sent with the requests and updated from the Set-Cookie headers received.</summary>
		[Browsable(false)]
		public HTTPCookieList Cookies
		{
			get { return new HTTPCookieList(engine.GetCookies(), false); }
		}

		/// <summary>The lifetime of the access token in seconds, as the server returned it.</summary>
		[Browsable(false)]
		public int ExpiresIn
		{
			get { return engine.GetExpiresIn(); }
		}

		/// <summary>The firewall (tunnel or SOCKS proxy) the connections go through.</summary>
		[Browsable(false)]
		public Firewall Firewall
		{
			get { return firewall; }
			set
			{
				Firewall settings = value == null ? new Firewall() : value;
				Run(() => engine.SetFirewall(settings.Unwrap()));
				firewall = settings;
			}
		}

		/// <summary>Whether the redirects of the token server are followed.</summary>
		[DefaultValue(OauthFollowRedirects.frAlways)]
		public OauthFollowRedirects FollowRedirects
		{
			get { return followRedirects; }
			set
			{
				Run(() => engine.ig((int)value));
				followRedirects = value;
			}
		}

		/// <summary>The grant type of the application profile.</summary>
		[DefaultValue(OauthGrantTypes.ogtAuthorizationCode)]
		public OauthGrantTypes GrantType
		{
			get { return (OauthGrantTypes)engine.GetGrantKind(); }
			set { Run(() => engine.SetGrantKind((int)value)); }
		}

		/// <summary>Extra request header lines ("Name: value", separated by CRLF).</summary>
		[DefaultValue("")]
		public string OtherHeaders
		{
			get { return engine.qL(); }
			set { Run(() => engine.iR(value)); }
		}

		/// <summary>
		/// The parameters added to the authorization URL (AddParam) and the fields of the server's last
		/// response (access_token, expires_in, error, error_description, ...).
		/// </summary>
		[Browsable(false)]
		public OAuthParamList Params
		{
			get { return new OAuthParamList(engine.GetRequestParams(), false); }
		}

		/// <summary>The HTTP proxy the requests go through.</summary>
		[Browsable(false)]
		public Proxy Proxy
		{
			get { return proxy; }
			set
			{
				Proxy settings = value == null ? new Proxy() : value;
				Run(() => engine.SetProxy(settings.Unwrap()));
				proxy = settings;
			}
		}

		/// <summary>The refresh token; when set, GetAuthorization exchanges it for a new access token.</summary>
		[DefaultValue("")]
		public string RefreshToken
		{
			get { return engine.GetRefreshToken(); }
			set { Run(() => engine.SetRefreshToken(value)); }
		}

		/// <summary>The redirect URI sent to the server; empty uses the component's own web server.</summary>
		[DefaultValue("")]
		public string RedirectURI
		{
			get { return engine.GetRedirectUri(); }
			set { Run(() => engine.SetRedirectUri(value)); }
		}

		/// <summary>The authorization endpoint (the device authorization endpoint for the device profile).</summary>
		[DefaultValue("")]
		public string ServerAuthURL
		{
			get { return engine.GetServerAuthUrl(); }
			set { Run(() => engine.SetServerAuthUrl(value)); }
		}

		/// <summary>The token endpoint.</summary>
		[DefaultValue("")]
		public string ServerTokenURL
		{
			get { return engine.GetServerTokenUrl(); }
			set { Run(() => engine.SetServerTokenUrl(value)); }
		}

		/// <summary>The time in seconds an operation may take before it fails (0 waits without limit).</summary>
		[DefaultValue(60)]
		public int Timeout
		{
			get { return engine.GetWaitCount(); }
			set { Run(() => engine.SetWaitCount(value)); }
		}

		/// <summary>The local port of the redirect web server (0 lets the system choose).</summary>
		[DefaultValue(0)]
		public int WebServerPort
		{
			get { return engine.GetLocalPort(); }
			set { Run(() => engine.SetLocalPort(value)); }
		}

		/// <summary>The certificate (with private key) of the redirect web server when it uses TLS.</summary>
		[Browsable(false)]
		public Certificate WebServerSSLCert
		{
			get
			{
				CertificateRecord record = engine.GetCertificate();
				return record == null ? null : new Certificate(record);
			}
			set { Run(() => engine.SetCertificate(value == null ? null : value.Unwrap())); }
		}

		/// <summary>Whether the redirect web server uses TLS (https).</summary>
		[DefaultValue(false)]
		public bool WebServerSSLEnabled
		{
			get { return engine.IsSslEnabled(); }
			set { Run(() => engine.SetSslEnabled(value)); }
		}

		// ----------------------------------------------------------------------------------------------
		// Methods

		/// <summary>Adds a cookie to the ones sent with the requests.</summary>
		public void AddCookie(string cookieName, string cookieValue)
		{
			Run(() => engine.GetCookies().Add(new Cookie(cookieName, cookieValue)));
		}

		/// <summary>Adds a parameter to the authorization URL, or replaces the value of one added before.</summary>
		public void AddParam(string paramName, string paramValue)
		{
			Run(() => engine.SetParam(paramName, paramValue));
		}

		/// <summary>Sets or reads a configuration setting ("Name=value" sets it, "Name" reads it).</summary>
		public string Config(string configurationString)
		{
			string result = "";
			Run(() => result = engine.ApplyConfigString(configurationString));
			return result;
		}

		/// <summary>Processes the pending events.</summary>
		public void DoEvents()
		{
			Run(() => engine.b());
		}

		/// <summary>Runs the flow of the client profile and returns the Authorization header value ("Bearer token").</summary>
		public string GetAuthorization()
		{
			string result = "";
			Run(() => result = engine.GetAuthorizationHeader());
			return result;
		}

		/// <summary>Builds the URL the user visits to authorize the client (for the device profile, requests the device code and returns the verification URL).</summary>
		public string GetAuthorizationURL()
		{
			string result = "";
			Run(() => result = engine.BuildAuthorizationUrl());
			return result;
		}

		/// <summary>Interrupts the operation in progress.</summary>
		public void Interrupt()
		{
			Run(() => engine.Cancel());
		}

		/// <summary>Returns the component to its initial state.</summary>
		public void Reset()
		{
			Run(() => engine.Reset());
		}

		/// <summary>Starts the redirect web server (it is started by GetAuthorization when needed).</summary>
		public void StartWebServer()
		{
			Run(() => engine.ConnectToHost());
		}

		/// <summary>Stops the redirect web server.</summary>
		public void StopWebServer()
		{
			Run(() => engine.Disconnect());
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && engine != null)
			{
				try
				{
					engine.Disconnect();
				}
				catch (ErrorCodeException)
				{
				}
				engine.Dispose();
			}
			base.Dispose(disposing);
		}

		private static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (ErrorCodeException e)
			{
				throw new CloudMailOauthException(e);
			}
		}

		// ----------------------------------------------------------------------------------------------
		// Engine events

		void IHttpEvents.FireReturnURL(string urlPath, string queryString, string[] responseHeaders, string[] responseBody)
		{
			if (ReturnURL == null)
			{
				return;
			}
			OauthReturnURLEventArgs e = new OauthReturnURLEventArgs();
			e._URLPath = urlPath;
			e._QueryString = queryString;
			e._ResponseHeaders = responseHeaders[0];
			e._ResponseBody = responseBody[0];
			ReturnURL(this, e);
			responseHeaders[0] = e._ResponseHeaders;
			responseBody[0] = e._ResponseBody;
		}

		void IHttpEvents.FireLaunchBrowser(string[] url, string[] command)
		{
			if (LaunchBrowser == null)
			{
				return;
			}
			OauthLaunchBrowserEventArgs e = new OauthLaunchBrowserEventArgs();
			e._URL = url[0];
			e._Command = command[0];
			LaunchBrowser(this, e);
			url[0] = e._URL;
			command[0] = e._Command;
		}

		void IHttpEvents.FireConnected(int statusCode, string description)
		{
			if (Connected == null)
			{
				return;
			}
			OauthConnectedEventArgs e = new OauthConnectedEventArgs();
			e._StatusCode = statusCode;
			e._Description = description;
			Connected(this, e);
		}

		void IHttpEvents.FireConnectionStatus(string connectionEvent, int statusCode, string description)
		{
			if (ConnectionStatus == null)
			{
				return;
			}
			OauthConnectionStatusEventArgs e = new OauthConnectionStatusEventArgs();
			e._ConnectionEvent = connectionEvent;
			e._StatusCode = statusCode;
			e._Description = description;
			ConnectionStatus(this, e);
		}

		void IHttpEvents.FireDisconnected(int statusCode, string description)
		{
			if (Disconnected == null)
			{
				return;
			}
			OauthDisconnectedEventArgs e = new OauthDisconnectedEventArgs();
			e._StatusCode = statusCode;
			e._Description = description;
			Disconnected(this, e);
		}

		void IHttpEvents.FireEndTransfer(int direction)
		{
			if (EndTransfer == null)
			{
				return;
			}
			OauthEndTransferEventArgs e = new OauthEndTransferEventArgs();
			e._Direction = direction;
			EndTransfer(this, e);
		}

		void IHttpEvents.FireError(int errorCode, string description)
		{
			if (Error == null)
			{
				return;
			}
			OauthErrorEventArgs e = new OauthErrorEventArgs();
			e._ErrorCode = errorCode;
			e._Description = description;
			Error(this, e);
		}

		void IHttpEvents.FireHeader(string field, string value)
		{
			if (Header == null)
			{
				return;
			}
			OauthHeaderEventArgs e = new OauthHeaderEventArgs();
			e._Field = field;
			e._Value = value;
			Header(this, e);
		}

		void IHttpEvents.FireRedirect(string location, bool[] accept)
		{
			if (Redirect == null)
			{
				return;
			}
			OauthRedirectEventArgs e = new OauthRedirectEventArgs();
			e._Location = location;
			e._Accept = accept[0];
			Redirect(this, e);
			accept[0] = e._Accept;
		}

		void IHttpEvents.FireSetCookie(string name, string value, string expires, string domain, string path, bool secure)
		{
			if (SetCookie == null)
			{
				return;
			}
			OauthSetCookieEventArgs e = new OauthSetCookieEventArgs();
			e._Name = name;
			e._Value = value;
			e._Expires = expires;
			e._Domain = domain;
			e._Path = path;
			e._Secure = secure;
			SetCookie(this, e);
		}

		void IHttpEvents.FireStatus(string httpVersion, int statusCode, string description)
		{
			if (Status == null)
			{
				return;
			}
			OauthStatusEventArgs e = new OauthStatusEventArgs();
			e._HTTPVersion = httpVersion;
			e._StatusCode = statusCode;
			e._Description = description;
			Status(this, e);
		}

		void IHttpEvents.FireLog(int logLevel, string message, string logType)
		{
			if (Log == null)
			{
				return;
			}
			OauthLogEventArgs e = new OauthLogEventArgs();
			e._LogLevel = logLevel;
			e._Message = message;
			e._LogType = logType;
			Log(this, e);
		}

		void IHttpEvents.FireStartTransfer(int direction)
		{
			if (StartTransfer == null)
			{
				return;
			}
			OauthStartTransferEventArgs e = new OauthStartTransferEventArgs();
			e._Direction = direction;
			StartTransfer(this, e);
		}

		void IHttpEvents.FireTransfer(int direction, long bytesTransferred, int percentDone, byte[] text)
		{
			if (Transfer == null)
			{
				return;
			}
			OauthTransferEventArgs e = new OauthTransferEventArgs();
			e._Direction = direction;
			e._BytesTransferred = bytesTransferred;
			e._PercentDone = percentDone;
			e._TextB = text;
			Transfer(this, e);
		}

		void ISslEvents.FireSSLStatus(string message)
		{
			if (SSLStatus == null)
			{
				return;
			}
			OauthSSLStatusEventArgs e = new OauthSSLStatusEventArgs();
			e._Message = message;
			SSLStatus(this, e);
		}

		void ISslEvents.FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			if (SSLServerAuthentication == null)
			{
				return;
			}
			OauthSSLServerAuthenticationEventArgs e = new OauthSSLServerAuthenticationEventArgs();
			e._CertEncodedB = certEncoded;
			e._CertSubject = certSubject;
			e._CertIssuer = certIssuer;
			e._Status = status;
			e._Accept = accept[0];
			SSLServerAuthentication(this, e);
			accept[0] = e._Accept;
		}
	}
}
