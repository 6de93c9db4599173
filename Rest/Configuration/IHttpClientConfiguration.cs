using System;
using System.Collections.Generic;
using System.Net;

namespace Rest.Configuration
{
    public interface IHttpClientConfiguration
    {
        TimeSpan Timeout { get; }

        int ConnectionLimit { get; }

        TimeSpan ConnectionMaxIdleTime { get; }

        IEnumerable<IHttpRequestListener> HttpRequestListeners { get; }

        IEnumerable<IHttpResponseListener> HttpResponseListeners { get; }
    }

    public interface IHttpRequestListener
    {
        void HandleRequest(HttpWebRequest request);
    }

    public interface IHttpResponseListener
    {
        void HandleResponse(HttpWebResponse response);
    }
}
