using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.CloudMail;
using Xunit;

namespace CloudMail.Tests
{
    public class OauthTests
    {
        /// <summary>GET without following redirects (any server certificate accepted); returns the status, the Location header and the body.</summary>
        private static (int Status, string Location, string Body) Get(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return ((int)response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
            }
        }

        private static Oauth Client(StandIn server, string id = "app", string secret = "secret")
        {
            var oauth = new Oauth { ClientId = id, ClientSecret = secret, ServerTokenURL = server.Url("/token") };
            oauth.SSLServerAuthentication += (s, e) => e.Accept = true;
            oauth.Config("BrowserResponseTimeout=20");
            return oauth;
        }

        /// <summary>
        /// Answers the LaunchBrowser event as a browser would, on another thread: gets the authorization URL, then
        /// (when a path is given) that path of the redirect server, then the redirect the stand-in answered with.
        /// </summary>
        private static Task<(int Status, string Location, string Body)[]> Browse(Oauth oauth, string firstPath = null)
        {
            var done = new TaskCompletionSource<(int, string, string)[]>();
            EventHandler<OauthLaunchBrowserEventArgs> launch = null;
            launch = (s, e) =>
            {
                oauth.LaunchBrowser -= launch;
                e.Command = "";
                var url = e.URL;
                Task.Run(() =>
                {
                    try
                    {
                        var login = Get(url);
                        var pages = new[] { login, firstPath == null ? login : Get(new Uri(login.Location).GetLeftPart(UriPartial.Authority) + firstPath), Get(login.Location) };
                        done.SetResult(pages);
                    }
                    catch (Exception x) { done.SetException(x); }
                });
            };
            oauth.LaunchBrowser += launch;
            return done.Task;
        }

        [Fact]
        public async Task ObtainsTokensByEachFlow()
        {
            // the engine sends ClientId and ClientSecret as the user's name and password with the password grant
            using (var server = new StandIn("oauth_server.py", "--client app:secret --user app:secret --jwt-cert jwt.pem"))
            {
                server.Files.SelfSigned("jwt", "/CN=service");
                server.Files.Run("pkcs12 -export -in jwt.pem -inkey jwt.key -passout pass:pfx -out jwt.pfx");

                using (var oauth = Client(server))
                {
                    oauth.GrantType = OauthGrantTypes.ogtClientCredentials;
                    oauth.AuthorizationScope = "mail.read";
                    var header = oauth.GetAuthorization();
                    Assert.Equal("Bearer " + oauth.AccessToken, header);
                    Assert.Equal(32, oauth.AccessToken.Length);
                    Assert.Equal(3600, oauth.ExpiresIn);

                    oauth.AccessToken = "";
                    oauth.GrantType = OauthGrantTypes.ogtPassword;
                    Assert.NotEqual(header, oauth.GetAuthorization());
                    Assert.NotEqual("", oauth.RefreshToken);
                }

                using (var oauth = Client(server))
                {
                    oauth.ServerAuthURL = server.Url("/authorize");
                    var browser = Browse(oauth);
                    var header = oauth.GetAuthorization();
                    Assert.Equal("Bearer " + oauth.AccessToken, header);
                    var pages = await browser;
                    Assert.Equal(302, pages[0].Status);
                    Assert.Equal(200, pages[2].Status);
                    Assert.Contains("Successful", pages[2].Body);
                    Assert.NotEqual("", oauth.RefreshToken);

                    oauth.AccessToken = "";
                    var refreshed = oauth.GetAuthorization();
                    Assert.NotEqual(header, refreshed);
                    Assert.Equal("Bearer " + oauth.AccessToken, refreshed);

                    // a second browser run on the same component, through the redirect server it kept
                    var port = oauth.WebServerPort;
                    Assert.NotEqual(0, port);
                    oauth.AccessToken = oauth.RefreshToken = oauth.AuthorizationCode = "";
                    browser = Browse(oauth);
                    var second = oauth.GetAuthorization();
                    Assert.Equal(200, (await browser)[2].Status);
                    Assert.NotEqual(refreshed, second);
                    Assert.Equal(port, oauth.WebServerPort);
                }

                using (var oauth = Client(server))
                {
                    oauth.ClientProfile = OauthClientProfiles.cfDevice;
                    oauth.ServerAuthURL = server.Url("/device/code");
                    var verification = oauth.GetAuthorizationURL();
                    var userCode = oauth.Config("DeviceUserCode");
                    // the user approves while the component polls (the first poll is answered authorization_pending)
                    var approval = Task.Run(() => { Thread.Sleep(1500); return Get(verification + "?user_code=" + userCode); });
                    Assert.StartsWith("Bearer ", oauth.GetAuthorization());
                    Assert.Equal(200, (await approval).Status);
                }

                using (var oauth = Client(server))
                {
                    oauth.ClientProfile = OauthClientProfiles.cfJWT;
                    oauth.AuthorizationScope = "mail.send";
                    oauth.Config("JWTCertStoreType=" + (int)CertStoreTypes.cstPFXFile);
                    oauth.Config("JWTCertStore=" + server.Files["jwt.pfx"]);
                    oauth.Config("JWTCertStorePassword=pfx");
                    oauth.Config("JWTIssuer=service@example.com");
                    oauth.Config("JWTAudience=" + server.Url("/token"));
                    Assert.StartsWith("Bearer ", oauth.GetAuthorization());
                    oauth.Config("TokenInfoURL=" + server.Url("/tokeninfo"));
                    oauth.Config("ValidateToken");
                    Assert.Equal("service@example.com", oauth.Config("TokenInfoFieldValue[0]"));
                }
            }
        }

