using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static OnlineSignerLocal.Tests.TestSupport;

namespace OnlineSignerLocal.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ for a test collection, each on a loopback port: the
    /// time-stamp server and the OCSP responder over the test CA's index; more on request.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private readonly List<Process> _processes = new List<Process>();

        public Uri TsaUrl { get; }
        public Uri OcspUrl { get; }

        public StandIns()
        {
            // where the test configuration (tests/App.config) names it for the services
            var tsaPort = new Uri(((NameValueCollection)ConfigurationManager.GetSection("HostConfiguration"))["Default OnlineSigner Test Root CA"]).Port;
            TsaUrl = Start("python3", $"{RepoFile("stubs/tsa/tsa-server.py")} {tsaPort}", p => p.StandardOutput.ReadLine());
            OcspUrl = StartOcsp(PkiFile("index.txt"));
        }

        /// <summary>
        /// One more OCSP responder, over the given CA index.
        /// </summary>
        public Uri StartOcsp(string index) => Start("bash", $"{RepoFile("stubs/ocsp/ocsp-responder.sh")} 0 {index}", p =>
        {
            for (string line; (line = p.StandardOutput.ReadLine()) != null;)
            {
                var m = Regex.Match(line, @"^ACCEPT .*:(\d+) ");
                if (m.Success)
                    return $"http://127.0.0.1:{m.Groups[1].Value}/";
            }
            return null;
        });

        /// <summary>
        /// The update server stand-in over a folder made by its prepare command (on a free port
        /// unless one is given).
        /// </summary>
        public Uri StartUpdateServer(string folder, int port = 0) =>
            Start("python3", $"{RepoFile("stubs/update-server/update-server.py")} serve {folder} {port}", p => p.StandardOutput.ReadLine());

        /// <summary>
        /// Starts a stand-in and reads where it listens from its output; the rest of its output is
        /// drained so it never blocks.
        /// </summary>
        private Uri Start(string file, string args, Func<Process, string> readUrl)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["ONLINESIGNER_PKI"] = Pki;
            var process = Process.Start(psi);
            _processes.Add(process);
            var url = readUrl(process) ?? throw new InvalidOperationException($"{file} {args} did not start");
            Task.Run(() => process.StandardOutput.ReadToEnd());
            Task.Run(() => process.StandardError.ReadToEnd());
            return new Uri(url);
        }

        public void Dispose()
        {
            foreach (var p in _processes)
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
            }
        }
    }

    [CollectionDefinition(Name)]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
        public const string Name = "stand-ins";
    }
}
