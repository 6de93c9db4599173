/*
 * Sends HTTP requests through HttpWebRequest to a base URI taken from configuration. Content and
 * queries go through the configured serializer and translator, and HTTP and network failures
 * become RestClientException subtypes. Every call runs through SendAsync, which builds the URI,
 * sets headers and credentials, writes the body, notifies request listeners, arms the timeout,
 * awaits the response, notifies response listeners, and then reads and deserializes the body.
 * FindAsync wraps that call in a RetryPolicy when one is configured, while the other helpers call
 * it once. The constructors load the configuration and tune the shared ServicePoint for the base
 * URI.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Rest.Configuration;

namespace Rest
{
    public class RestClient : IRestClient
    {
        /// <summary>
        /// Set once by a constructor and never null afterwards, since each constructor throws when
        /// it is missing.
        /// </summary>
        private readonly IRestClientConfiguration configuration;

        public RestClient()
        {
            // The section is named "Rest" and must be of a type implementing
            // IRestClientConfiguration; otherwise the as-cast gives null and the constructor
            // throws.
            this.configuration = ConfigurationManager.GetSection("Rest") as IRestClientConfiguration;

            if (this.configuration == null)
            {
                throw new RestClientConfigurationException("Configuration is not set");
            }
            Initialize();
        }

        public RestClient(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new RestClientConfigurationException("Configuration section's name is not set");
            }
            this.configuration = ConfigurationManager.GetSection(name) as IRestClientConfiguration;

            if (this.configuration == null)
            {
                throw new RestClientConfigurationException("Configuration is not set");
            }
            Initialize();
        }

        public RestClient(IRestClientConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new RestClientConfigurationException("Configuration is not set");
            }
            this.configuration = configuration;

            Initialize();
        }

        public IRestClientConfiguration Configuration => configuration;

        /// <summary>
        /// Fetched from LogManager on each access.
        /// </summary>
        protected virtual ILog Logger => LogManager.GetLogger("RestClient");

        /// <summary>
        /// Returns the deserialized body, or default(TResult) when there is none. For a POST that
        /// returns a Location header, it returns the id parsed from the header's last segment.
        /// Failures surface as RestClientException subtypes, TimeoutException or
        /// OperationCanceledException.
        /// </summary>
        public virtual async Task<TResult> SendAsync<TResult>(string method, string path, string query, object content, CancellationToken cancellationToken)
        {
            TResult result = default(TResult);
            HttpWebResponse response = null;
            CancellationTokenSource timeoutCancellation = null;
            Stopwatch watch = null;
            CancellationTokenRegistration cancellationRegistration = default(CancellationTokenRegistration);
            try
            {
                var uriBuilder = new UriBuilder(string.IsNullOrEmpty(path) ? Configuration.Uri : $"{Configuration.Uri.TrimEnd('/')}/{path.TrimStart('/')}");
                if (!string.IsNullOrEmpty(query))
                {
                    uriBuilder.Query = query;
                }
                var request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
                // Aborting on cancellation makes the pending GetResponseAsync fail with a
                // WebException, which the catch blocks turn into OperationCanceledException; the
                // registration is disposed in finally.
                cancellationRegistration = cancellationToken.Register(request.Abort);
                request.ProtocolVersion = HttpVersion.Version11;
                request.KeepAlive = true;
                request.Host = uriBuilder.Uri.Host;
                request.Accept = configuration.ContentSerializer.Accept;
                request.Method = method;
                request.Headers.Add("Cache-Control", "no-cache");
                request.UserAgent = $"RestClient/{Assembly.GetExecutingAssembly().GetName().Version} (.NET {Environment.Version})";
                // ----------------------
                // SET SECURITY CREDENTIALS
                // ----------------------
                if (configuration?.Authentication != null)
                {
                    // Credentials are set before the body is written, because HttpWebRequest
                    // rejects header changes once the request stream has been obtained.
                    await configuration.Authentication.SetCredentialsAsync(request, configuration, cancellationToken);
                }
                // ----------------------
                // WRITE REQUEST
                // ----------------------
                WriteDataToRequest(request, SerializeContent(content, false));
                // Request listeners run after any body has been written, so they see the final URI
                // and headers.
                if (configuration?.HttpClient?.HttpRequestListeners != null)
                {
                    foreach (var reqListener in configuration.HttpClient.HttpRequestListeners)
                    {
                        reqListener.HandleRequest(request);
                    }
                }
                // The stopwatch exists only when info logging is on. The content is serialized a
                // second time, with indentation, just for the log.
                if (Logger.IsInfoEnabled)
                {
                    watch = Stopwatch.StartNew();
                    var log = $"{request.Method} {request.RequestUri}";
                    if (content != null)
                    {
                        log = $"{log}\r\n{SerializeContent(content, true)}";
                    }
                    Logger.Info(log);
                }
                if (configuration?.HttpClient != null)
                {
                    // This source aborts the request once HttpClient.Timeout elapses; the
                    // WebException handler checks it to tell a timeout from other aborts.
                    timeoutCancellation = new CancellationTokenSource(configuration.HttpClient.Timeout);
                    var token = timeoutCancellation.Token;
                    token.Register(request.Abort);
                }
                response = (HttpWebResponse)(await request.GetResponseAsync().ConfigureAwait(false));
                if (configuration?.HttpClient?.HttpResponseListeners != null)
                {
                    foreach (var respListener in configuration.HttpClient.HttpResponseListeners)
                    {
                        respListener.HandleResponse(response);
                    }
                }
                // ----------------------
                // READ RESPONSE
                // ----------------------
                if (response != null)
                {
                    // A 204 response or a missing stream gives null content.
                    var responseContent = ReadResultFromResponse(response);
                    if (Logger.IsInfoEnabled)
                    {
                        string duration = "";
                        if (watch != null)
                        {
                            watch.Stop();
                            // Durations under one second print as milliseconds, for example 850ms,
                            // and longer ones as seconds, so 2300 ms prints 2.3s.
                            duration = watch.ElapsedMilliseconds < 1000L ? $"{watch.ElapsedMilliseconds}ms" : $"{watch.ElapsedMilliseconds/1000d}s";
                        }
                        string profilingId = response.Headers["X-Profiling-Result-Id"];
                        string logEntryId = response.Headers["X-Log-Entry-Id"];
                        var location = response.Headers["Location"];
                        var log = $"{(int)response.StatusCode} {response.StatusDescription} {response.ResponseUri} (Duration: '{duration}', ProfilingResultId: '{profilingId}', LogEntryId: '{logEntryId}')";
                        if (!string.IsNullOrEmpty(location))
                        {
                            log = $"{log}\r\nLocation: '{location}'";
                        }
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            log = $"{log}\r\n{responseContent}";
                        }
                        Logger.Info(log);
                    }
                    if (responseContent != null)
                    {
                        // Empty or whitespace text still yields default(TResult) through
                        // DeserializeResult.
                        result = DeserializeResult<TResult>(responseContent);
                    }
                    // For a POST, the id in the Location header replaces any deserialized body, so
                    // /api/users/42 yields 42. TResult must accept a boxed int, such as int or
                    // object. A non-numeric last segment, or the empty segment left by a trailing
                    // slash, makes int.Parse throw, and the general catch wraps that as a
                    // RestClientException.
                    if (method == HttpMethod.Post)
                    {
                        var location = response.GetResponseHeader("Location");

                        if (!string.IsNullOrEmpty(location))
                        {
                            var segments = location.Split('/');
                            if (segments.Length > 0)
                            {
                                result = (TResult)(object)int.Parse(segments[segments.Length - 1]);
                            }
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                string log = null;
                // A ProtocolError with a response means the server answered with an error status.
                // Its body is read and, when possible, parsed as a ServerError whose property
                // names are made Pascal-cased.
                if (webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null)
                {
                    response = (HttpWebResponse) webException.Response;

                    ServerError serverError = null;
                    var responseContent = ReadResultFromResponse(response);
                    if (!string.IsNullOrEmpty(responseContent))
                    {
                        try
                        {
                            serverError = DeserializeResult<ServerError>(responseContent);
                            if (serverError?.Errors != null)
                            {
                                foreach (var error in serverError.Errors)
                                {
                                    // For example, address.zipCode becomes Address.ZipCode.
                                    error.PropertyName = ToPascalCased(error.PropertyName);
                                }
                            }
                        }
                        catch (Exception parserException)
                        {
                            // A body that is not a ServerError is only logged, so the status
                            // mapping below still runs.
                            Logger.ErrorFormat("Failed to deserialize server error [responseContent: {0}]", responseContent, parserException);
                        }
                    }

                    if (Logger.IsInfoEnabled)
                    {
                        string duration = "";
                        if (watch != null)
                        {
                            watch.Stop();
                            duration = watch.ElapsedMilliseconds < 1000L ? $"{watch.ElapsedMilliseconds}ms" : $"{watch.ElapsedMilliseconds / 1000d}s";
                        }
                        string profilingId = response.Headers["X-Profiling-Result-Id"];
                        string logEntryId = response.Headers["X-Log-Entry-Id"];
                        log = $"{(int)response.StatusCode} {response.StatusDescription} {response.ResponseUri} (Duration: '{duration}', ProfilingResultId: '{profilingId}', LogEntryId: '{logEntryId}')";
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            log = $"{log}\r\n{responseContent}\r\n";
                        }
                        Logger.Info(log, webException);
                    }

                    // Status codes map to exception types: 503, 404, 401, 403, 400 and 500 each
                    // have their own type, and any other error status becomes a plain
                    // RestClientException. Only the 401, 403, 400, 500 and fallback exceptions
                    // carry the server's Errors, and 400 prefers the server's own message.
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        throw new ServiceUnavailableException($"Service '{Configuration.Uri}' is unavailable", webException);
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new NotFoundException($"Resource '{response.ResponseUri}' not found", webException);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedException("Username or password is invalid", webException) { Errors = serverError?.Errors };
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        throw new ForbiddenException($"Access to resource '{response.ResponseUri}' is forbidden", webException) { Errors = serverError?.Errors };
                    }

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        throw new BadRequestException(!string.IsNullOrEmpty(serverError?.Message) ? serverError.Message : "Parameters are invalid", webException) { Errors = serverError?.Errors };
                    }

                    if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        throw new InternalServerException("Internal server error has occurred", webException) { Errors = serverError?.Errors };
                    }

                    throw new RestClientException("Unhandled error has occurred") { Errors = serverError?.Errors };
                }
                // Network-level failures, such as timeouts, refused or dropped connections, send
                // or receive failures and DNS failures, become CommunicationException, which
                // RetryPolicy retries by default.
                if (webException.Status == WebExceptionStatus.Timeout || webException.Status == WebExceptionStatus.ConnectFailure || webException.Status == WebExceptionStatus.ConnectionClosed || webException.Status == WebExceptionStatus.ReceiveFailure || webException.Status == WebExceptionStatus.SendFailure || webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.ServerProtocolViolation || webException.Status == WebExceptionStatus.SecureChannelFailure || webException.Status == WebExceptionStatus.PipelineFailure)
                {
                    var message = "Communication with server has failed";
                    Logger.Error(message, webException);
                    throw new CommunicationException(message);
                }

                // Other statuses, such as a request aborted by a token, are resolved by checking
                // which token fired. The caller's token gives OperationCanceledException and the
                // timeout source gives TimeoutException.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug("Request has been canceled", webException);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    if (timeoutCancellation != null && timeoutCancellation.IsCancellationRequested)
                    {
                        Logger.Warn("The timeout period for the request has expired", webException);
                        throw new TimeoutException("The timeout period for the request has expired", webException);
                    }
                    Logger.Error(log, webException);
                }
                throw new RestClientException("An error has occurred", webException);
            }
            catch (Exception e)
            {
                // Exceptions thrown inside the WebException handler above are not caught here,
                // since sibling catch clauses do not catch each other's throws. This block handles
                // failures raised elsewhere in the try, such as serializer, listener or parse
                // errors. RestClientException subtypes among them are rethrown unchanged and
                // others are wrapped.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug("Request has been canceled", e);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    Logger.Error("Failed to connect to the server", e);
                    if (e is RestClientException)
                    {
                        throw;
                    }
                    throw new RestClientException("Failed to connect to the server", e);
                }
            }
            finally
            {
                // Disposing the response frees its connection for reuse, and disposing the
                // registration detaches this request from the caller's token.
                response?.Dispose();
                cancellationRegistration.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Sends a GET with the query translated to a string. Only this helper retries, using a new
        /// RetryPolicy on each call with the default retry condition.
        /// </summary>
        public virtual Task<TResult> FindAsync<TResult>(string path, object query, CancellationToken cancellationToken) where TResult : class
        {
            if (this.Configuration.RetryPolicy != null)
            {
                return new RetryPolicy<TResult>(this.Configuration.RetryPolicy).ExecuteAsync(() => this.SendAsync<TResult>(HttpMethod.Get, path, SerializeQuery(query), null, cancellationToken), null, cancellationToken);
            }
            var task = this.SendAsync<TResult>(HttpMethod.Get, path, SerializeQuery(query), null, cancellationToken);
            return task;
        }

        /// <summary>
        /// Sends a POST and returns the id from the Location header. Without that header, the body
        /// is deserialized as int, giving 0 when the body is empty.
        /// </summary>
        public virtual Task<int> SaveAsync(string path, object data, CancellationToken cancellationToken)
        {
            return this.SendAsync<int>(HttpMethod.Post, path, null, data, cancellationToken);
        }

        /// <summary>
        /// Sends a PUT to path/id, so users and 7 give users/7; any response body is deserialized
        /// as object and discarded.
        /// </summary>
        public virtual Task UpdateAsync(string path, int id, object data, CancellationToken cancellationToken)
        {
            return this.SendAsync<object>(HttpMethod.Put, $"{path}/{id}", null, data, cancellationToken);
        }

        /// <summary>
        /// Sends a DELETE to path/id with no body.
        /// </summary>
        public virtual Task DeleteAsync(string path, int id, CancellationToken cancellationToken)
        {
            return this.SendAsync<object>(HttpMethod.Delete, $"{path}/{id}", null, null, cancellationToken);
        }

        /// <summary>
        /// Tunes the ServicePoint shared by all requests to the scheme, host and port of the base
        /// URI. When HttpClient settings exist, the connection limit defaults to 100 and the idle
        /// time to 300000 ms if the configured values are not positive; a ConnectionMaxIdleTime of
        /// 00:02:00 gives 120000. Nagle and Expect: 100-continue are switched off so small requests
        /// go out at once without an extra round trip. TCP keep-alive starts after 1000 ms and
        /// probes every 100 ms. An invalid base URI is wrapped as a RestClientException.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Adjust connection pool size
                var servicePoint = ServicePointManager.FindServicePoint(new Uri(this.Configuration.Uri));
                if (configuration.HttpClient != null)
                {
                    servicePoint.ConnectionLimit = configuration.HttpClient.ConnectionLimit > 0 ? configuration.HttpClient.ConnectionLimit : 100;
                    if (configuration.HttpClient.ConnectionMaxIdleTime.TotalMilliseconds > 0)
                    {
                        servicePoint.MaxIdleTime = (int)configuration.HttpClient.ConnectionMaxIdleTime.TotalMilliseconds;
                    }
                    else
                    {
                        servicePoint.MaxIdleTime = 300000;
                    }
                }

                servicePoint.UseNagleAlgorithm = false;
                servicePoint.Expect100Continue = false;
                servicePoint.SetTcpKeepAlive(true, 1000, 100);
            }
            catch (RestClientConfigurationException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to initialze connect to the server", e);
                throw new RestClientException("Failed to initialze connect to the server", e);
            }
        }

        /// <summary>
        /// Null or whitespace data writes nothing and leaves ContentType unset, so GET and DELETE
        /// carry no body. Disposing the writer also closes the request stream.
        /// </summary>
        protected virtual void WriteDataToRequest(HttpWebRequest request, string data)
        {
            if (!string.IsNullOrWhiteSpace(data))
            {
                request.ContentType = configuration.ContentSerializer.ContentType;
                using (var requestStream = request.GetRequestStream())
                {
                    using (var writer = new StreamWriter(requestStream, configuration.ContentSerializer.Encoding))
                    {
                        writer.Write(data);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for 204 No Content. Other bodies are read in full as text in the
        /// serializer's encoding, whatever charset the response declares.
        /// </summary>
        protected virtual string ReadResultFromResponse(HttpWebResponse response)
        {
            string result = null;
            if (response != null && response.StatusCode != HttpStatusCode.NoContent)
            {
                var responseStream = response.GetResponseStream();
                if (responseStream != null)
                {
                    using (var reader = new StreamReader(responseStream, configuration.ContentSerializer.Encoding))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A null query gives null, which SendAsync treats as no query string.
        /// </summary>
        private string SerializeQuery(object query)
        {
            string value = null;
            if (query != null)
            {
                value = configuration.QueryTranslator.Translate(query);
            }
            return value;
        }

        /// <summary>
        /// intend selects indented output, which SendAsync requests only for logging.
        /// </summary>
        protected virtual string SerializeContent(object content, bool intend)
        {
            string value = null;
            if (content != null)
            {
                value = configuration.ContentSerializer.Serialize(content, intend);
            }
            return value;
        }

        protected virtual TResult DeserializeResult<TResult>(string value)
        {
            TResult result = default(TResult);
            if (!string.IsNullOrWhiteSpace(value))
            {
                result = configuration.ContentSerializer.Deserialize<TResult>(value);
            }
            return result;
        }

        /// <summary>
        /// Uppercases the first letter of each dot-separated segment, so items.0.name becomes
        /// Items.0.Name. Empty segments from doubled dots are dropped, and null or empty input
        /// gives an empty string.
        /// </summary>
        protected static string ToPascalCased(string value)
        {
            var builder = new StringBuilder();
            if (!string.IsNullOrEmpty(value))
            {
                var segments = value.Split(new[] {"."}, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < segments.Length; i++)
                {
                    if (i != 0)
                    {
                        builder.Append(".");
                    }
                    builder.Append(segments[i].Substring(0, 1).ToUpperInvariant());
                    builder.Append(segments[i].Substring(1));
                }
            }
            return builder.ToString();
        }
    }
}
