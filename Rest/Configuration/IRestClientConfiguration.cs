namespace Rest.Configuration
{
    public interface IRestClientConfiguration
    {
        string Uri { get; }

        string Username { get; }

        string Password { get; }

        IAuthentication Authentication { get; }

        IContentSerializer ContentSerializer { get; }

        IQueryTranslator QueryTranslator { get; }

        IHttpClientConfiguration HttpClient { get; }

        IRetryPolicyConfiguration RetryPolicy { get; }
    }
}
