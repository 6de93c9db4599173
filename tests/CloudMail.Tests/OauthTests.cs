using System;
using System.IO;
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
            return oauth;
        }

        /// <summary>Answers the LaunchBrowser event as a browser would, on another thread: follows the authorization URL to the redirect.</summary>
        private static Task<(int Status, string Location, string Body)> Browse(Oauth oauth)
        {
            var done = new TaskCompletionSource<(int, string, string)>();
            oauth.LaunchBrowser += (s, e) =>
            {
                e.Command = "";
                var url = e.URL;
                Task.Run(() =>
                {
                    try
                    {
                        var login = Get(url);
                        Assert.Equal(302, login.Status);
                        done.SetResult(Get(login.Location));
                    }
                    catch (Exception x) { done.SetException(x); }
                });
            };
            return done.Task;
        }

        [Fact]
        public void ObtainsTokensByEachFlow()
        {
            using (var server = new StandIn("oauth_server.py", "--client app:secret --jwt-cert jwt.pem"))
            {
                server.Files.SelfSigned("jwt", "/CN=service");
                server.Files.Run("pkcs12 -export -in jwt.pem -inkey jwt.key -passout pass:pfx -out jwt.pfx");

                using (var oauth = Client(server))
                {
                    oauth.GrantType = OauthGrantTypes.ogtClientCredentials;
                    oauth.AuthorizationScope = "mail.read";
                    Assert.Equal("Bearer " + oauth.AccessToken, oauth.GetAuthorization());
                    Assert.Equal(32, oauth.AccessToken.Length);
                    Assert.Equal(3600, oauth.ExpiresIn);
                }

                using (var oauth = Client(server))
                {
                    oauth.ServerAuthURL = server.Url("/authorize");
                    var browser = Browse(oauth);
                    var header = oauth.GetAuthorization();
                    Assert.Equal("Bearer " + oauth.AccessToken, header);
                    Assert.Equal(200, browser.Result.Status);
                    Assert.Contains("Successful", browser.Result.Body);
                    Assert.NotEqual("", oauth.RefreshToken);

                    oauth.AccessToken = "";
                    var refreshed = oauth.GetAuthorization();
                    Assert.NotEqual(header, refreshed);
                    Assert.Equal("Bearer " + oauth.AccessToken, refreshed);
                }

                using (var oauth = Client(server))
                {
                    oauth.ClientProfile = OauthClientProfiles.cfDevice;
                    oauth.ServerAuthURL = server.Url("/device/code");
                    var verification = oauth.GetAuthorizationURL();
                    var userCode = oauth.Config("DeviceUserCode");
                    var approval = Task.Run(() => { Thread.Sleep(1500); return Get(verification + "?user_code=" + userCode); });
                    Assert.StartsWith("Bearer ", oauth.GetAuthorization());
                    Assert.Equal(200, approval.Result.Status);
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
    }
}
