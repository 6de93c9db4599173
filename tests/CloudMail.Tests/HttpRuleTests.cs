using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Asn1Codec;
using Xunit;

namespace CloudMail.Tests
{
    /// <summary>Rules of the HTTP client under the components: chunked bodies, redirects, cookies and HPACK.</summary>
    public class HttpRuleTests
    {
        /// <summary>HTTP/1.1 server on 127.0.0.1 that keeps connections open and answers each request with the raw response a handler makes.</summary>
        private sealed class RawServer : IDisposable
        {
            public sealed class Request
            {
                public string Method, Path, Body;
                public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Func<Request, string> handler;
            public readonly List<Request> Requests = new List<Request>();
            public int Connections;

            public RawServer(Func<Request, string> handler)
            {
                this.handler = handler;
                listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = listener.AcceptTcpClient(); } catch { return; }
                        Interlocked.Increment(ref Connections);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }

            public string Url(string path) => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;

            private void Serve(TcpClient client)
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1"));
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null && line.Length > 0)
                        {
                            var parts = line.Split(' ');
                            var request = new Request { Method = parts[0], Path = parts[1] };
                            while ((line = reader.ReadLine()).Length > 0)
                            {
                                var colon = line.IndexOf(':');
                                request.Headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                            }
                            request.Headers.TryGetValue("Content-Length", out var length);
                            var body = new char[int.Parse(length ?? "0")];
                            for (var read = 0; read < body.Length;) read += reader.Read(body, read, body.Length - read);
                            request.Body = new string(body);
                            lock (Requests) Requests.Add(request);
                            var response = Encoding.GetEncoding("ISO-8859-1").GetBytes(handler(request));
                            stream.Write(response, 0, response.Length);
                        }
                    }
                    catch (IOException) { }
                }
            }

            public void Dispose() { listener.Stop(); }
        }

        private static string Answer(string status, string body, params string[] headers) =>
            "HTTP/1.1 " + status + "\r\n" + string.Concat(headers.Select(h => h + "\r\n")) + "Content-Length: " + body.Length + "\r\n\r\n" + body;

        /// <summary>The HTTP client with its redirect and cookie events recorded.</summary>
        private sealed class Client : ITransport
        {
            public readonly List<string> Redirects = new List<string>();
            public readonly List<string> SetCookies = new List<string>();
            public bool? AcceptRedirect;

            public Client() : base(null, new object()) { }

            public string Body => Encoding.UTF8.GetString(bv());

            public override void OnRedirect(string location, bool[] accept)
            {
                Redirects.Add(location);
                if (AcceptRedirect.HasValue) accept[0] = AcceptRedirect.Value;
            }

            public override void OnSetCookie(string name, string value, string expires, string domain, string path, bool secure) =>
                SetCookies.Add(name + "=" + value + (path.Length > 0 ? " path=" + path : "") + (secure ? " secure" : ""));
        }

        [Fact]
        public void ChunkedBodiesAreJoinedWithoutExtensionsAndTrailers()
        {
            using (var server = new RawServer(r => r.Path == "/chunked"
                ? "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5;name=value\r\nhello\r\n1A\r\nabcdefghijklmnopqrstuvwxyz\r\n0\r\nX-Trailer: t\r\n\r\n"
                : Answer("200 OK", "after")))
            using (var client = new Client())
            {
                client.R(server.Url("/chunked"));
                Assert.Equal("helloabcdefghijklmnopqrstuvwxyz", client.Body);
                client.R(server.Url("/next"));
                Assert.Equal("after", client.Body);
                Assert.Equal(1, server.Connections);
            }
        }

        [Fact]
        public void RedirectsAreFollowedByTheirStatusAndTheSetting()
        {
            using (var server = new RawServer(r =>
            {
                switch (r.Path)
                {
                    case "/found": return Answer("302 Found", "", "Location: /target?from=302");
                    case "/see-other": return Answer("303 See Other", "", "Location: " + "/target?from=303");
                    case "/temporary": return Answer("307 Temporary Redirect", "", "Location: /target?from=307");
                    case "/secure": return Answer("302 Found", "", "Location: https://127.0.0.1:1/target");
                    default: return Answer("200 OK", r.Method + " " + r.Path + " " + r.Body);
                }
            }))
            using (var client = new Client())
            {
                client.ig(1);
                client.R(server.Url("/found"));
                Assert.Equal("GET /target?from=302 ", client.Body);
                Assert.Equal(server.Url("/target?from=302"), client.Redirects.Single());

                client.KQ(Encoding.ASCII.GetBytes("form=1"));
                client.Y(server.Url("/see-other"));
                Assert.Equal("GET /target?from=303 ", client.Body);

                client.KQ(Encoding.ASCII.GetBytes("form=2"));
                client.Y(server.Url("/temporary"));
                Assert.Equal("POST /target?from=307 form=2", client.Body);

                client.ig(2);
                var other = Assert.Throws<ErrorCodeException>(() => client.R(server.Url("/secure")));
                Assert.Equal(151, other.GetErrorCode());
                Assert.Equal(302, client.GetStatusCode());

                client.ig(1);
                client.AcceptRedirect = false;
                Assert.Throws<ErrorCodeException>(() => client.R(server.Url("/found")));
                Assert.Equal("HTTP/1.1 302 Found", client.qW());
            }
        }

        [Fact]
        public void CookiesAreStoredReplacedExpiredAndSentBackByPathAndScheme()
        {
            using (var server = new RawServer(r =>
            {
                switch (r.Path)
                {
                    case "/login":
                        return Answer("200 OK", "", "Set-Cookie: session=one", "Set-Cookie: theme=dark; Path=/app",
                            "Set-Cookie: token=s; Secure", "Set-Cookie: old=x; Max-Age=100");
                    case "/change":
                        return Answer("200 OK", "", "Set-Cookie: session=two", "Set-Cookie: old=x; Max-Age=0");
                    default:
                        r.Headers.TryGetValue("Cookie", out var cookie);
                        return Answer("200 OK", cookie ?? "");
                }
            }))
            using (var client = new Client())
            {
                client.R(server.Url("/login"));
                Assert.Equal(new[] { "session=one", "theme=dark path=/app", "token=s secure", "old=x" }, client.SetCookies);
                client.R(server.Url("/app/page"));
                Assert.Equal("session=one; theme=dark; old=x", client.Body);
                client.R(server.Url("/other"));
                Assert.Equal("session=one; old=x", client.Body);

                client.R(server.Url("/change"));
                client.R(server.Url("/app/page"));
                Assert.Equal("theme=dark; session=two", client.Body);
                Assert.Equal(3, client.GetCookies().Count);
            }
        }

        private static byte[] Hex(string text) => Enumerable.Range(0, text.Replace(" ", "").Length / 2).Select(i => Convert.ToByte(text.Replace(" ", "").Substring(i * 2, 2), 16)).ToArray();

        private static ObjectList Fields(params string[] lines)
        {
            var list = new ObjectList();
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':', 1);
                list.Add(new HeaderField(line.Substring(0, colon), line.Substring(colon + 2)));
            }
            return list;
        }

        [Fact]
        public void HpackEncodesTheRequestExamplesOfRfc7541()
        {
            var requests = new[]
            {
                Fields(":method: GET", ":scheme: http", ":path: /", ":authority: www.example.com"),
                Fields(":method: GET", ":scheme: http", ":path: /", ":authority: www.example.com", "cache-control: no-cache"),
                Fields(":method: GET", ":scheme: https", ":path: /index.html", ":authority: www.example.com", "custom-key: custom-value"),
            };
            var plain = new[]
            {
                "8286 8441 0f77 7777 2e65 7861 6d70 6c65 2e63 6f6d",
                "8286 84be 5808 6e6f 2d63 6163 6865",
                "8287 85bf 400a 6375 7374 6f6d 2d6b 6579 0c63 7573 746f 6d2d 7661 6c75 65",
            };
            var huffman = new[]
            {
                "8286 8441 8cf1 e3c2 e5f2 3a6b a0ab 90f4 ff",
                "8286 84be 5886 a8eb 1064 9cbf",
                "8287 85bf 4088 25a8 49e9 5ba9 7d7f 8925 a849 e95b b8e8 b4bf",
            };
            foreach (var (useHuffman, expected) in new[] { (false, plain), (true, huffman) })
            {
                var table = new HeaderTable();
                for (var i = 0; i < requests.Length; i++)
                {
                    Assert.Equal(Hex(expected[i]), HeadersFrame.EncodeHeaders(useHuffman, requests[i], table, ""));
                }
                Assert.Equal("custom-value", table.GetEntry(62).Value());
                Assert.Equal("no-cache", table.GetEntry(63).Value());
                Assert.Equal("www.example.com", table.GetEntry(64).Value());
            }
        }

        [Fact]
        public void HpackDecodesTheResponseExamplesOfRfc7541WithEviction()
        {
            var responses = new[]
            {
                new[] { ":status: 302", "cache-control: private", "date: Mon, 21 Oct 2013 20:13:21 GMT", "location: https://www.example.com" },
                new[] { ":status: 307", "cache-control: private", "date: Mon, 21 Oct 2013 20:13:21 GMT", "location: https://www.example.com" },
                new[] { ":status: 200", "cache-control: private", "date: Mon, 21 Oct 2013 20:13:22 GMT", "location: https://www.example.com", "content-encoding: gzip",
                    "set-cookie: foo=ASDJKHQKBZXOQWEOPIUAXQWEOIU; max-age=3600; version=1" },
            };
            var plain = new[]
            {
                "4803 3330 3258 0770 7269 7661 7465 611d 4d6f 6e2c 2032 3120 4f63 7420 3230 3133 2032 303a 3133 3a32 3120 474d 546e 1768 7474 7073 3a2f 2f77 7777 2e65 7861 6d70 6c65 2e63 6f6d",
                "4803 3330 37c1 c0bf",
                "88c1 611d 4d6f 6e2c 2032 3120 4f63 7420 3230 3133 2032 303a 3133 3a32 3220 474d 54c0 5a04 677a 6970 7738 666f 6f3d 4153 444a 4b48 514b 425a 584f 5157 454f 5049 5541 5851 5745 4f49 553b 206d 6178 2d61 6765 3d33 3630 303b 2076 6572 7369 6f6e 3d31",
            };
            var huffman = new[]
            {
                "4882 6402 5885 aec3 771a 4b61 96d0 7abe 9410 54d4 44a8 2005 9504 0b81 66e0 82a6 2d1b ff6e 919d 29ad 1718 63c7 8f0b 97c8 e9ae 82ae 43d3",
                "4883 640e ffc1 c0bf",
                "88c1 6196 d07a be94 1054 d444 a820 0595 040b 8166 e084 a62d 1bff c05a 839b d9ab 77ad 94e7 821d d7f2 e6c7 b335 dfdf cd5b 3960 d5af 2708 7f36 72c1 ab27 0fb5 291f 9587 3160 65c0 03ed 4ee5 b106 3d50 07",
            };
            foreach (var blocks in new[] { plain, huffman })
            {
                var connection = new Http2Connection(new ITransport(null, new object()));
                connection.SetHeaderTableSize(256);
                var stream = new StreamContext(connection);
                for (var i = 0; i < blocks.Length; i++)
                {
                    var block = Hex(blocks[i]);
                    var fields = HeadersFrame.DecodeHeaders(block, 0, block.Length, stream).Cast<HeaderField>().Select(f => f.Name() + ": " + f.Value());
                    Assert.Equal(responses[i], fields);
                }
                var table = connection.GetEncodeTable();
                Assert.Equal("set-cookie", table.GetEntry(62).Name());
                Assert.Equal("gzip", table.GetEntry(63).Value());
                Assert.Equal("Mon, 21 Oct 2013 20:13:22 GMT", table.GetEntry(64).Value());
                Assert.Throws<ArgumentOutOfRangeException>(() => table.GetEntry(65));
            }
        }
    }
}
