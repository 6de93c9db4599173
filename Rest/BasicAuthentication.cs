/*
 * Adds an HTTP Basic Authorization header built from the configured username and password, and
 * does nothing when either of them is null or empty.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rest.Configuration;

namespace Rest
{
    public class BasicAuthentication : IAuthentication
    {
        public Task SetCredentialsAsync(HttpWebRequest request, IRestClientConfiguration configuration, CancellationToken cancellationToken)
        {
            if (!String.IsNullOrEmpty(configuration.Username) && !String.IsNullOrEmpty(configuration.Password))
            {
                // The header value is "Basic " followed by the Base64 of the UTF-8 bytes of
                // "username:password". The returned task only wraps the assigned string.
                return Task.FromResult(request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.Username + ":" + configuration.Password)));
            }
            return Task.FromResult(string.Empty);
        }
    }
}
