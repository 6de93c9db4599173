/*
 * Runs an async operation and, while it fails with a retryable error, waits and runs it again with
 * a growing delay, up to a configured count. State lives on the instance: ExecuteAsync resets
 * Retries and RetryInterval, TryExecuteAsync records LastException for each attempt, and
 * ShouldRetry reads that state or passes the policy to a caller's condition. The generic subclass
 * captures the operation's result so callers get it back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Rest.Configuration;

namespace Rest
{
    public class RetryPolicy : IRetryPolicy
    {
        public RetryPolicy(IRetryPolicyConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new RetryPolicyException("Configuration is not set");
            }
            this.Configuration = configuration;
        }

        protected virtual ILog Logger => LogManager.GetLogger("RetryPolicy");

        public IRetryPolicyConfiguration Configuration { get; }
        
        public int Retries { get; protected set; }

        public Exception LastException { get; protected set; }

        public TimeSpan RetryInterval { get; protected set; }

        /// <summary>
        /// With a RetryInterval of 1 s, a RetryIncrement of 2 s and a MaxRetryCount of 3, a failing
        /// operation runs once, then again after waits of 1, 3 and 5 s, four attempts in all,
        /// before its last exception is rethrown. A MaxRetryCount of 0 or 1 still allows one retry,
        /// because the count is checked after the attempt.
        /// </summary>
        public async Task ExecuteAsync(Func<Task> func, Func<IRetryPolicy, bool> condition, CancellationToken cancellationToken)
        {
            RetryInterval = Configuration.RetryInterval;
            Retries = 0;
            var context = await TryExecuteAsync(func, cancellationToken).ConfigureAwait(false);

            if (!context.Succeed && ShouldRetry(condition))
            {
                do
                {
                    // Task.Delay throws when the token is cancelled during the wait, which ends
                    // the policy.
                    await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
                    context = await TryExecuteAsync(func, cancellationToken).ConfigureAwait(false);
                    Logger.Info("Operation has been repeated");
                    if (!context.Succeed)
                    {
                        RetryInterval = RetryInterval.Add(Configuration.RetryIncrement);
                    }
                    // Retries is incremented only here, so it counts repeated attempts and not the
                    // first one.
                    if (context.Succeed || ++Retries >= Configuration.MaxRetryCount || !ShouldRetry(condition) || cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                } 
                while (true);
            }

            // A successful attempt clears LastException in TryExecuteAsync, so only a final
            // failure is rethrown.
            if (LastException != null)
            {
                throw LastException;
            }
        }

        /// <summary>
        /// Catches every failure except one raised after the caller cancelled; that case is
        /// rethrown as OperationCanceledException and ends the policy.
        /// </summary>
        protected virtual async Task<RetryContext> TryExecuteAsync(Func<Task> func, CancellationToken cancellationToken)
        {
            LastException = null;
            var context = new RetryContext { Succeed = true };
            try
            {
                await func.Invoke();
            }
            catch (Exception e)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug("Operation has cancelled", e);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    LastException = e;
                    context.Succeed = false;
                    Logger.Info("Operation has failed");
                }
            }
            return context;
        }

        /// <summary>
        /// A caller's condition replaces the default set entirely. The default retries only on 503,
        /// 500, timeouts and network failures, never on 400, 401, 403 or 404.
        /// </summary>
        protected virtual bool ShouldRetry(Func<IRetryPolicy, bool> condition)
        {
            if (condition != null)
            {
                return condition.Invoke(this);
            }
            return LastException is ServiceUnavailableException || LastException is InternalServerException || LastException is TimeoutException || LastException is CommunicationException;
        }
    }

    public class RetryPolicy<TResult> : RetryPolicy
    {
        public RetryPolicy(IRetryPolicyConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Wraps func so that each attempt stores its result in the shared context. A failure ends
        /// in an exception, so the returned value comes from the successful attempt.
        /// </summary>
        public async Task<TResult> ExecuteAsync(Func<Task<TResult>> func, Func<IRetryPolicy, bool> condition, CancellationToken cancellationToken)
        {
            var context = new RetryContext<TResult>();
            await base.ExecuteAsync(async () => context.Result = await func().ConfigureAwait(false), condition, cancellationToken).ConfigureAwait(false);
            return context.Result;
        }
    }
}
