/*
 * Obtains OAuth 2.0 access tokens and turns them into a Bearer authorization header. It supports
 * authorization code, implicit, password, client credentials, device, JWT assertion and admin
 * consent flows, chosen by flowMode and grantKind. GetAuthorizationHeader is the entry point: it
 * refreshes when a refresh token is present, and otherwise dispatches to one flow method that
 * builds an authorization URL or a form body from the fields and posts it through
 * PostTokenRequest, whose JSON reply sets accessToken, refreshToken, tokenType and expiresIn.
 * requestParams is shared state: caller and URL parameters are looked up with the flag true, while
 * each token response replaces the list with its own fields stored with the flag false. Browser
 * flows start a local HttpRequestHandler and wait while HandleIncomingRequest parses the redirect;
 * a redirect arriving on another thread is queued in writeBuffer, and that thread waits until
 * ProcessEvents on MasterThread has flushed the queue.
 */
namespace Asn1Codec
{
	using System;
	using System.Text;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;

	internal sealed class OAuthAuthorizer : ITransport {
		private string accessToken = "";
		/// <summary>
		/// Holds the authorization code; in the device flow RequestDeviceCode stores device_code
		/// here, and PollDeviceToken later sends it as the code field.
		/// </summary>
		private string authorizationCode = "";
		private string scope = "";
		/// <summary>
		/// Built by BuildAuthorizationUrl unless autoAuthorizationUrl is false, and may then be
		/// replaced by the LaunchBrowser event handler before the browser command runs.
		/// </summary>
		private string authorizationUrl = "";
		private string clientId = "";
		private string clientSecret = "";
		private string refreshToken = "";
		private string redirectUri = "";
		private string serverAuthUrl = "";
		private string serverTokenUrl = "";
		private JsonStreamParser jsonParser = null;
		private string webServerResponse;
		private string webServerFailedResponse = null;
		private string jwtAssertion = null;
		private IHttpEvents events = null;
		/// <summary>
		/// When false, the next browser or code flow uses the authorizationUrl set through
		/// ApplyConfig instead of building one; those flows set it back to true, so an override
		/// applies to one call.
		/// </summary>
		private bool autoAuthorizationUrl = true;
		/// <summary>
		/// Values handled here: 0 and 3 dispatch on grantKind (3 also blanks the browser command),
		/// 1 needs a code set beforehand, 2 is the device grant, 4 is rejected, 5 signs a JWT
		/// assertion, and 6 runs admin consent.
		/// </summary>
		private int flowMode = 0;
		/// <summary>
		/// Dual use: SetParam and BuildAuthorizationUrl add query parameters, and PostTokenRequest
		/// clears the list and refills it with response fields stored with the flag false.
		/// </summary>
		private ObjectList requestParams = new ObjectList();
		private HttpRequestHandler webServer = null;
		/// <summary>
		/// Queue for redirect requests that arrive off MasterThread; HandleIncomingRequest fills it
		/// and ProcessEvents flushes it.
		/// </summary>
		private DeferredWriteBuffer writeBuffer = null;
		/// <summary>
		/// When false, the local listener is stopped through Disconnect after each redirect has
		/// been handled.
		/// </summary>
		private bool reuseWebServer = true;
		private string webServerHost = "localhost";
		/// <summary>
		/// 0 means Bearer and 1 means MAC; GetAuthorizationHeader rejects any value other than 0
		/// with error 806.
		/// </summary>
		private int tokenType = 0;
		/// <summary>
		/// Seconds between device token polls; the interval field of the device code response
		/// overwrites it.
		/// </summary>
		private int pollingInterval = 5;
		/// <summary>
		/// In the device flow this is decremented by pollingInterval on each poll, so expires_in
		/// 600 with interval 5 allows at most 120 polls.
		/// </summary>
		private int expiresIn = 1000;
		/// <summary>
		/// Zero disables the redirect wait limit; a positive value makes the wait loops throw error
		/// 201 once the limit passes.
		/// </summary>
		private int browserResponseTimeout = 0;
		private long browserDeadline = 0;
		/// <summary>
		/// Set by Cancel and cleared at the start of GetAuthorizationHeader; WaitSeconds, the
		/// device polling loop and both redirect loops test it.
		/// </summary>
		private bool cancelled = false;
		/// <summary>
		/// 0 authorization code, 1 implicit, 2 password, 3 client credentials; it only takes effect
		/// when flowMode is 0 or 3.
		/// </summary>
		private int grantKind = 0;
		private string state = "";
		private string responseType = "";
		private string tokenInfoUrl = "";
		private ObjectList tokenInfoNames = new ObjectList();
		private ObjectList tokenInfoValues = new ObjectList();
		/// <summary>
		/// Set to 7 by SetServiceAccountKey when the key JSON carries a private_key, which is then
		/// held in jwtCertStore.
		/// </summary>
		private int jwtCertStoreType = 0;
		private string jwtCertStore = "";
		private string jwtCertStorePassword = "";
		private string jwtCertSubject = "*";
		private string jwtSubject = "";
		private string jwtIssuer = "";
		private string jwtAudience = "";
		private string jwtSignatureAlgorithm = "";
		private int jwtValidityTime = 3600;
		private string serviceAccountKey = "";
		/// <summary>
		/// 0 posts the JWT as a jwt-bearer grant assertion; 1 posts it as a client assertion with
		/// client_credentials and also adds an x5t header and defaults issuer and subject to
		/// clientId.
		/// </summary>
		private int jwtServiceProvider = 0;
		/// <summary>
		/// Parallel lists kept aligned by index; each name and value pair is appended as an extra
		/// form field to the token requests, and the resource entry is managed by SetResource.
		/// </summary>
		private ItemListWrapper formVarNames = new ItemListWrapper();
		private ItemListWrapper formVarValues = new ItemListWrapper();
		private string office365Capability = "";
		private string office365ApiVersion = "";
		private string office365Endpoint = "";
		private string adminConsentTenant = "";
		private bool adminConsentGranted = false;
		private string adminConsentError = "";
		private string adminConsentErrorDescription = "";
		/// <summary>
		/// When true, the authorization code request sends redirect_uri even when redirectUri is
		/// empty.
		/// </summary>
		private bool includeEmptyRedirectUri = true;
		/// <summary>
		/// When true, an implicit-grant redirect first gets a script page that re-requests the
		/// resolver path with the URL fragment as its query, because a fragment never reaches the
		/// server.
		/// </summary>
		private bool fragmentResolverActive = false;
		private bool accessTokenRequired = true;
		/// <summary>
		/// 1 takes the http basic branch of RequestToken and leaves client_id and client_secret out
		/// of the form; other values put them in the form.
		/// </summary>
		private int authMethod = 0;
		/// <summary>
		/// 0 sends no PKCE values, 1 sends the verifier itself as the challenge, 2 sends its
		/// SHA-256 hash with code_challenge_method S256.
		/// </summary>
		private int codeChallengeMethod = 0;
		private string codeVerifier = "";
		private string deviceGrantType = "http://oauth.net/grant_type/device/1.0";
		private bool createNoWindow = true;

		/// <summary>
		/// events stays null unless obj implements IHttpEvents, which is why each Raise and Fire
		/// method below checks it; ResetFields runs last so a new instance starts with the same
		/// defaults as after Reset.
		/// </summary>
		public OAuthAuthorizer(object obj, object syncObj) : base(obj, syncObj) {
			if (obj is IHttpEvents) {
				events = (IHttpEvents)obj;
			}
			webServer = new HttpRequestHandler(this, syncObj);
			webServerResponse = "<html><body><h3 style='color:green;margin:30px'>OAuth Get Authorization Successful!</h3></body></html>";
			writeBuffer = new DeferredWriteBuffer(this, syncObj);
			webServerFailedResponse = "<html><body><h3 style='color:red;margin:30px'>OAuth Get Authorization Failed!</h3></body></html>";
			jsonParser = new JsonStreamParser(this, syncObj);
			ig(1);
			ResetFields();
		}

		public string GetAccessToken()
		{
			return accessToken;
		}
	
		public void SetAccessToken(String value)
		{
			accessToken = value;
		}
	

		public string GetAuthorizationCode()
		{
			return authorizationCode;
		}
	
		public void SetAuthorizationCode(String value)
		{
			authorizationCode = value;
		}
	

		public string GetScope()
		{
			return scope;
		}
	
		public void SetScope(String value)
		{
			scope = value;
		}
	

		public string GetClientId()
		{
			return clientId;
		}
	
		public void SetClientId(String value)
		{
			clientId = value;
		}
	

		public int GetFlowMode()
		{
			return flowMode;
		}
	
		public void SetFlowMode(int value)
		{
			flowMode = value;
		}
	

		public string GetClientSecret()
		{
			return clientSecret;
		}
	
		public void SetClientSecret(String value)
		{
			clientSecret = value;
		}
	

		public int GetGrantKind()
		{
			return grantKind;
		}
	
		/// <summary>
		/// Values outside 0 to 3 fall back to 0, so SetGrantKind(5) selects the authorization code
		/// grant.
		/// </summary>
		public void SetGrantKind(int value)
		{
			grantKind = value;
			if (!(grantKind >= 0 && grantKind <= 3))
				grantKind = 0;
		}
	

		public ObjectList GetRequestParams() {
			return requestParams;
		}
	

		public string GetRefreshToken()
		{
			return refreshToken;
		}
	
		public void SetRefreshToken(String value)
		{
			refreshToken = value;
		}
	

		public string GetRedirectUri()
		{
			return redirectUri;
		}
	
		public void SetRedirectUri(String value)
		{
			redirectUri = value;
		}
	

