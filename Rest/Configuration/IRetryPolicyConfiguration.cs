using System;

namespace Rest.Configuration
{
    public interface IRetryPolicyConfiguration
    {
        int MaxRetryCount { get; }

        TimeSpan RetryInterval { get; }

        TimeSpan RetryIncrement { get; }
    }
}
