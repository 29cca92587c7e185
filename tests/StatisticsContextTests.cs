using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using taltarex.Downloader.SCollector;
using taltarex.Downloader.UI.Contexts.Default;
using Xunit;
using SCollectorResources = taltarex.Downloader.SCollector.Properties.Resources;

namespace taltarex.Downloader.Tests
{
    [Collection("stub")]
    public class StatisticsContextTests
    {
        private readonly StubServer _stub;

        public StatisticsContextTests(StubServer stub)
        {
            _stub = stub;
        }

        private static RegistryKey SystemSettings()
        {
            return Registry.CurrentUser.CreateSubKey(SCollectorResources.RegistryPathSystemSettings);
        }

        /// <summary>
        /// Runs the context in an application domain whose entry assembly is the EService, so that
        /// it finds the service beside it as it does beside the UI's exe and tries to start it.
        /// </summary>
        public class ProgramDomain : MarshalByRefObject
        {
            public static ProgramDomain Create(int proxyPort)
            {
                // The domain shares this base directory, so it loads the same assemblies.
                var domain = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                // ExecuteAssembly runs the service's Main to its end inside the domain and makes
                // the service that domain's entry assembly.
                domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltarex.Downloader.EService.exe"));
                var inside = (ProgramDomain)domain.CreateInstanceFromAndUnwrap(typeof(ProgramDomain).Assembly.Location, typeof(ProgramDomain).FullName);
                // The default proxy is per domain, so it is set inside the new domain to send its
                // requests through the stub.
                inside.UseProxy(proxyPort);
                return inside;
            }

            public void UseProxy(int port)
            {
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            }

            /// <summary>What App does at start: the context, then SessionBegin.</summary>
            public bool Start()
            {
                var context = new DefaultStatisticsContext();
                context.Collector.CollectEvent(EventType.SessionBegin, "v=1.0.0.0&firstStart=" + context.IsFirstStart);
                Assert.Equal(ExperimentCase.case1, context.CurrentCase);
                return context.IsFirstStart;
            }
        }

        [Fact]
        public void OneUserIdAcrossStartsFirstStartOnceAndSessionBeginReachesTheHost()
        {
            using (var key = SystemSettings())
            {
                // With no user id stored, the next start counts as the first.
                key.DeleteValue(SCollectorResources.UserIdKeyName, false);
            }
            var program = ProgramDomain.Create(_stub.Port);

            Assert.True(program.Start());
            // The first start stored the user id, so the second is no longer first.
            Assert.False(program.Start());

            string user;
            using (var key = SystemSettings())
            {
                user = (string)key.GetValue(SCollectorResources.UserIdKeyName);
            }
            var hits = new List<Dictionary<string, object>>();
            var watch = Stopwatch.StartNew();
            // Polls for up to 30 s until both SessionBegin hits for this user arrive.
            while (hits.Count < 2 && watch.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(100);
                hits = _stub.Queries("stats.tunesite.example").Where(q => (string)q["user_id"] == user).ToList();
            }
            Assert.Equal(new[] { "SessionBegin", "SessionBegin" }, hits.Select(h => h["event"]));
            // Each start has its own collector, so the two may arrive in either order.
            Assert.Equal(new[] { "v=1.0.0.0&firstStart=False", "v=1.0.0.0&firstStart=True" }, hits.Select(h => (string)h["data"]).OrderBy(d => d));
        }

        [Theory]
        [InlineData("BuyAlbumActual", "case0", "case0")]
        [InlineData("BuyAlbumActual", "no such case", "case1")]
        [InlineData("AnOlderExperiment", "case0", "case1")]
        public void AStoredCaseIsKeptOnlyForTheCurrentExperiment(string experiment, string storedCase, string expected)
        {
            using (var key = SystemSettings())
            {
                // Three cases: the current experiment keeps a valid case, an unknown case becomes
                // case1, and a case stored for another experiment becomes case1.
                key.SetValue(SCollectorResources.ExperimentNameKeyName, experiment);
                key.SetValue(SCollectorResources.ExperimentCaseKeyName, storedCase);
            }

            var context = new DefaultStatisticsContext();

            Assert.Equal(expected, context.CurrentCase.ToString());
            using (var key = SystemSettings())
            {
                // The stored name always becomes the current experiment, along with the case in
                // use.
                Assert.Equal("BuyAlbumActual", key.GetValue(SCollectorResources.ExperimentNameKeyName));
                Assert.Equal(expected, key.GetValue(SCollectorResources.ExperimentCaseKeyName).ToString());
            }
        }
    }
}
