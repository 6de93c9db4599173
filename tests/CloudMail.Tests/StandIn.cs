using System;
using System.Diagnostics;
using System.IO;

namespace CloudMail.Tests
{
    /// <summary>
    /// Starts one of the Python stand-ins of stubs/ on 127.0.0.1 over https, with a certificate made for the test,
    /// and stops it when disposed.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly Openssl Files = new Openssl();
        public readonly int Port;
        public readonly Process Process;

        /// <param name="script">the file name in stubs/, e.g. "oauth_server.py"</param>
        /// <param name="arguments">arguments after --cert and --key</param>
        public StandIn(string script, string arguments = "")
        {
            Files.SelfSigned("server", "/CN=127.0.0.1", extensions: "-addext subjectAltName=IP:127.0.0.1,DNS:localhost");
            var path = Path.Combine(Root, "stubs", script);
            var info = new ProcessStartInfo("python3", $"\"{path}\" --cert \"{Files["server.pem"]}\" --key \"{Files["server.key"]}\" {arguments}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = false, WorkingDirectory = Files.Folder
            };
            Process = Process.Start(info);
            var line = Process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
            Port = int.Parse(line.Split(' ')[1]);
        }

        public string Url(string path) => $"https://127.0.0.1:{Port}{path}";

        /// <summary>The repository's root folder, found from the test assembly's folder.</summary>
        public static string Root
        {
            get
            {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (folder != null && !Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
                return folder?.FullName ?? throw new DirectoryNotFoundException("stubs/");
            }
        }

        public void Dispose()
        {
            try { if (!Process.HasExited) Process.Kill(); } catch (InvalidOperationException) { }
            Process.Dispose();
            Files.Dispose();
        }
    }
}