		public string GetServerAuthUrl()
		{
			return serverAuthUrl;
		}
	
		public void SetServerAuthUrl(String value)
		{
			serverAuthUrl = value;
		}
	

		public string GetServerTokenUrl()
		{
			return serverTokenUrl;
		}
	
		public void SetServerTokenUrl(String value)
		{
			serverTokenUrl = value;
		}
	

		/// <summary>
		/// The match is case-insensitive, so "BEARER" gives 0; an unknown name such as "pop" leaves
		/// the current tokenType unchanged.
		/// </summary>
		public void SetTokenType(string value) {
			value = value.ToLower(CultureInfo.InvariantCulture);
			if (value.Equals("bearer")) {
				tokenType = 0;
			} else if (value.Equals("mac")) {
				tokenType = 1;
			}
		}
	
		public String GetTokenTypeName() {
			switch (tokenType) {
			case 0:
				return "Bearer";
			case 1:
				return "MAC";
			}
			return "Unknown";
		}
	
		public int GetExpiresIn()
		{
			return expiresIn;
		}
	
		/// <summary>
		/// A blank value keeps the previous expiresIn, so a response without expires_in does not
		/// reset the countdown.
		/// </summary>
		private void SetExpiresIn(string value)
		{
			if (!IsBlank(value))
				expiresIn = ParseInt(value);
		}
	

		public string GetServiceAccountKey()
		{
			return serviceAccountKey;
		}
	
		/// <summary>
		/// The value is stored first, so it is kept even if loading fails; when f.h() is true the
		/// bytes read through the stream replace pKey, otherwise the value itself is parsed as JSON
		/// text.
		/// </summary>
		public void SetServiceAccountKey(String value)
		{
			serviceAccountKey = value;

			String pKey = value;

			FileHandle f = null;
			FileReadStream sw = null;
			try {
				f = new FileHandle(pKey);

				if (f.h()) {
					sw = new FileReadStream(f);
					byte[] bytes = new byte[(int) sw.H()];
					sw.y(bytes, 0, bytes.Length);
					pKey = TextUtil.kU(bytes);
				}
				JsonStreamParser json = new JsonStreamParser(null, new object());
				json.SetBuildDom(true);
				json.SetBothFlags(true);
				json.FeedText(pKey);
				// A non-empty private_key becomes the JWT signing store with type 7, an empty
				// password and the wildcard subject; client_email becomes the JWT issuer.
				String privateKey = ReadJsonValue(json, "/json/private_key");
				if (privateKey.Length > 0)
				{
					jwtCertStore = privateKey;
					jwtCertStoreType = 7;
					jwtCertStorePassword = "";
					jwtCertSubject = "*";
				}
				String clientEmail = ReadJsonValue(json, "/json/client_email");
				if (clientEmail.Length > 0)
				{
					jwtIssuer = clientEmail;
				}
			} catch (Exception) {
			} finally {
				if (sw != null) {
					try {
						sw.u();
					} catch (Exception) {
					}
					sw = null;
				}
			}
		}
	

		public bool IsSslEnabled()
		{
			return webServer.Ch();
		}
	
		public void SetSslEnabled(bool value)
		{
			webServer.OT(value);
		}
	

		public int GetLocalPort()
		{
			return webServer.rE();
		}
	
		public void SetLocalPort(int value)
		{
			webServer.rO(value);
		}
	

		public CertificateRecord GetCertificate()
		{
			return webServer.rC();
		}
	
		public void SetCertificate(CertificateRecord value)
		{
			webServer.ri(value);
		}
	
		public bool IsFragmentResolverActive()
		{
			return fragmentResolverActive;
		}
	
		public bool IsAccessTokenRequired()
		{
			return accessTokenRequired;
		}
	
		public string GetWebServerResponse()
		{
			return webServerResponse;
		}
	
		public void SetWebServerResponse(string value)
		{
			webServerResponse = value;
		}
	

		public string GetWebServerFailedResponse()
		{
			return webServerFailedResponse;
		}
	
		public void SetWebServerFailedResponse(string value)
		{
			webServerFailedResponse = value;
		}
	

		/// <summary>
		/// Clears per-request state but leaves clientId, clientSecret, both server URLs, flowMode,
		/// tokenType, authMethod, pollingInterval and the web server settings untouched.
		/// </summary>
		void ResetFields() {
			accessToken = "";
			authorizationCode = "";
			scope = "";
			authorizationUrl = "";
			autoAuthorizationUrl = true;
			requestParams.Clear();
			refreshToken = "";
			redirectUri = "";
			cancelled = false;
			browserResponseTimeout = 0;
			browserDeadline = 0;
			tokenInfoNames.Clear();
			tokenInfoValues.Clear();
			// Default endpoint queried by ValidateToken; the TokenInfoURL setting replaces it.
			tokenInfoUrl = "https://www.googleapis.com/oauth2/v1/tokeninfo";
			deviceGrantType = "http://oauth.net/grant_type/device/1.0";
			createNoWindow = true;
			jwtCertStore = "";
			jwtCertStoreType = 0;
			jwtCertStorePassword = "";
			jwtCertSubject = "*";
			jwtSubject = "";
			jwtIssuer = "";
			jwtAudience = "";
			jwtValidityTime = 3600;
			jwtSignatureAlgorithm = "RS256";
			jwtAssertion = "";
			jwtServiceProvider = 0;
			formVarNames.RemoveFirst();
			formVarValues.RemoveFirst();
			office365Capability = "";
			office365ApiVersion = "";
			office365Endpoint = "";
			grantKind = 0;
			state = "";
			responseType = "";
			fragmentResolverActive = false;
			accessTokenRequired = true;
			codeChallengeMethod = 0;
			codeVerifier = "";
		}

		/// <summary>
		/// A grant kind only counts in flow modes 0 and 3, matching the dispatch in
		/// GetAuthorizationHeader.
		/// </summary>
		bool IsGrantKind(int kind) {
			return (kind == grantKind) && (flowMode == 0 || flowMode == 3);
		}

		static bool IsBlank(String s) {
			return (s == null) || (s.Length <= 0);
		}

