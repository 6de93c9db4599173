using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Asn1Codec;
using Xunit;

namespace CloudMail.Tests
{
    /// <summary>The engine's own TLS client (over TcpConnection) against openssl s_server on 127.0.0.1.</summary>
    public class TlsTests
    {
        private sealed class Connection : ConnectionHandler
        {
            public readonly MemoryStream Received = new MemoryStream();
            public string CertificateSubject;
            public bool EngineTrusted;

            public Connection() : base(null, new object()) { }

            public override void ProcessIncoming(byte[] data, bool isLast) => Received.Write(data, 0, data.Length);

            public override void FireSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept)
            {
                CertificateSubject = subject;
                EngineTrusted = accept[0];
                accept[0] = true; // the certificate is made for the test
            }
        }

        private static Process Server(Openssl files, int port, string protocol)
        {
            var info = new ProcessStartInfo("openssl", $"s_server -accept 127.0.0.1:{port} -cert server.pem -key server.key -rev -quiet {protocol}")
            {
                WorkingDirectory = files.Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var server = Process.Start(info);
            for (var tries = 0; tries < 50; tries++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return server; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new InvalidOperationException("openssl s_server did not start");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Connection Connect(int port, int protocols, string trustedCa = null)
        {
            var connection = new Connection();
            if (trustedCa != null) connection.OC(trustedCa);
            connection.SetWaitCount(20);
            connection.SetRemoteHost("127.0.0.1");
            connection.gV(port);
            connection.Oi(1);
            connection.OT(true);
            connection.rw(protocols);
            connection.t(true, true);
            return connection;
        }

        [Theory]
        [InlineData("-tls1_2", 3072, "TLS1.2")]
        [InlineData("-tls1_3", 12288, "TLS1.3")]
        public void TalksToOpensslOverTls(string serverProtocol, int clientProtocols, string version)
        {
            using (var files = new Openssl().SelfSigned("server", "/CN=tls.example.com"))
            {
                var port = FreePort();
                using (var server = Server(files, port, serverProtocol))
                {
                    try
                    {
                        var connection = Connect(port, clientProtocols);
                        Assert.Equal("CN=tls.example.com", connection.CertificateSubject);
                        Assert.False(connection.EngineTrusted);
                        Assert.Equal(version, connection.V("SSLNegotiatedVersion"));
                        connection.SendBytes(Encoding.ASCII.GetBytes("hello tls world\n"), 1);
                        var watch = Stopwatch.StartNew();
                        while (connection.Received.Length < 16 && watch.ElapsedMilliseconds < 10000) connection.W();
                        Assert.Equal("dlrow slt olleh", Encoding.ASCII.GetString(connection.Received.ToArray()).Trim());
                        connection.t(false, false);
                    }
                    finally { server.Kill(); }
                }
            }
        }

        [Fact]
        public void RefusesAServerThatOnlyOffersADisabledProtocol()
        {
            using (var files = new Openssl().SelfSigned("server", "/CN=tls.example.com"))
            {
                var port = FreePort();
                using (var server = Server(files, port, "-tls1_3"))
                {
                    try
                    {
                        var error = Assert.Throws<ErrorCodeException>(() => Connect(port, 3072));
                        Assert.Equal(286, error.GetErrorCode());
                        Assert.Contains("PROTOCOL_VERSION", error.Message);
                    }
                    finally { server.Kill(); }
                }
            }
        }

        [Fact]
        public void TrustsAServerCertificateSignedByATrustedCa()
        {
            using (var files = new Openssl().SelfSigned("ca", "/CN=Test CA"))
            {
                files.Run("req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=localhost");
                File.WriteAllText(files["san.ext"], "subjectAltName=IP:127.0.0.1,DNS:localhost\n");
                files.Run("x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile san.ext -out server.pem");
                var port = FreePort();
                using (var server = Server(files, port, "-tls1_2"))
                {
                    try
                    {
                        var connection = Connect(port, 3072, File.ReadAllText(files["ca.pem"]));
                        Assert.True(connection.EngineTrusted);
                        connection.t(false, false);
                    }
                    finally { server.Kill(); }
                }
            }
        }
    }
}
