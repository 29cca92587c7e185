using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// Starts stubs/server.py once for all tests and makes it this process's proxy, so the
    /// program's own URLs reach it; HTTPS is trusted only for the stub's own certificate.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly Process _process;
        public readonly int Port;

        public StubServer()
        {
            // The program keeps its downloads history in the user's application data: the tests
            // keep theirs apart, so that no other run's files count as downloaded.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "taltarexTests", Guid.NewGuid().ToString()));
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "server.py") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string[] line = _process.StandardOutput.ReadLine().Split(' ');
            Port = int.Parse(line[1]);
            var certificate = new X509Certificate2(line[3]);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
            // Every host is reached through this one proxy: .NET's two connections a server would
            // be shared by all of them, and a transfer held by a test would starve the others.
            ServicePointManager.DefaultConnectionLimit = 32;
            // Each statistics collector the tests build keeps a pool thread waiting for its queue,
            // where the program builds one: without room, the pool's slow growth stalls the rest.
            ThreadPool.SetMinThreads(200, 200);
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) => cert != null && cert.GetCertHashString() == certificate.Thumbprint;
        }

        /// <summary>What the stub received for a host, as its JSON list.</summary>
        public string Received(string host)
        {
            using (var client = new WebClient { Proxy = null })
            {
                return client.DownloadString("http://127.0.0.1:" + Port + "/__received?host=" + host);
            }
        }

        /// <summary>The query of each request that the stub received for a host, in order.</summary>
        public List<Dictionary<string, object>> Queries(string host)
        {
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Received(host))
                .Select(r => (Dictionary<string, object>)r["query"]).ToList();
        }

        public void Dispose()
        {
            _process.Kill();
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubServer>
    {
    }
}
