/*
 * Declares a policy that runs an async operation again while a condition holds. It exposes the
 * retry count, the last failure and the current wait interval to that condition.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rest.Configuration;

namespace Rest
{
    public interface IRetryPolicy
    {
        IRetryPolicyConfiguration Configuration { get; }

        int Retries { get; }

        Exception LastException { get; }

        TimeSpan RetryInterval { get; }

        Task ExecuteAsync(Func<Task> func, Func<IRetryPolicy, bool> condition, CancellationToken cancellationToken);
    }
}