		/// <summary>
		/// Returns false when either side is blank, so two empty strings do not compare equal;
		/// PollDeviceToken relies on this to leave its loop once the error field is empty.
		/// </summary>
		static bool EqualsIgnoreCase(String s, String s2) {
			if (IsBlank(s) || IsBlank(s2))
				return false;
			return s.ToLower(CultureInfo.InvariantCulture).Equals(s2.ToLower(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Searches only response fields (flag false) and returns "" when absent, so callers treat
		/// a missing field and an empty one alike.
		/// </summary>
		String GetResponseField(String name) {
			int index = FindParam(name, false);
			if (index >= 0) {
				NameValuePair tp = (NameValuePair)requestParams.e(index);
				return tp.GetValue();
			}
			return "";
		}

		/// <summary>
		/// The search name is lower-cased but the stored name is compared as is, so only names
		/// stored in lower case, as SetParam stores them, can match.
		/// </summary>
		int FindParam(String name, bool header) {
			name = name.ToLower(CultureInfo.InvariantCulture);
			for (int i = 0; i < requestParams.Y(); i++) {
				NameValuePair tp = (NameValuePair)requestParams.e(i);
				if ((tp.IsEnabled() == header) && tp.GetName().Equals(name))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// A parameter the caller already set wins over the value computed here, and blank values
		/// are not added; after SetParam("scope", "a b"), BuildAuthorizationUrl leaves that scope
		/// in place.
		/// </summary>
		void AddParamIfAbsent(String name, String value) {
			if ((FindParam(name, true) < 0) && (!IsBlank(value)))
				requestParams.Add(new NameValuePair(name, value));
		}

		/// <summary>
		/// lc is fixed to "win", so the first test succeeds and the cmd.exe start command is
		/// returned.
		/// </summary>
		static String GetBrowserCommand() {
			String lc = "win";
			if (lc.IndexOf("win", StringComparison.Ordinal) >= 0)
				return "cmd.exe /C start";
			if (lc.IndexOf("mac", StringComparison.Ordinal) >= 0)
				return "open";
			return "xdg-open";
		}

		static void RunCommand(String path, String args, bool wait, bool noWindow) {
			String lc = "win";
			try {
				if (lc.IndexOf("win", StringComparison.Ordinal) >= 0)
					args = args.Replace("^", "^^").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>");
				
				// Rejoins command and arguments and splits at the first space: "cmd.exe /C start"
				// plus a URL gives the file "cmd.exe" and arguments " /C start" followed by the
				// escaped URL.
				path = path + " " + args;
				args = path.Substring(path.IndexOf(' '));
				path = path.Substring(0, path.IndexOf(' '));
				
				// When waiting, the process runs without the shell, standard error is captured,
				// and any text written there after exit is thrown as a plain Exception.
				if (wait) {
					ErrorCollector collector = new ErrorCollector();
					Process p = new Process();
					collector.output = new StringBuilder();
					p.StartInfo.WorkingDirectory = System.Environment.SystemDirectory;
					p.StartInfo.UseShellExecute = false;
					p.StartInfo.FileName = path;
					p.StartInfo.CreateNoWindow = noWindow;
					p.StartInfo.RedirectStandardError = true;
					p.StartInfo.Arguments = args;
					p.ErrorDataReceived+=new DataReceivedEventHandler(collector.AppendErrorData);
					p.Start();
					p.BeginErrorReadLine();
					
					p.WaitForExit();
					p.Close();
					if (collector.output.ToString() != "")
					{
						throw new Exception(collector.output.ToString());
					}
				}
				else {
					Process.Start(path, args);
				}
			} catch (System.IO.IOException ie) {
				throw new ErrorCodeException((Exception)ie);
			}
		}

		/// <summary>
		/// Gathers standard error lines from the child process; output must be assigned before the
		/// process starts, as RunCommand does.
		/// </summary>
		private sealed class ErrorCollector {
			public StringBuilder output;
			public ErrorCollector()
			{
			}
			/// <summary>
			/// Skips null and empty lines and ends each kept line with a newline, so any non-empty
			/// result means the command reported an error.
			/// </summary>
			public void AppendErrorData(object obj, DataReceivedEventArgs e)
			{
				if (!string.IsNullOrEmpty(e.Data))
				{
					output.Append(e.Data + Environment.NewLine);
				}
			}
		}

		void Split(String values, String delim, ItemListWrapper result) {
			QueryTokenizer st = new QueryTokenizer(values, delim, false);
			while (st.F()) {
				result.Add(st.c());
			}
		}

		/// <summary>
		/// Loops on base.b() until Cancel sets cancelled or the current DateValue is no longer
		/// before the target time, which is timeout seconds after the call.
		/// </summary>
		void WaitSeconds(int timeout) {
			DateValue clock = new DateValue().AddSeconds(timeout);
			while (!cancelled && (clock.CompareDates(DateValue.Create()) > 0)) {
				base.b();
			}
		}

		/// <summary>
		/// Posts client_id and the optional scope to serverAuthUrl, then takes device_code as
		/// authorizationCode, expires_in as the polling budget and interval as the poll delay;
		/// user_code stays in requestParams for the DeviceUserCode setting.
		/// </summary>
		void RequestDeviceCode() {
			// retrieve device code
			if (IsBlank(clientId))
				throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
			if (IsBlank(serverAuthUrl))
				throw new ErrorCodeException(802, "The ServerAuthURL property must be set before calling this method.");

			DistinguishedNameReader frmData = new DistinguishedNameReader();
			frmData.N("client_id=");
			frmData.NW(clientId);
			if (!IsBlank(scope)) {
				frmData.N("&scope=");
				frmData.NW(scope);
			}
			PostTokenRequest(serverAuthUrl, frmData.G(), true);

			authorizationCode = GetResponseField("device_code");
			SetExpiresIn(GetResponseField("expires_in"));
			String val = GetResponseField("interval");
			if (!IsBlank(val))
				pollingInterval = ParseInt(val);
		}

		/// <summary>
		/// The form is built once and reposted each round with raiseError false, so an error reply
		/// does not throw inside the loop and its error field decides whether polling continues.
		/// </summary>
		void PollDeviceToken() {
			// poll the endpoint until the user grants/rejects access or device code expires
			if (IsBlank(clientId))
				throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
			if (IsBlank(serverTokenUrl))
				throw new ErrorCodeException(810, "The ServerTokenURL property must be set before calling this method.");
			if (IsBlank(authorizationCode))
				throw new ErrorCodeException(809, "No AuthorizationCode specified. Call GetAuthorizationURL first to populate AuthorizationCode automatically.");

			DistinguishedNameReader frmData = new DistinguishedNameReader();
			frmData.N("code=");
			frmData.NW(authorizationCode);
			frmData.N("&client_id=");
			frmData.NW(clientId);
			if (!IsBlank(clientSecret)) {
				frmData.N("&client_secret=");
				frmData.NW(clientSecret);
			}
			frmData.N("&grant_type=");
			frmData.N(deviceGrantType);
			String error = "authorization_pending";
			// Polling stops on a token, a cancel, an exhausted budget or any error other than
			// authorization_pending; if the budget runs out while pending, error still holds
			// authorization_pending and the check below throws 811.
			while (!cancelled && (expiresIn > 0) && IsBlank(accessToken) && EqualsIgnoreCase(error, "authorization_pending")) {
				WaitSeconds(pollingInterval);
				// The budget drops by the wait just spent, so with expires_in 30 and interval 5
				// the sixth round leaves expiresIn at 0 and ends the loop.
				expiresIn -= pollingInterval;
				PostTokenRequest(serverTokenUrl, frmData.G(), false);
				error = GetResponseField("error");
			}

			// check for failure
			if (!IsBlank(error))
				throw new ErrorCodeException(811, "Error: " + error);
		}

		/// <summary>
		/// Flow mode 5 skips the clientId and code checks because the signed assertion carries the
		/// client identity.
		/// </summary>
		void RequestToken(bool refresh) {
			// request a new or refreshed token from the endpoint
			if (flowMode != 5) {
				if (IsBlank(clientId))
					throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
				if (!refresh && IsBlank(authorizationCode))
					throw new ErrorCodeException(809, "No AuthorizationCode specified.");
			}
			if (IsBlank(serverTokenUrl))
				throw new ErrorCodeException(810, "The ServerTokenURL property must be set before calling this method.");

			DistinguishedNameReader frmData = new DistinguishedNameReader();
			if (flowMode == 5) {
				// client or jwt bearer grant
				if (jwtServiceProvider == 1) {
					frmData.N("scope=");
					frmData.NW(scope);
					frmData.N("&client_id=");
					frmData.NW(clientId);
					frmData.N("&client_assertion_type=");
					frmData.NW("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
					frmData.N("&client_assertion=");
					frmData.NW(jwtAssertion);
					frmData.N("&grant_type=client_credentials");
				}
				else if (jwtServiceProvider == 0) {
					frmData.N("grant_type=");
					frmData.NW("urn:ietf:params:oauth:grant-type:jwt-bearer");
					frmData.N("&assertion=");
					frmData.NW(jwtAssertion);
				}
			}
			else {
				// authorization code or refresh grant
				if (refresh) {
					frmData.N("refresh_token=");
					frmData.NW(refreshToken);
				} else {
					frmData.N("code=");
					frmData.NW(authorizationCode);
					// With includeEmptyRedirectUri true, "redirect_uri=" is sent even when no
					// redirect URI is set.
					if ((redirectUri.Length > 0) || (includeEmptyRedirectUri)) {
						frmData.N("&redirect_uri=");
						frmData.NW(redirectUri);
					}
				}
				// Under http basic the client id and secret are handed to iK and ii instead of
				// appearing in the form.
				if (authMethod == 1) {
					// http basic
					iu(0);
					iK(clientId);
					ii(clientSecret);
				} else {
					frmData.N("&client_id=");
					frmData.NW(clientId);
					if (!IsBlank(clientSecret)) {
						frmData.N("&client_secret=");
						frmData.NW(clientSecret);
					}
				}
				// The verifier made by CreateCodeChallenge during BuildAuthorizationUrl is sent
				// only for the code grant, so the URL must be built by this instance before the
				// code is exchanged.
				if ((grantKind == 0) && (codeChallengeMethod != 0)) {
					frmData.N("&code_verifier=");
					frmData.NW(codeVerifier);
				}
				frmData.N("&grant_type=" + (refresh ? "refresh_token" : "authorization_code"));
			}

			// With a capability and an API version set but no resource, the first token is
			// requested for the discovery resource so it can be used by DiscoverOffice365Service.
			if ((!IsBlank(office365Capability)) && (!IsBlank(office365ApiVersion)) && (IsBlank(GetResource()))) {
				SetResource("https://api.office.com/discovery/");
			}
			// Extra form variables follow the grant fields, each preceded by "&", including the
			// resource entry set above.
			for (int i = 0; i < formVarNames.Count(); i++) {
				frmData.N("&");
				frmData.N(formVarNames.GetItemText(i));
				frmData.N("=");
				frmData.NW(formVarValues.GetItemText(i));
			}
			PostTokenRequest(serverTokenUrl, frmData.G(), true);

			// Discovery runs only after a new code exchange; it ends with RequestToken(true), and
			// the refresh path skips this block, so discovery does not repeat.
			if (!refresh && (!IsBlank(accessToken)) && (!IsBlank(office365Capability)) && (!IsBlank(office365ApiVersion)))
			{
				DiscoverOffice365Service();
			}
		}

		/// <summary>
		/// Queries the service list with the current token, picks the first entry whose capability
		/// and serviceApiVersion match the settings, then requests a refreshed token for that
		/// entry's resource.
		/// </summary>
		void DiscoverOffice365Service() {
			ErrorCodeException ex = null;
			
			// query the discovery service for the endpoint and resource URL
			String realm = qM();
			String url = null;
			// The value returned by qM() is passed back to ie() in finally, so the Bearer value
			// given to ie() for this call does not carry over to later requests.
			try {
				base.WaitShort();
				ie("Bearer " + TextUtil.b(3, accessToken));
				KJ("https://api.office.com/discovery/v2.0/me/services");
				KA(1);
			} catch (ErrorCodeException irce) {
				ex = irce;
			} finally {
				ie(realm);
			}

			// The response body is read even after a failed request, and the held exception is
			// thrown only when the body is blank.
			String resp = MimeUtil.h(base.bv());

			if ((ex != null) && (IsBlank(resp)))
				throw ex;

			resp = resp.Trim();
			if (resp.StartsWith("{", StringComparison.Ordinal)) {
				jsonParser.HasPendingState();
				jsonParser.SetBuildDom(true);
				jsonParser.SetBothFlags(true);
				jsonParser.FeedText(resp);
				
				String jsonRoot = "/json/value";
				// Array entries are addressed from 1, so a value array of three services is read
				// as [1], [2] and [3].
				if (jsonParser.HasPath(jsonRoot)) {
					jsonParser.RequirePath(jsonRoot);
					int count = jsonParser.GetMatchedCount();
					for (int i = 1; i <= count; i++) {
						String objPath = jsonRoot + "/[" + i + "]";
						jsonParser.RequirePath(objPath);
						String cap = ReadChildValue("capability");
						String ver = ReadChildValue("serviceApiVersion");
						// The first match wins; office365Endpoint comes from serviceEndpointUri
						// and the resource used for the next token from serviceResourceId.
						if (TextUtil.W(cap, office365Capability) && TextUtil.W(ver, office365ApiVersion)) {
							office365Endpoint = ReadChildValue("serviceEndpointUri");
							url = ReadChildValue("serviceResourceId");
							break;
						}
					}
				}
			} else {
				throw new ErrorCodeException(811, "Unexpected response: " + resp);
			}
			
			// A held request error is raised only after parsing, so office365Endpoint may already
			// be set when it throws.
			if (ex != null)
				throw ex;

			// A matching resource replaces the resource form variable and is used at once through
			// a refresh request; no match throws 812.
			if (!IsBlank(url)) {
				SetResource(url);
				RequestToken(true);
			} else {
				throw new ErrorCodeException(812, "An Office 365 service matching the specified capability and API version could not be found.");
			}
		}

		/// <summary>
		/// Steps into the child key of the current array entry and back out with "..", leaving the
		/// cursor on the entry for the next key; a missing key gives "".
		/// </summary>
		String ReadChildValue(String key) {
			String val = "";
			if (jsonParser.HasPath(key)) {
				jsonParser.RequirePath(key);
				val = jsonParser.GetCurrentValue();
				jsonParser.RequirePath("..");
			}
			return val;
		}
		/// <summary>
		/// Form-encodes nothing itself: data is already encoded by the caller and is only converted
		/// to bytes here.
		/// </summary>
		void PostTokenRequest(String url, String data, bool raiseError) {
			ErrorCodeException ex = null;
			// Any ErrorCodeException from these calls is held, not thrown, so an error body
			// returned by the server can still be parsed.
			try {
				KQ(TextUtil.kN(data));
				KM("application/x-www-form-urlencoded");
				KJ(url);
				KA(2);
			} catch (ErrorCodeException net) {
				ex = net;
			}
			String resp = MimeUtil.h(base.bv());
			if ((ex != null) && (IsBlank(resp)))
				throw ex;
			
			// extract the response fields into the parameter list
			requestParams.Clear();
			

			resp = resp.Trim();
			// Only a body starting with "{" is accepted; anything else throws 811 carrying the raw
			// text, even when a request error is held.
			if (resp.StartsWith("{", StringComparison.Ordinal)) { // JSON response

					jsonParser.HasPendingState();
					jsonParser.SetBuildDom(true);
					jsonParser.SetBothFlags(true);
					
					jsonParser.FeedText(resp);
					jsonParser.RequirePath("/");
					PathNode ls = jsonParser.domRoot.FirstChild();

					while (ls != null) {
						// Each top-level member becomes a response field with the flag false,
						// keeping the case of its name.
						requestParams.Add(new NameValuePair(ls.GetName(), ls.Value(), false));
						ls = ls.NextSibling();
					}
			
			} else {
				throw new ErrorCodeException(811, "Unexpected response: " + resp);
			}

			// convert fields to properties
			for (int i = 0; i < requestParams.Y(); i++) {
				// Known token fields are copied into properties by lower-cased name, so
				// "Access_Token" also sets accessToken; other fields stay only in requestParams.
				NameValuePair field = (NameValuePair)requestParams.e(i);
				
				if (!field.IsEnabled()) {
					String name = field.GetName().ToLower(CultureInfo.InvariantCulture);

					if (name.Equals("access_token")) {
						SetAccessToken(field.GetValue());
					} else if (name.Equals("refresh_token")) {
						this.SetRefreshToken(field.GetValue());
					} else if (name.Equals("token_type")) {
						this.SetTokenType(field.GetValue());
					} else if (name.Equals("expires_in")) {
						SetExpiresIn(field.GetValue());
					}
				}
			}
			
			// The held request error is rethrown only after the fields are copied, so tokens in an
			// error body are still applied; with raiseError false it is dropped entirely.
			if ((ex != null) && raiseError)
				throw ex;

			// we want to be able to access any error message attributes returned with the error response
			// so we don't raise an exception until we retrieve the attributes
			if (raiseError) {
				String error = GetResponseField("error");
				if (!IsBlank(error)) {
					// In admin consent mode the message adds error_description, giving "Error:
					// invalid_grant, description: bad code" instead of "Error: invalid_grant".
					if (flowMode == 6) { // admin consent
						String desc = GetResponseField("error_description");
						throw new ErrorCodeException(811, "Error: " + error + ((desc.Length > 0) ? ", description: " + desc : ""));
					}
					throw new ErrorCodeException(811, "Error: " + error);
				}
			}
		}

		/// <summary>
		/// u is true when the caller supplied a redirect URI and this is not admin consent; then no
		/// local listener is started and the redirect must be handled elsewhere.
		/// </summary>
		void AuthorizeViaBrowser(bool viaBrowser, bool consent) {
			bool u = !IsBlank(redirectUri) && !consent;
			if (!u) {
				if (!((ConnectionBase2)webServer).l())
					ConnectToHost();
				
				if (IsBlank(redirectUri))
				{
					redirectUri = (IsSslEnabled() ? "https" : "http") + "://" + webServerHost + ":" + webServer.rE();
				}
			}
			// Building the URL here can add client_id, redirect_uri and other parameters to
			// requestParams and, with PKCE, creates a new code verifier.
			if (autoAuthorizationUrl)
				authorizationUrl = BuildAuthorizationUrl();
			autoAuthorizationUrl = true;
			// Flow mode 3 blanks the command so no process is started, but the LaunchBrowser
			// handler still sees both arrays and may set a URL or a command of its own.
			String[] ss = { GetBrowserCommand() };
			if (flowMode == 3)
				ss[0] = "";

			String[] sn = { authorizationUrl };
			RaiseLaunchBrowser(sn, ss);
			authorizationUrl = sn[0];

			// launch a browser
			if (!IsBlank(ss[0])) {
				// The command is waited for, so any standard error output from it throws before
				// the listener wait begins.
				RunCommand(ss[0], authorizationUrl, true, createNoWindow);
			}

			// listen for redirects
			if (((ConnectionBase2)webServer).l()) {
				
				webServer.SetCapturing(true);

				// wait for a redirect from the login page
				if (browserResponseTimeout > 0)
					browserDeadline = ArrayCopier.c() + browserResponseTimeout * TickScale;
				
				// The loop runs while webServer.GetHostKey() is true and nothing cancelled; on
				// timeout capture stops, the listener is disconnected and error 201 is thrown.
				while (webServer.GetHostKey() && (!cancelled)) {
					base.b();
					webServer.WaitRemaining();
				
					if (cancelled) {
						webServer.SetCapturing(false);
					}
					if ((browserResponseTimeout > 0) && (ArrayCopier.c() > browserDeadline)) {
						webServer.SetCapturing(false);
						Disconnect();
						
						throw new ErrorCodeException(201, "Timeout.");
					}
				}

				if (!reuseWebServer)
					Disconnect();
			}
			else if (!viaBrowser) {
				// With no local listener running, the code cannot arrive here, so the caller must
				// supply AuthorizationCode; this happens when a redirect URI was given and no
				// listener had been started.
				throw new ErrorCodeException(809, "The AuthorizationCode property must be set before calling this method.");
			}
		}

		/// <summary>
		/// An existing access token skips the whole flow, and an existing code skips the browser
		/// step and goes straight to the exchange.
		/// </summary>
		void AuthorizeWithCode() {
			if (!IsBlank(accessToken))
				return;
			// obtain an authorization code if needed, then request a token
			if (IsBlank(authorizationCode)) {
				AuthorizeViaBrowser(false, false);
			}
			RequestToken(false);
		}

		/// <summary>
		/// Flow mode 1 never opens a browser: without a code it still builds the URL, readable
		/// through the AuthorizationURL setting, and throws 809 so the caller can obtain the code.
		/// </summary>
		void RequestTokenWithCode() {
			if (!IsBlank(accessToken))
				return;
			// request a new token with the authorization code
			if (IsBlank(authorizationCode)) {
				if (autoAuthorizationUrl)
					authorizationUrl = BuildAuthorizationUrl();
				autoAuthorizationUrl = true;
				throw new ErrorCodeException(809, "The AuthorizationCode property must be set before calling this method.");
			}
			RequestToken(false);
		}

		/// <summary>
		/// Builds a signed JWT of three dot-joined parts, header, claims and signature, and
		/// exchanges it through RequestToken, which in flow mode 5 posts it as an assertion.
		/// </summary>
		void RequestJwtToken() {
			if (!IsBlank(accessToken))
				return;
			// build and sign the JWT assertion
			if (jwtServiceProvider == 1)
			{
				if (TextUtil.ky(jwtIssuer))
				{
					jwtIssuer = clientId;
				}
				if (TextUtil.ky(jwtSubject))
				{
					jwtSubject = clientId;
				}
			}
			jwtAssertion = "";
			// Empty values are left out of both JSON objects by AppendJsonField, so a blank scope
			// or subject produces no claim.
			TextBuffer header = new TextBuffer();
			BeginJson(header);
			AppendJsonField("typ", "JWT", header);
			AppendJsonField("alg", jwtSignatureAlgorithm, header);
			if (jwtServiceProvider == 1)
			{
				CertificateRecord csc = new CertificateRecord(jwtCertStoreType, jwtCertStore, jwtCertStorePassword, jwtCertSubject);
				AppendJsonField("x5t", TextUtil.N(TextUtil.kr(csc.GetHashAlgorithmName())), header);
			}
			EndJson(header);
			jwtAssertion = TextUtil.b(14, header.ToText());
			// iat is the current Unix time in seconds and exp adds jwtValidityTime, so iat 1000
			// with the default 3600 gives exp 4600.
			long curtime = DateValue.Create().ToUnixMilliseconds() / 1000; // number of seconds that have elapsed since January 1, 1970
			TextBuffer data = new TextBuffer();
			BeginJson(data);
			AppendJsonField("iss", jwtIssuer, data);
			AppendJsonField("scope", scope, data);
			AppendJsonField("aud", jwtAudience, data);
			AppendJsonField("iat", curtime, data);
			AppendJsonField("exp", curtime + jwtValidityTime, data);
			AppendJsonField("sub", jwtSubject, data);
			EndJson(data);
			jwtAssertion = jwtAssertion + "." + TextUtil.b(14, data.ToText());
			// Only RS256 can be signed, and the check runs after the header and claims are built,
			// so any other algorithm throws 814 before a request is sent.
			if ((!IsBlank(jwtSignatureAlgorithm)) && (TextUtil.W(jwtSignatureAlgorithm, "RS256")))
			{
				jwtAssertion = jwtAssertion + "." + TextUtil.kU(TextUtil.D(14, SignJwt(jwtAssertion, jwtCertStoreType, jwtCertStore, jwtCertStorePassword, jwtCertSubject)));
			}
			else
			{
				throw new ErrorCodeException(814, "Invalid JWT signature algorithm.");
			}
			
			RequestToken(false);
		}

		/// <summary>
		/// Unlike the code flow, the local listener starts only when no redirect URI is set, the
		/// browser command is not waited for, and no 809 is thrown when no listener runs;
		/// GetAuthorizationHeader then throws 801 if no token arrived.
		/// </summary>
		void AuthorizeImplicit() {
			if (!IsBlank(accessToken))
				return;
			// wait for browser redirect
			if (IsBlank(redirectUri)) {
				if (!((ConnectionBase2)webServer).l())
					ConnectToHost();
				redirectUri = (IsSslEnabled() ? "https" : "http") + "://" + webServerHost + ":" + webServer.rE();
			}
			if (autoAuthorizationUrl)
				authorizationUrl = BuildAuthorizationUrl();
			autoAuthorizationUrl = true;
			String[] ss = { GetBrowserCommand() };
			if (flowMode == 3)
				ss[0] = "";

			String[] sn = { authorizationUrl };

			RaiseLaunchBrowser(sn, ss);
			authorizationUrl = sn[0];

			// launch a browser
			if (!IsBlank(ss[0])) {
				RunCommand(ss[0], authorizationUrl, false, createNoWindow);
			}

			// listen for redirects
			if (((ConnectionBase2)webServer).l()) {
				
				webServer.SetCapturing(true);

				// wait for a redirect from the login page
				if (browserResponseTimeout > 0)
					browserDeadline = ArrayCopier.c() + browserResponseTimeout * TickScale;
				
				while (webServer.GetHostKey() && (!cancelled)) {
					// wait until redirect is finished being processed
					base.b();
					webServer.WaitRemaining();
				
					if (cancelled) {
						webServer.SetCapturing(false);
					}
					if ((browserResponseTimeout > 0) && (ArrayCopier.c() > browserDeadline)) {
						webServer.SetCapturing(false);
						Disconnect();
						
						throw new ErrorCodeException(201, "Timeout.");
					}
				}

				if (!reuseWebServer)
					Disconnect();
			}
		}

		/// <summary>
		/// Sends clientId as the username and clientSecret as the password in the form as well as
		/// to iK and ii; both are reset to "" in finally, even when the post throws.
		/// </summary>
		void RequestPasswordToken() {
			DistinguishedNameReader frmData = new DistinguishedNameReader();
			frmData.N("grant_type=password");
			frmData.N("&username=");
			frmData.NW(clientId);
			frmData.N("&password=");
			frmData.NW(clientSecret);
			if (scope.Length > 0) {
				frmData.N("&scope=");
				frmData.NW(scope);
			}
			for (int i = 0; i < formVarNames.Count(); i++) {
				frmData.N("&");
				frmData.N(formVarNames.GetItemText(i));
				frmData.N("=");
				frmData.NW(formVarValues.GetItemText(i));
			}
			try {
				iK(clientId);
				ii(clientSecret);
				PostTokenRequest(serverTokenUrl, frmData.G(), true);
			} finally {
				iK("");
				ii("");
			}

		}

		/// <summary>
		/// Puts only the grant type, the optional scope and the extra form variables in the body;
		/// the client id and secret go to iK and ii for this request only.
		/// </summary>
		void RequestClientCredentialsToken() {
			DistinguishedNameReader frmData = new DistinguishedNameReader();
			frmData.N("grant_type=client_credentials");
			if (scope.Length > 0) {
				frmData.N("&scope=");
				frmData.NW(scope);
			}
			for (int i = 0; i < formVarNames.Count(); i++) {
				frmData.N("&");
				frmData.N(formVarNames.GetItemText(i));
				frmData.N("=");
				frmData.NW(formVarValues.GetItemText(i));
			}
			try {
				iK(clientId);
				ii(clientSecret);
				PostTokenRequest(serverTokenUrl, frmData.G(), true);
			} finally {
				iK("");
				ii("");
			}
		}

		/// <summary>
		/// Builds the consent URL from the fixed admin consent endpoint and the enabled request
		/// parameters, then waits for the redirect, which HandleIncomingRequest parses into the
		/// admin consent fields.
		/// </summary>
		void RequestAdminConsent() {
			// build admin consent URL
			if (IsBlank(clientId))
				throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
			DistinguishedNameReader sb = new DistinguishedNameReader();
			sb.W("https://login.microsoftonline.com/common/adminconsent?");
			AddParamIfAbsent("client_id", clientId);
			AddParamIfAbsent("redirect_uri", redirectUri);
			AddParamIfAbsent("state", state);
			for (int i = 0; i < requestParams.Y(); i++) {
				NameValuePair param = (NameValuePair)requestParams.e(i);
				if (param.IsEnabled()) {
					sb.NW(param.GetName());
					sb.q('=');
					sb.NW(param.GetValue());
					sb.q('&');
				}
			}
			sb.Np(sb.X() - 1);
			authorizationUrl = sb.G();

			// launch a browser, listen for redirects
			bool ipe = autoAuthorizationUrl;
			// Auto building is switched off so AuthorizeViaBrowser uses this URL, and the caller's
			// setting is restored in finally; passing consent true forces the local listener even
			// when a redirect URI is set.
			try {
				autoAuthorizationUrl = false;
				AuthorizeViaBrowser(false, true);
			} finally {
				autoAuthorizationUrl = ipe;
			}

			// The tenant is filled only by a redirect carrying a tenant parameter, so a denied
			// consent or a redirect without a tenant ends in error 812.
			if (adminConsentTenant.Length == 0)
				throw new ErrorCodeException(812, "Failed to get tenant");
		}

		/// <summary>
		/// Any failure, from loading the certificate record to signing, is rethrown as error 815
		/// with the full message of the cause.
		/// </summary>
		static byte[] SignJwt(String data, int storeType, String file, String pass, String subject) {
			byte[] bt = null;
			try {
				CertificateRecord record = new CertificateRecord(storeType, file, pass, subject);
				bt = CryptoUtil.SignData(AsnKeyEncoder.ExtractRsaKey(record), TextUtil.kN(data), "sha256");
			} catch (System.Exception ils) {
				throw new ErrorCodeException(ils, 815, "The JWT signature operation failed: " + ErrorCodeException.GetFullMessage(ils));
			}

			return bt;
		}

		/// <summary>
		/// Skips null and empty strings; strings are quoted and other values are not, so ("typ",
		/// "JWT") gives "typ":"JWT", and ("iat", 1000L) gives "iat":1000, with the trailing comma
		/// left for EndJson.
		/// </summary>
		static void AppendJsonField(String item, object obj, TextBuffer j) {
			if ((obj == null) || ((obj is String) && ("".Equals(obj))))
				return;
			j.AppendText("\"").AppendText(item).AppendText("\":");
			if (obj is String) {
				j.AppendText("\"");
			}
			j.AppendText(EscapeJson(obj == null ? "" : obj.ToString()));
			if (obj is String) {
				j.AppendText("\"");
			}
			j.AppendText(",");
		}

		static void BeginJson(TextBuffer j) {
			j.AppendText("{");
		}

		/// <summary>
		/// Drops the comma left by the last field; with no fields "{" becomes "{}".
		/// </summary>
		static void EndJson(TextBuffer j) {
			if ((j.GetLength() > 0) && (j.CharAt(j.GetLength() - 1) == ','))
				j.Truncate(j.GetLength() - 1);
			
			j.AppendText("}");
		}

		/// <summary>
		/// Escapes quote, backslash, slash and the named control characters, so a"b/c becomes
		/// a\"b\/c; other characters are copied unchanged.
		/// </summary>
		static String EscapeJson(System.String data) {
			String result = "";
			for (int i = 0; i < data.Length; i++) {
				char b = data[i];
				if (b == '"')
					result += "\\\"";
				else if (b == '\n')
					result += "\\n";
				else if (b == '\r')
					result += "\\r";
				else if (b == '\t')
					result += "\\t";
				else if (b == '\b')
					result += "\\b";
				else if (b == '\f')
					result += "\\f";
				else if (b == '/')
					result += "\\/";
				else if (b == '\\')
					result += "\\\\";
				else
					result += b;
			}
			
			return result;
		}

		/// <summary>
		/// Returns "" both when the path is missing and when the parser throws, so callers cannot
		/// tell the two apart.
		/// </summary>
		static String ReadJsonValue(JsonStreamParser xml, String path) {
			try {
				if (xml.HasPath(path)) {
					xml.RequirePath(path);
					return xml.GetCurrentValue();
				}
			} catch (System.Exception) {
			}
			return "";
		}

		/// <summary>
		/// Reports RS256 under the name RSA-SHA256; SetJwtAlgorithmName maps that name back
		/// case-insensitively and stores other names as given, which RequestJwtToken later rejects
		/// with 814.
		/// </summary>
		String GetJwtAlgorithmName() {
			if (EqualsIgnoreCase(jwtSignatureAlgorithm, "RS256"))
				return "RSA-SHA256";
			return jwtSignatureAlgorithm;
		}

		void SetJwtAlgorithmName(String val) {
			if (EqualsIgnoreCase(val, "RSA-SHA256"))
				jwtSignatureAlgorithm = "RS256";
			else
				jwtSignatureAlgorithm = val;
		}

		/// <summary>
		/// Two calls are needed: the first, without a device code, runs BuildAuthorizationUrl,
		/// which requests the device code, and then throws 809 so the user code can be shown; the
		/// next call polls for the token.
		/// </summary>
		void AuthorizeDevice() {
			if (!IsBlank(accessToken))
				return;
			// get the verification URL and user code (Device Grant)
			if (IsBlank(authorizationCode)) {
				authorizationUrl = BuildAuthorizationUrl();
				throw new ErrorCodeException(809, "DeviceUserCode must be set before calling this method.");
			}
			// poll the server until user completes authorization
			PollDeviceToken();
		}

		/// <summary>
		/// Builds the authorization URL when no code is set, so it can be read through ApplyConfig,
		/// then throws 809 whether or not a code is set.
		/// </summary>
		void AuthorizeBrowserProfile() {
			if (!IsBlank(accessToken))
				return;
			if (IsBlank(authorizationCode)) {
				if (autoAuthorizationUrl)
					authorizationUrl = BuildAuthorizationUrl();
				autoAuthorizationUrl = true;
			}
			throw new ErrorCodeException(809, "GetAuthorization is not supported when ClientProfile is set to cfBrowser.");
		}

		/// <summary>
		/// Looks up the resource entry by name and writes at the same index in formVarValues, or
		/// appends a new name and value pair so both lists stay aligned.
		/// </summary>
		void SetResource(String value) {
			int i = formVarNames.IndexOf("resource");
			if (i > -1) {
				formVarValues.Insert(i, value);
			} else {
				formVarNames.Add("resource");
				formVarValues.Add(value);
			}
		}

		String GetResource() {
			int i = formVarNames.IndexOf("resource");
			if (i > -1) {
				return formVarValues.GetItemText(i);
			}
			return "";
		}

		/// <summary>
		/// Makes a new verifier from 32 random bytes on each call, keeps the text before the first
		/// "=" and swaps "+" and "/" for "-" and "_"; codeVerifier is overwritten even when no
		/// challenge is returned.
		/// </summary>
		String CreateCodeChallenge() { // generate pkce code verifier
			codeVerifier = TextUtil.N(CryptoUtil.GenerateRandomBytes(32));
			codeVerifier = TextUtil.s(codeVerifier, "=")[0];
			codeVerifier = codeVerifier.Replace("+", "-");
			codeVerifier = codeVerifier.Replace("/", "_");
			if (codeChallengeMethod == 1) { // plain
				return codeVerifier;
			}
			// S256 hashes the verifier bytes with SHA-256; a hashing failure is swallowed and
			// yields an empty challenge, which AddParamIfAbsent then leaves out of the URL.
			if (codeChallengeMethod == 2) { // s256
				String challenge = "";
				try {
					byte[] bhs = CryptoUtil.ComputeHashOf("SHA256", TextUtil.kP(codeVerifier));
					challenge = TextUtil.N(bhs);
				} catch (Exception) {
				}
				return challenge;
			}
			return "";
		}

		/// <summary>
		/// Names are stored lower-cased with the flag true, so a later BuildAuthorizationUrl keeps
		/// this value instead of its own; PostTokenRequest clears the list, so values do not
		/// outlive a token request.
		/// </summary>
		public void SetParam(string name, string value) {
			name = name.ToLower(CultureInfo.InvariantCulture);
			int ndx = FindParam(name, true);
			if (ndx >= 0) {
				((NameValuePair)requestParams.e(ndx)).SetValue(value);
			} else {
				requestParams.Add(new NameValuePair(name.ToLower(CultureInfo.InvariantCulture), value));
			}
		}

		public string GetAuthorizationHeader() {
			cancelled = false;
			// A stored refresh token bypasses every flow and goes straight to a refresh request;
			// admin consent returns "" because it produces no token.
			if (IsBlank(refreshToken)) {
				switch (flowMode) {
				case 0:
				case 3:
					switch (grantKind) {
					case 1:
						AuthorizeImplicit();
						break;
					case 2:
						RequestPasswordToken();
						break;
					case 3:
						RequestClientCredentialsToken();
						break;
					case 0:
					default:
						AuthorizeWithCode();
						break;
					}
					break;
				case 1:
					RequestTokenWithCode();
					break;
				case 2:
					AuthorizeDevice();
					break;
				case 4:
					AuthorizeBrowserProfile();
					break;
				case 5:
					RequestJwtToken();
					break;
				case 6:
					RequestAdminConsent();
					return "";
				}
			} else {
				RequestToken(true);
			}
			// A flowMode outside the switch does nothing, so it ends here with 801 unless a token
			// was already set.
			if (IsAccessTokenRequired() && IsBlank(accessToken)) {
				throw new ErrorCodeException(801, "The server did not return an access token.");
			}
			if (tokenType != 0) {
				throw new ErrorCodeException(806, "Unsupported token type. Only the Bearer token type is allowed.");
			}
			// The header is built only for Bearer tokens; a MAC token type was rejected just
			// above.
			return "Bearer " + TextUtil.b(3, accessToken);
		}

		public string BuildAuthorizationUrl() {
			if (IsBlank(serverAuthUrl))
				throw new ErrorCodeException(802, "The ServerAuthURL property must be set before calling this method.");
			if (IsBlank(clientId))
				throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
			// For the device grant no URL is built: the device code request is made and the
			// verification address from its response is returned, taken from the verification_uri
			// or the verification_url field.
			if (flowMode == 2) { // DeviceGrant
				RequestDeviceCode();
				if (TextUtil.ky(GetResponseField("verification_url"))) {
					return GetResponseField("verification_uri");
				} else {
					return GetResponseField("verification_url");
				}
			}
			DistinguishedNameReader am = new DistinguishedNameReader();
			am.W(serverAuthUrl);
			// Chooses the separator from the base URL: "/auth" gets "?" and "/auth?p=1" gets "&".
			am.q((serverAuthUrl.IndexOf("?", StringComparison.Ordinal) < 0) ? '?' : '&');
			AddParamIfAbsent("client_id", clientId);
			// When TextUtil.ky(responseType) holds, response_type is token for flowMode 4 or the
			// implicit grant and code otherwise; in the other case responseType is sent as it is.
			if (TextUtil.ky(responseType)) {
				AddParamIfAbsent("response_type", ((flowMode == 4) || (IsGrantKind(1))) ? "token" : "code");
			} else {
				AddParamIfAbsent("response_type", responseType);
			}
			AddParamIfAbsent("redirect_uri", redirectUri);
			AddParamIfAbsent("scope", scope);
			AddParamIfAbsent("state", state);
			// Each build creates a new verifier, so only the latest URL matches the verifier that
			// RequestToken will send.
			if ((grantKind == 0) && (codeChallengeMethod != 0)) {
				AddParamIfAbsent("code_challenge", CreateCodeChallenge());
				if (codeChallengeMethod == 2)
					AddParamIfAbsent("code_challenge_method", "S256");
			}
			// Parameters are written in list order, so values set earlier by SetParam keep their
			// position ahead of those added here.
			for (int i = 0; i < requestParams.Y(); i++) {
				NameValuePair param = (NameValuePair)requestParams.e(i);
				if (param.IsEnabled()) {
					am.NW(param.GetName());
					am.q('=');
					am.NW(param.GetValue());
					am.q('&');
				}
			}
			am.Np(am.X() - 1);
			return am.G();
		}

		public void OnReceiveBatch(int kind, String first, String second, String third, String fourth, String fifth, String[] names,
				String[] values, long[] sizes, long[] offsets) {
		}

		public void OnReceiveMetadata(int kind, String first, String second, String third, String fourth, String fifth, String sixth, String seventh,
				long size, long offset) {
		}

		public void ConnectToHost() {
			webServer.Start(webServerHost, GetLocalPort());
		}

		public void Disconnect() {
			webServer.Drain();
		}

		/// <summary>
		/// Clears the per-request fields but keeps client identity and endpoint settings, as
		/// ResetFields does.
		/// </summary>
		public override void Reset() {
			ResetFields();
			KQ(SecurityProviderBase.EmptyBytes);
			base.KA(4);
		}

		/// <summary>
		/// Setting the flag first lets the wait and polling loops above stop at their next check
		/// before the base class cancels.
		/// </summary>
		public override void Cancel() {
			cancelled = true;
			base.Cancel();
		}

		/// <summary>
		/// Requests the token info URL with the access token in the query and stores each top-level
		/// field of the JSON reply, lower-cased, in the two token info lists, which are cleared
		/// first.
		/// </summary>
		public void ValidateToken() {
			tokenInfoValues.Clear();
			tokenInfoNames.Clear();
			ErrorCodeException ex = null;
			try {
				KQ(SecurityProviderBase.EmptyBytes);
				KJ(tokenInfoUrl + "?access_token=" + GetAccessToken());
				KA(1);
			} catch (ErrorCodeException tp) {
				ex = tp;
			}
			// As in PostTokenRequest, a failed request throws directly only when the body is
			// empty; otherwise the body is parsed first.
			String resp = MimeUtil.h(base.bv());
			if ((ex != null) && (IsBlank(resp)))
				throw ex;
			String errorMessage = "";
			resp = resp.Trim();
			if (resp.StartsWith("{", StringComparison.Ordinal)) { // JSON response
				jsonParser.HasPendingState();
				jsonParser.SetBuildDom(true);
				jsonParser.SetBothFlags(true);
				jsonParser.FeedText(resp);
				jsonParser.RequirePath("/");
				PathNode node = jsonParser.domRoot.FirstChild();

				while (node != null) {
					String name = node.GetName().ToLower(CultureInfo.InvariantCulture);
					String val = node.Value();  
					if (name.Equals("error"))
					{
						errorMessage = val;
					}
					tokenInfoNames.Add(name);
					tokenInfoValues.Add(val);
					node = node.NextSibling();
				}
			} else {
				throw new ErrorCodeException(811, "Unexpected response: " + resp);
			}
			// A failed request with a JSON body throws with the original error code and the
			// reply's error field as its message, which is "" when the reply had no error field.
			if (ex != null)
				throw new ErrorCodeException(ex.GetErrorCode(), errorMessage);
		}

		/// <summary>
		/// Each branch returns the current value when frm.a() is true and otherwise stores a value
		/// taken from frm; a name no branch matches goes to base.ApplyConfig.
		/// </summary>
		protected internal override string ApplyConfig(ConfigReader frm) {
			if (frm.Y("AuthorizationURL")) {
				if (frm.a())
					return authorizationUrl;
				// A non-blank URL turns off automatic building for the next flow; a blank one
				// turns it back on.
				authorizationUrl = frm.N();
				autoAuthorizationUrl = (IsBlank(authorizationUrl));
			} else if (frm.Y("WebServerHost")) {
				if (frm.a())
					return webServerHost;
				webServerHost = frm.N();
			} else if (frm.Y("ReUseWebServer")) {
				if (frm.a())
					return "" + reuseWebServer;
				reuseWebServer = frm.M();
			} else if (frm.Y("AuthorizationTokenType")) {
				if (frm.a())
					return GetTokenTypeName();
				SetTokenType(frm.N());
			} else if (frm.Y("WebServerResponse")) {
				if (frm.a())
					return GetWebServerResponse();
				SetWebServerResponse(frm.N());
			} else if (frm.Y("WebServerFailedResponse")) {
				if (frm.a())
					return GetWebServerFailedResponse();
				SetWebServerFailedResponse(frm.N());
			} else if (frm.Y("PollingInterval")) {
				if (frm.a())
					return "" + pollingInterval;
				pollingInterval = frm.Y();
			} else if (frm.Y("BrowserResponseTimeout")) {
				if (frm.a())
					return "" + browserResponseTimeout;

				browserResponseTimeout = frm.Y();
			}
			else if (frm.Y("DeviceUserCode") && frm.a()) {
				return GetResponseField("user_code");
			} else if (frm.Y("TokenInfoURL")) {
				if (frm.a()) {
					return "" + tokenInfoUrl;
				}
				tokenInfoUrl = frm.G();
			} else if (frm.Y("ValidateToken")) {
				ValidateToken();
			} else if (frm.Y("TokenInfoFieldCount")) {
				if (frm.a()) {
					return "" + tokenInfoNames.Y();
				}					
			} else if (frm.Y("TokenInfoFieldName")) {
				if (frm.a()) {
					return "" + tokenInfoNames.e(frm.F());
				}					
			} else if (frm.Y("TokenInfoFieldValue")) {
				if (frm.a()) {
					return "" + tokenInfoValues.e(frm.F());
				}					
			} else if (frm.Y("JWTCertStoreType")) {
				if (frm.a()) {
					return "" + jwtCertStoreType;
				}
				jwtCertStoreType = frm.Y();
			} else if (frm.Y("JWTCertStore")) {
				if (frm.a())
					return jwtCertStore;

				jwtCertStore = frm.N();
			} else if (frm.Y("JWTCertStorePassword")) {
				if (frm.a())
					return jwtCertStorePassword;

				jwtCertStorePassword = frm.N();
			} else if (frm.Y("JWTCertSubject")) {
				if (frm.a())
					return jwtCertSubject;

				jwtCertSubject = frm.N();
			} else if (frm.Y("JWTIssuer")) {
				if (frm.a())
					return jwtIssuer;

				jwtIssuer = frm.N();
			} else if (frm.Y("JWTAudience")) {
				if (frm.a())
					return jwtAudience;

				jwtAudience = frm.N();
			} else if (frm.Y("JWTSubject")) {
				if (frm.a())
					return jwtSubject;

				jwtSubject = frm.N();				
			} else if (frm.Y("JWTSignatureAlgorithm")) {
				if (frm.a())
					return GetJwtAlgorithmName();
				SetJwtAlgorithmName(frm.N());
			} else if (frm.Y("JWTValidityTime")) {
				if (frm.a())
					return "" + jwtValidityTime;

				jwtValidityTime = frm.Y();
			} else if (frm.Y("")) {
				if (frm.a())
					return GetServiceAccountKey();
				SetServiceAccountKey(frm.N());
			} else if (frm.Y("JWTServiceProvider")) {
				if (frm.a()) {
					return "" + jwtServiceProvider;
				}
				jwtServiceProvider = frm.Y();
			} else if (frm.Y("FormVarCount")) {
				if (frm.a())
					return "" + formVarNames.Count();
				// The number read from frm is passed to RemoveAt on both lists, so names and
				// values stay aligned.
				int x = frm.Y();
				formVarNames.RemoveAt(x);
				formVarValues.RemoveAt(x);
			} else if (frm.Y("FormVarValue")) {
				int r = frm.F();
				// An index at or past the current count returns "" without reading or writing.
				if (r >= formVarValues.Count())
					return "";
				if (frm.a()) {
					return formVarValues.GetItemText(r);
				} else {
					formVarValues.Insert(r, frm.N());
					return "";
				}
			} else if (frm.Y("FormVarName")) {
				int r = frm.F();
				if (r >= formVarNames.Count())
					return "";
				if (frm.a()) {
					return formVarNames.GetItemText(r);
				} else {
					formVarNames.Insert(r, frm.N());
					return "";
				}
			} else if (frm.Y("Office365Resource")) {
				if (frm.a()) {
					return GetResource();
				} else {
					SetResource(frm.N());
					return "";
				}
			} else if (frm.Y("Office365ServiceCapability")) {
				if (frm.a()) {
					return office365Capability;
				} else {
					office365Capability = frm.N();
					return "";
				}
			} else if (frm.Y("Office365ServiceAPIVersion")) {
				if (frm.a()) {
					return office365ApiVersion;
				} else {
					office365ApiVersion = frm.N();
					return "";
				}
			} else if (frm.Y("Office365ServiceEndpoint")) {
				if (frm.a()) {
					return office365Endpoint;
				}
				return "";
			} else if (frm.Y("IncludeEmptyRedirectURI")) {
				if (frm.a()) {
					return includeEmptyRedirectUri ? "True" : "False";
				}
				includeEmptyRedirectUri = frm.M();
			} else if (frm.Y("AccessTokenExp") && frm.a()) {
				return "" + GetExpiresIn();
			} else if (frm.Y("AuthMethod")) {
				if (frm.a())
					return "" + authMethod;
				authMethod = frm.Y();
			} else if (frm.Y("CodeChallengeMethod")) {
				if (frm.a())
					return "" + codeChallengeMethod;
				codeChallengeMethod = frm.Y();
			} else if (frm.Y("DeviceGrantType")) {
				if (frm.a())
					return deviceGrantType;
				deviceGrantType = frm.N();
			} else if (frm.Y("CreateNoWindow")) {
				if (frm.a())
					return "" + createNoWindow;
				createNoWindow = frm.M();
			} else if (frm.Y("Microsoft365AdminConsentTenant") && frm.a()) {
				return adminConsentTenant;
			} else if (frm.Y("Microsoft365AdminConsentError") && frm.a()) {
				return adminConsentError;
			} else if (frm.Y("Microsoft365AdminConsentErrorDesc") && frm.a()) {
				return adminConsentErrorDescription;
			} else {
				return base.ApplyConfig(frm);
			}
			return "";
		}

		/// <summary>
		/// The finally block flushes queued redirect requests whenever MasterThread processes
		/// events, even if base processing throws.
		/// </summary>
		internal override void ProcessEvents(int i) {
			try {
				base.ProcessEvents(i);
			} finally {
				if (NetworkHelper.GetCurrentThread() == MasterThread && !writeBuffer.IsEmpty()) {
					writeBuffer.Flush();
				}
			}
		}

		/// <summary>
		/// Wakes waiters on SyncRoot and then waits in 20 ms slices until the master thread has
		/// emptied writeBuffer.
		/// </summary>
		void WaitForWriteBuffer() {
			lock(SyncRoot) {
				NetworkHelper.PulseMonitor(SyncRoot);
				while (!writeBuffer.IsEmpty()) {
					NetworkHelper.WaitMonitor(SyncRoot, 20);
				}
				NetworkHelper.PulseMonitor(SyncRoot);
			}
		}

		internal void HandleIncomingRequest(String sk, String request) {
			// A request arriving off MasterThread is queued and this thread blocks until the queue
			// is flushed, so field updates happen while MasterThread handles events.
			if (MasterThread != null && NetworkHelper.GetCurrentThread() != MasterThread) {
				writeBuffer.Enqueue(sk, request);
				WaitForWriteBuffer();
			}
			else {
				String path = request;
				String url = "";
				// Only a "?" after the first character splits the request: "/?code=abc&state=x"
				// gives path "/" and query "code=abc&state=x".
				int i = request.IndexOf("?", StringComparison.Ordinal);
				if (i > 0) {
					path = TextUtil.l(request, 0, i);
					url = TextUtil.X(request, i + 1);
				}
				
				bool succeeded = false;
				ItemListWrapper pairs = new ItemListWrapper();
				Split(url, "&", pairs);

				// Admin consent keeps tenant, admin_consent, error and error_description, and
				// counts as successful only when admin_consent matches "true".
				if (flowMode == 6) {
					ItemListWrapper pair = new ItemListWrapper();
					for (int j = 0; j < pairs.Count(); j++) {
						pair.RemoveFirst();
						Split(pairs.GetItemText(j), "=", pair);

						if (pair.Count() != 2)
							continue;

						pair.Insert(1, TextUtil.n(3, pair.GetItemText(1)));
						
						String name = pair.GetItemText(0).ToLower(CultureInfo.InvariantCulture);
						if (name.Equals("tenant")) {
							adminConsentTenant = pair.GetItemText(1);
						} else if (name.Equals("admin_consent")) {
							succeeded = TextUtil.W(pair.GetItemText(1), "true");
							adminConsentGranted = succeeded;
						} else if (name.Equals("error")) {
							adminConsentError = pair.GetItemText(1);
						} else if (name.Equals("error_description")) {
							adminConsentErrorDescription = pair.GetItemText(1);
						}
					}
				}
				else if (IsGrantKind(1)) {
					if (IsFragmentResolverActive()) // URL has # so we serve up JavaScript to resolve it once rather than having each redirect go through client
					{
						// The first request gets a script page that re-requests the resolver path
						// with the fragment as its query, and returns without closing the
						// connection or ending capture so the wait loop keeps listening; the
						// follow-up request is treated as the root path.
						if (!path.Equals("/nsoftwareURLFragmentResolver")) {
							// include the params dict (hash) in the message body
							String body = 
								"<!DOCTYPE html>\n" +
					            "<html lang=\"en\">\n" +
					            "    <HEAD>\n" +
					            "      <script>\n" +
					            "          window.onload = function(e) {\n" +
					            "              var url = window.location.href\n" +
					            "              var pos = url.indexOf('#')\n" +
					            "              var para = url.substring(pos + 1)\n" +
					            "              var getUrl = '" + (webServer.Ch() ? "https://" : "http://") + webServer.rD() + ":" + webServer.rE() + "/nsoftwareURLFragmentResolver?' + para\n" +
					            "              var http = new(this.XMLHttpRequest || ActiveXObject)('MSXML2.XMLHTTP.3.0');\n" +
					            "              http.open('GET', getUrl, true);\n" +
					            "              http.send(null);\n" +
					            "          }\n" +
					            "      </script>\n" +
					            "    </HEAD>\n" +
					            "    <body><h3 style='color:green;margin:30px'>OAuth Get Authorization Successful!</h3></body>\n" +
					            "</HTML>";
							String response = "HTTP/1.1 200 OK\r\n" + "Content-Length: " + body.Length + "\r\nContent-Type: text/html\r\n";

							response = response + "\r\n" + body;
							webServer.WriteToConnection(sk, TextUtil.kH(response));
							return;
						}
						path = "/";
					}
					
					ItemListWrapper pair = new ItemListWrapper();
					// extract access token, etc. from fragment
					for (int j = 0; j < pairs.Count(); j++) {
						pair.RemoveFirst();
						Split(pairs.GetItemText(j), "=", pair);

						// Only name and value pairs with exactly two parts are used; each one is
						// also stored as a response field, and an access_token marks the request
						// as successful.
						if (pair.Count() != 2)
							continue;

						pair.Insert(1, TextUtil.n(3, pair.GetItemText(1)));
						requestParams.Add(new NameValuePair(pair.GetItemText(0), pair.GetItemText(1), false));
						
						String name = pair.GetItemText(0).ToLower(CultureInfo.InvariantCulture);
						if (name.Equals("access_token")) {
							SetAccessToken(pair.GetItemText(1));
							succeeded = true;
						} else if (name.Equals("refresh_token")) {
							this.SetRefreshToken(pair.GetItemText(1));
						} else if (name.Equals("token_type")) {
							this.SetTokenType(pair.GetItemText(1));
						} else if (name.Equals("expires_in")) {
							SetExpiresIn(pair.GetItemText(1));
						} else if (name.Equals("code")) {
							SetAuthorizationCode(pair.GetItemText(1));
						}
					}
				} else {
					ItemListWrapper pair = new ItemListWrapper();
					// extract authorization code from params
					for (int j = 0; j < pairs.Count(); j++) {
						pair.RemoveFirst();
						Split(pairs.GetItemText(j), "=", pair);

						// The code flow takes the first code parameter, matched
						// case-insensitively, and ignores every other parameter.
						if ((pair.Count() == 2) && (EqualsIgnoreCase(pair.GetItemText(0), "code"))) {
							authorizationCode = TextUtil.n(3, pair.GetItemText(1));
							succeeded = true;
							break;
						}
					}
				}

				// any path other than the root is not found
				bool notFound = false;
				// Any path other than the root gets a 404 and leaves capture running, so only the
				// real redirect ends the wait.
				if (path != null && !path.Equals("/")) {
					notFound = true;
				}

				String[] html = new String[1];
				html[0] = "Content-Type: text/html\r\n";

				String[] data = new String[1];
				data[0] = succeeded ? webServerResponse : webServerFailedResponse;
				
				if (notFound) {
					html[0] = "HTTP/1.1 404 Not Found\r\nConnection: Close\r\n";
					data[0] = "Not Found";
				}
				// The ReturnURL handler may replace the headers and page text through the arrays
				// before they are sent.
				this.RaiseReturnUrl(path, url, html, data);

				String page = html[0];
				// Headers missing a status line get "HTTP/1.1 200 OK", and Content-Length is added
				// from the page length in characters: a 90-character page with the default header
				// gives "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 90\r\n\r\n"
				// followed by the page.
				if (!page.StartsWith("HTTP/", StringComparison.Ordinal)) {
					page = "HTTP/1.1 200 OK\r\n" + page;
				}
				if (!page.EndsWith("\r\n", StringComparison.Ordinal)) {
					page = page + "\r\n";
				}
				if (page.IndexOf("Content-Length", StringComparison.Ordinal) < 0) {
					page = page + "Content-Length: " + data[0].Length + "\r\n";
				}
				page = page + "\r\n" + data[0];

				webServer.WriteToConnection(sk, TextUtil.kN(page));
				webServer.CloseConnection(sk);
				// Only a request to the root ends capture, which lets the redirect wait loops
				// finish.
				if (!notFound) {
					webServer.SetCapturing(false);
					((ConnectionBase2) webServer).k();
				}
			}
		}

		public void RaiseReturnUrl(String path, String query, String[] headers, String[] pageData) {
			if (events != null)
				events.FireReturnURL(path, query, headers, pageData);
		}

		/// <summary>
		/// Both arguments are one-element arrays so the handler can change the URL and the browser
		/// command, which the callers read back.
		/// </summary>
		public void RaiseLaunchBrowser(String[] sp, String[] ypath) {
			if (events != null)
				events.FireLaunchBrowser(sp, ypath);
		}

		public override void OnConnected(int i, string s) {
			if (events != null)
				events.FireConnected(i, s);
		}

		/// <summary>
		/// The fourth argument is not passed on to the handler.
		/// </summary>
		public override void OnConnectionStatus(String s, int i, String s2, String s3) {
			if (events != null)
				events.FireConnectionStatus(s, i, s2);
		}

		public override void OnRedirect(string s, bool[] b) {
			if (events != null) events.FireRedirect(s, b);
		}

		public override void OnDisconnected(int i, string s) {
			base.OnDisconnected(i, s);
			
			if (events != null) {
				events.FireDisconnected(i, s);
			}
		}

		public override void OnHeader(string s, string s2) {
			if (events != null) events.FireHeader(s, s2);
		}

		public override void OnSetCookie(string s, string s2, string s3, string s4, string s5, bool b) {
			if (events != null) events.FireSetCookie(s, s2, s3, s4, s5, b);
		}

		/// <summary>
		/// Start, transfer and end events are forwarded only for direction 1; other values are
		/// dropped.
		/// </summary>
		public override void OnStartTransfer(int i) {
			if (i == 1) {
				if (events != null) events.FireStartTransfer(i);
			}
		}

		public override void FireTransfer(int i, long l, int i2, byte[] bytes) {
			if (i == 1) {
				if (events != null) events.FireTransfer(i, l, i2, bytes);
			}
		}

		public override void OnEndTransfer(int i) {
			if (i == 1) {
				if (events != null) events.FireEndTransfer(i);
			}
		}

		public override void FireError(int i, String s) {
			if (events != null) events.FireError(i, s);
		}

		public override void OnStatus(string s, int i, string s2) {
			if (events != null) events.FireStatus(s, i, s2);
		}

		public override void FireSSLStatus(string s) {
			if (events != null) events.FireSSLStatus(s);
		}

		public override void FireSSLServerAuthentication(byte[] bytes, string s, string s2, string s3, bool[] b) {
			if (events != null) events.FireSSLServerAuthentication(bytes, s, s2, s3, b);
		}

		public override void FireLog(int i, string s, string s2) {
			if (events != null) {
				events.FireLog(i, s, s2);
			}
		}

	}
}
