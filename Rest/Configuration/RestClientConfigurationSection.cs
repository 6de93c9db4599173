using System;
using System.Collections.Generic;
using System.Configuration;

namespace Rest.Configuration
{
    /// <summary>
    /// The app.config section that <c>new RestClient()</c> reads (section name "Rest" by default):
    /// <code>
    /// &lt;Rest uri="https://host/api" username="u" password="p"&gt;
    ///   &lt;httpClient timeout="00:01:00" connectionLimit="10" /&gt;
    ///   &lt;retryPolicy maxRetryCount="3" retryInterval="00:00:01" retryIncrement="00:00:01" /&gt;
    /// &lt;/Rest&gt;
    /// </code>
    /// The authentication, contentSerializer and queryTranslator attributes take type names.
    /// </summary>
    public class RestClientConfigurationSection : ConfigurationSection, IRestClientConfiguration
    {
        [ConfigurationProperty("uri", IsRequired = true)]
        public string Uri
        {
            get { return (string)this["uri"]; }
            set { this["uri"] = value; }
        }

        [ConfigurationProperty("username")]
        public string Username
        {
            get { return (string)this["username"]; }
            set { this["username"] = value; }
        }

        [ConfigurationProperty("password")]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }

        [ConfigurationProperty("authentication", DefaultValue = "Rest.BasicAuthentication")]
        public string AuthenticationType
        {
            get { return (string)this["authentication"]; }
            set { this["authentication"] = value; }
        }

        [ConfigurationProperty("contentSerializer", DefaultValue = "Rest.JsonContentSerializer")]
        public string ContentSerializerType
        {
            get { return (string)this["contentSerializer"]; }
            set { this["contentSerializer"] = value; }
        }

        [ConfigurationProperty("queryTranslator", DefaultValue = "Rest.UnderscoreQueryTranslator")]
        public string QueryTranslatorType
        {
            get { return (string)this["queryTranslator"]; }
            set { this["queryTranslator"] = value; }
        }

        [ConfigurationProperty("httpClient")]
        public HttpClientElement HttpClientElement => (HttpClientElement)this["httpClient"];

        [ConfigurationProperty("retryPolicy")]
        public RetryPolicyElement RetryPolicyElement => (RetryPolicyElement)this["retryPolicy"];

        private IAuthentication authentication;

        private IContentSerializer contentSerializer;

        private IQueryTranslator queryTranslator;

        public IAuthentication Authentication => authentication ?? (authentication = Create<IAuthentication>(AuthenticationType));

        public IContentSerializer ContentSerializer => contentSerializer ?? (contentSerializer = Create<IContentSerializer>(ContentSerializerType));

        public IQueryTranslator QueryTranslator => queryTranslator ?? (queryTranslator = Create<IQueryTranslator>(QueryTranslatorType));

        public IHttpClientConfiguration HttpClient => HttpClientElement;

        public IRetryPolicyConfiguration RetryPolicy => RetryPolicyElement.ElementInformation.IsPresent ? RetryPolicyElement : null;

        private static T Create<T>(string typeName) where T : class
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            var type = Type.GetType(typeName) ?? typeof(RestClient).Assembly.GetType(typeName);
            if (type == null)
            {
                throw new RestClientConfigurationException($"Type '{typeName}' is not found");
            }
            return (T)Activator.CreateInstance(type);
        }
    }

    public class HttpClientElement : ConfigurationElement, IHttpClientConfiguration
    {
        [ConfigurationProperty("timeout", DefaultValue = "00:01:40")]
        public TimeSpan Timeout
        {
            get { return (TimeSpan)this["timeout"]; }
            set { this["timeout"] = value; }
        }

        [ConfigurationProperty("connectionLimit", DefaultValue = 0)]
        public int ConnectionLimit
        {
            get { return (int)this["connectionLimit"]; }
            set { this["connectionLimit"] = value; }
        }

        [ConfigurationProperty("connectionMaxIdleTime", DefaultValue = "00:00:00")]
        public TimeSpan ConnectionMaxIdleTime
        {
            get { return (TimeSpan)this["connectionMaxIdleTime"]; }
            set { this["connectionMaxIdleTime"] = value; }
        }

        public List<IHttpRequestListener> RequestListeners { get; } = new List<IHttpRequestListener>();

        public List<IHttpResponseListener> ResponseListeners { get; } = new List<IHttpResponseListener>();

        public IEnumerable<IHttpRequestListener> HttpRequestListeners => RequestListeners;

        public IEnumerable<IHttpResponseListener> HttpResponseListeners => ResponseListeners;
    }

    public class RetryPolicyElement : ConfigurationElement, IRetryPolicyConfiguration
    {
        [ConfigurationProperty("maxRetryCount", DefaultValue = 3)]
        public int MaxRetryCount
        {
            get { return (int)this["maxRetryCount"]; }
            set { this["maxRetryCount"] = value; }
        }

        [ConfigurationProperty("retryInterval", DefaultValue = "00:00:01")]
        public TimeSpan RetryInterval
        {
            get { return (TimeSpan)this["retryInterval"]; }
            set { this["retryInterval"] = value; }
        }

        [ConfigurationProperty("retryIncrement", DefaultValue = "00:00:00")]
        public TimeSpan RetryIncrement
        {
            get { return (TimeSpan)this["retryIncrement"]; }
            set { this["retryIncrement"] = value; }
        }
    }
}
