using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Microsoft.Win32;
using taltarex.Downloader.SCollector;
using taltarex.Downloader.SCollector.Properties;
using Xunit;

namespace taltarex.Downloader.Tests
{
    [Collection("stub")]
    public class StatisticsTests
    {
        private readonly StubServer _stub;

        static StatisticsTests()
        {
            // Registered once, in the static constructor, as registering the same channel a second
            // time throws.
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
        }

        public StatisticsTests(StubServer stub)
        {
            _stub = stub;
        }

        /// <summary>The query of each hit that a host received for one user, in order.</summary>
        private List<Dictionary<string, object>> Hits(string host, string userField, Guid user, int count)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // Only this user's hits count, as other tests send to the same host.
                var hits = _stub.Queries(host).Where(q => q.ContainsKey(userField) && (string)q[userField] == user.ToString()).ToList();
                // After 30 s it returns what it has, so the assertion shows how many came.
                if (hits.Count >= count || watch.ElapsedMilliseconds > 30000)
                {
                    return hits;
                }
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void RemoteCollectorSendsUserSessionEventAndDataToTheStatisticsHost()
        {
            var user = Guid.NewGuid();
            var collector = new RemoteStatisticsCollector(user, Resources.StatisticsHost, "Exp", ExperimentCase.case1);
            collector.CollectEvent(EventType.SessionBegin, "v=1&firstStart=True");
            collector.CollectEvent(EventType.Search, "glass river");

            Assert.True(collector.WaitForFlush(10000));
            var hits = Hits("stats.tunesite.example", "user_id", user, 2);
            Assert.Equal(new[] { "SessionBegin", "Search" }, hits.Select(h => h["event"]));
            Assert.Equal(new[] { "v=1&firstStart=True", "glass river" }, hits.Select(h => h["data"]));
            // Both events belong to one session.
            Assert.Equal(hits[0]["session_id"], hits[1]["session_id"]);
            Assert.Equal("case1", hits[0]["case"]);
            Assert.Equal("Exp", hits[0]["experiment_name"]);
        }

        [Fact]
        public void ASessionOpenedByAnotherEventBeginsWithSessionBegin()
        {
            var user = Guid.NewGuid();
            var collector = new RemoteStatisticsCollector(user, Resources.StatisticsHost, "Exp", ExperimentCase.case1);
            // Only a Search is collected, yet SessionBegin is sent before it.
            collector.CollectEvent(EventType.Search, "glass river");

            Assert.True(collector.WaitForFlush(10000));
            Assert.Equal(new[] { "SessionBegin", "Search" }, Hits("stats.tunesite.example", "user_id", user, 2).Select(h => h["event"]));
        }

        /// <summary>A statistics host that is out of reach for its first ten tries.</summary>
        private class LateStatisticsCollector : RemoteStatisticsCollector
        {
            private int _failures = 10;

            public LateStatisticsCollector(Guid user) : base(user, Resources.StatisticsHost, "Exp", ExperimentCase.case1)
            {
            }

            public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
            {
                // The counter starts at 10: the first ten calls fail without sending, and from the
                // eleventh (counter -1) they reach the host.
                return Interlocked.Decrement(ref _failures) < 0 && base.SendEvent(eventInfo);
            }
        }

        [Fact]
        public void EventsQueuedWhileTheHostWasOutOfReachGoWithTheNextEvent()
        {
            var user = Guid.NewGuid();
            var collector = new LateStatisticsCollector(user);
            collector.CollectEvent(EventType.SessionBegin, "first");
            // The first event stays queued while its tries fail during this pause.
            Thread.Sleep(6000);
            collector.CollectEvent(EventType.Search, "second");

            Assert.True(collector.WaitForFlush(10000));
            // The queued event goes first and keeps its order.
            Assert.Equal(new[] { "first", "second" }, Hits("stats.tunesite.example", "user_id", user, 2).Select(h => h["data"]));
        }

        [Fact]
        public void FailedEventStaysQueuedSoWaitForFlushTimesOut()
        {
            // The host answers without "ok" for another path, so the event is never dequeued.
            var collector = new RemoteStatisticsCollector(Guid.NewGuid(), "http://stats.tunesite.example/refused", "Exp", ExperimentCase.case1);
            collector.CollectEvent(EventType.SessionBegin);

            // An event never dequeued keeps WaitForFlush from ever succeeding, so it gives up
            // after the timeout.
            Assert.False(collector.WaitForFlush(1500));
        }

