using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CloudMail.Tests
{
    /// <summary>A plain HTTP listener on 127.0.0.1 that records each request and answers through a handler.</summary>
    public sealed class LocalHttpServer : IDisposable
    {
        public sealed class Request
        {
            public string Method, Path, Query, Body;
            public NameValueHeaders Headers = new NameValueHeaders();
        }

        public sealed class NameValueHeaders : Dictionary<string, string>
        {
            public NameValueHeaders() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Func<Request, HttpListenerResponse, string> handler;
        public readonly List<Request> Requests = new List<Request>();
        public readonly string Uri;

        public LocalHttpServer(Func<Request, HttpListenerResponse, string> handler)
        {
            this.handler = handler;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Uri);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                var request = new Request { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Query = context.Request.Url.Query.TrimStart('?') };
                foreach (string key in context.Request.Headers) request.Headers[key] = context.Request.Headers[key];
                // the raw bytes, decoded without dropping a byte order mark
                using (var raw = new MemoryStream()) { context.Request.InputStream.CopyTo(raw); request.Body = Encoding.UTF8.GetString(raw.ToArray()); }
                lock (Requests) Requests.Add(request);
                string body;
                try { body = handler(request, context.Response); }
                catch (Exception e) { context.Response.StatusCode = 500; body = e.Message; }
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                if (bytes.Length > 0) context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
