/*
 * Declares the client contract: find, save, update and delete helpers built over a general
 * SendAsync that takes an HTTP method, a path, a query string and a content object.
 */
using System.Threading;
using System.Threading.Tasks;
using Rest.Configuration;

namespace Rest
{
    public interface IRestClient
    {
        IRestClientConfiguration Configuration { get; }

        Task<TResult> FindAsync<TResult>(string path, object query, CancellationToken cancellationToken) where TResult : class;

        /// <summary>
        /// In RestClient the int is the last segment of the Location header returned for the POST.
        /// </summary>
        Task<int> SaveAsync(string path, object data, CancellationToken cancellationToken);

        Task UpdateAsync(string path, int id, object data, CancellationToken cancellationToken);

        Task DeleteAsync(string path, int id, CancellationToken cancellationToken);

        Task<TResult> SendAsync<TResult>(string method, string path, string query, object content, CancellationToken cancellationToken);
    }
}
