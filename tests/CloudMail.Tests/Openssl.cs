using System;
using System.Diagnostics;
using System.IO;

namespace CloudMail.Tests
{
    /// <summary>Makes keys, certificates and stores for a test with the openssl command, in a folder of its own.</summary>
    public sealed class Openssl : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cloudmail-tests-" + Guid.NewGuid().ToString("N"));

        public Openssl() { Directory.CreateDirectory(Folder); }

        public string this[string name] => Path.Combine(Folder, name);

        /// <summary>Runs openssl in the folder and returns what it printed; throws when it fails.</summary>
        public string Run(params string[] args)
        {
            var info = new ProcessStartInfo("openssl", string.Join(" ", args)) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + string.Join(" ", args) + ": " + error);
                return output;
            }
        }

        /// <summary>A self-signed certificate (cert.pem) and its key (key.pem), RSA or EC P-256.</summary>
        public Openssl SelfSigned(string name, string subject, bool ec = false, string extensions = "")
        {
            var key = ec ? "-newkey ec -pkeyopt ec_paramgen_curve:P-256" : "-newkey rsa:2048";
            Run("req -x509", key, "-nodes -days 30 -keyout", name + ".key", "-out", name + ".pem", "-subj", "\"" + subject + "\"", extensions);
            return this;
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