        [Fact]
        public void ServerErrorsRaiseCloudMailExceptionWithTheServersFields()
        {
            using (var server = new StandIn("oauth_server.py", "--client app:secret"))
            {
                using (var oauth = Client(server, secret: "wrong"))
                {
                    oauth.GrantType = OauthGrantTypes.ogtClientCredentials;
                    var error = Assert.Throws<CloudMailOauthException>(() => oauth.GetAuthorization());
                    Assert.Equal(151, error.Code);
                    Assert.Contains("401", error.Message);
                    Assert.Equal("invalid_client", oauth.Params.Single(p => p.Name == "error").Value);
                    Assert.Equal("", oauth.AccessToken);
                }

                using (var oauth = Client(server))
                {
                    oauth.ClientProfile = OauthClientProfiles.cfDevice;
                    oauth.AuthorizationCode = "unknown-device-code";
                    oauth.Config("PollingInterval=1");
                    var error = Assert.Throws<CloudMailOauthException>(() => oauth.GetAuthorization());
                    Assert.Equal(811, error.Code);
                    Assert.Equal("Error: invalid_grant", error.Message);
                }
            }
        }

        [Fact]
        public async Task RedirectServerWaitsForItsRootPathAndTheServerChecksThePkceVerifier()
        {
            using (var server = new StandIn("oauth_server.py", "--client app:secret"))
            using (var oauth = Client(server))
            {
                oauth.ServerAuthURL = server.Url("/authorize");
                oauth.Config("CodeChallengeMethod=2");
                var returns = new List<string>();
                oauth.ReturnURL += (s, e) =>
                {
                    returns.Add(e.URLPath + " " + e.QueryString.Split('=')[0]);
                    if (e.URLPath == "/") e.ResponseBody = "signed in";
                };
                string authorizationUrl = null;
                oauth.LaunchBrowser += (s, e) => authorizationUrl = e.URL;
                var browser = Browse(oauth, "/favicon.ico");

                Assert.StartsWith("Bearer ", oauth.GetAuthorization());
                var pages = await browser;
                Assert.Equal(404, pages[1].Status);
                Assert.Equal("signed in", pages[2].Body);
                Assert.Equal(new[] { "/favicon.ico ", "/ code" }, returns);
                Assert.Matches("&code_challenge=[A-Za-z0-9_-]{43}&code_challenge_method=S256", authorizationUrl);
            }
        }
    }
}
