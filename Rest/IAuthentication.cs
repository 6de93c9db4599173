using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Rest.Configuration;

namespace Rest
{
    public interface IAuthentication
    {
        Task SetCredentialsAsync(HttpWebRequest request, IRestClientConfiguration configuration, CancellationToken cancellationToken);
    }
}