        [Fact]
        public void SplitCollectorSendsEachEventToBothServices()
        {
            var user = Guid.NewGuid();
            var collector = new SplitStatisticsCollector(user, Resources.StatisticsHost, "Exp", ExperimentCase.case0);
            collector.CollectEvent(EventType.SessionBegin, "start");

            Assert.True(collector.WaitForFlush(10000));
            Assert.Equal("start", Hits("stats.tunesite.example", "user_id", user, 1).Single()["data"]);
            // The analytics hit carries the user as cid, the event as ea, the experiment and case
            // as ec ("Exp" and "case0" give "Exp-case0") and the data as el.
            var analytics = Hits("www.google-analytics.com", "cid", user, 1).Single();
            Assert.Equal("SessionBegin", analytics["ea"]);
            Assert.Equal("Exp-case0", analytics["ec"]);
            Assert.Equal("start", analytics["el"]);
        }

        [Fact]
        public void SilentWrapperHidesADisconnectedCollectorAndThenDropsIt()
        {
            // No service listens under a fresh id, so every call on this proxy fails.
            var gone = (IStatisticsCollector)Activator.GetObject(typeof(IpcStatisticsCollector), "ipc://EService-" + Guid.NewGuid() + "/IpcStatisticsCollector");
            var wrapper = new SilentStatisticsCollectorWrapper(gone);

            wrapper.CollectEvent(EventType.Search, "x");
            // The failure does not escape the wrapper; WaitForFlush just answers false.
            Assert.False(wrapper.WaitForFlush(100));
            // The Search event is not taken as the last event.
            Assert.Equal(EventType.SessionBegin, wrapper.LastEventType);
            // Once the collector has failed, the wrapper drops its handle.
            Assert.Null(wrapper.WaitForFlushHandle);
        }

        [Fact]
        public void PingerReportsEachResourceInOrder()
        {
            var user = Guid.NewGuid();
            DiagnosticResourcePinger.DiagnoseAndReport(new RemoteStatisticsCollector(user, Resources.StatisticsHost, "Exp", ExperimentCase.case1));

            var reports = Hits("stats.tunesite.example", "user_id", user, 5)
                .Where(h => (string)h["data"] != "").Select(h => (string)h["data"]).ToList();
            Assert.Equal(4, reports.Count);
            for (int i = 0; i < 4; i++)
            {
                // Reports come in resource order, each with status 200 and numeric times.
                Assert.Matches("^i=" + i + "&rc=200&rt=\\d+&ct=\\d+$", reports[i]);
            }
        }

        [Fact]
        public void EServiceEndsWithOneOnBadArguments()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltarex.Downloader.EService.exe");
            // No arguments, a session id alone, a bad id with a number, and an id with a
            // non-number.
            foreach (var arguments in new[] { "", Guid.NewGuid().ToString(), "not-a-guid 1", Guid.NewGuid() + " pid" })
            {
                // Run through mono, as a separate process whose exit code can be read.
                using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    Assert.Equal(1, process.ExitCode);
                }
            }
        }

        [Fact]
        public void EServiceCollectorAnswersThroughItsIpcChannel()
        {
            var user = Guid.NewGuid();
            using (var key = Registry.CurrentUser.CreateSubKey(Resources.RegistryPathSystemSettings))
            {
                key.SetValue(Resources.UserIdKeyName, user.ToString());
                key.SetValue(Resources.ExperimentNameKeyName, "Exp");
                key.SetValue(Resources.ExperimentCaseKeyName, "case1");
            }
            // As the UI does: a named event for the service's signal, then the service with its
            // client's id; it runs in this process, as Mono has no cross-process event.
            var client = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var session = Guid.NewGuid();
            // Auto-reset, named after the session, which the service signals once its channel is
            // up.
            var ready = new EventWaitHandle(false, EventResetMode.AutoReset, "EService-" + session);
            var service = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "taltarex.Downloader.EService.exe"))
                .GetType("taltarex.Downloader.EService.EServiceProgram").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // A background thread, so the service's Main does not keep the test run alive.
            new Thread(() => service.Invoke(null, new object[] { new[] { session.ToString(), client.Id.ToString() } })) { IsBackground = true }.Start();
            Assert.True(ready.WaitOne(10000));

            var remote = (IStatisticsCollector)Activator.GetObject(typeof(IpcStatisticsCollector), "ipc://EService-" + session + "/IpcStatisticsCollector");
            remote.CollectEvent(EventType.SessionBegin, "over ipc");

            // The collector is reached through a remoting proxy, not loaded in this domain.
            Assert.True(RemotingServices.IsTransparentProxy(remote));
            Assert.True(remote.WaitForFlush(10000));
            Assert.Equal(EventType.SessionBegin, remote.LastEventType);
            Assert.Equal("over ipc", Hits("stats.tunesite.example", "user_id", user, 1).Single()["data"]);

            // A client that ends without SessionEnd gets one from the service.
            client.Kill();
            var hits = Hits("stats.tunesite.example", "user_id", user, 2);
            // The service's SessionEnd is the second hit for this user, marked Interrupted.
            Assert.Equal("SessionEnd:Interrupted", hits[1]["event"] + ":" + hits[1]["data"]);
        }
    }
}
