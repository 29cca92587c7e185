/*
 * Prepares usage statistics. On construction it reads or creates a per-user GUID and the current
 * experiment case under the current user's registry key. It then starts a helper service process
 * and connects to its collector over IPC remoting. If that returns nothing, it falls back to a
 * remote collector built with the statistics host from resources. Either collector is wrapped in a
 * SilentStatisticsCollectorWrapper, and a new case is drawn from the weighted table only when the
 * stored name or case is missing, different or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Microsoft.Win32;
using taltarex.Downloader.UI.Tools;
using taltarex.Downloader.SCollector;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;
using SCollectorResources = taltarex.Downloader.SCollector.Properties.Resources;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultStatisticsContext : IStatisticsContext
    {
        /// <summary>
        /// The registry path, value names and host come from the SCollector resources rather than
        /// from literals in this class.
        /// </summary>
        private static readonly string RegistryPathSystemSettings = SCollectorResources.RegistryPathSystemSettings;
        private static readonly string UserIdKeyName = SCollectorResources.UserIdKeyName;
        private static readonly string ExperimentNameKeyName = SCollectorResources.ExperimentNameKeyName;
        private static readonly string ExperimentCaseKeyName = SCollectorResources.ExperimentCaseKeyName;
        private static readonly string StatisticsHost = SCollectorResources.StatisticsHost;

        /// <summary>
        /// Written to the registry; when the stored name differs from this one, the name is
        /// overwritten and a new case is drawn.
        /// </summary>
        private const string CurrentExperimentName = "BuyAlbumActual";

        /// <summary>
        /// The shares are laid end to end over [0, 1). With only case1 at 1.0, every draw lands in
        /// case1.
        /// </summary>
        private Dictionary<ExperimentCase, double> _casesDistribution = new Dictionary<ExperimentCase, double>
        {
            { ExperimentCase.case1, 1.0 },
        };

        public DefaultStatisticsContext()
        {
            Guid userId;

            // OpenSubKey with write access returns null when the key does not exist, and
            // CreateSubKey then makes it, so the handle is writable either way.
            using (RegistryKey systemSettings = Registry.CurrentUser.OpenSubKey(RegistryPathSystemSettings, true)
                ?? Registry.CurrentUser.CreateSubKey(RegistryPathSystemSettings, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                var value = systemSettings.GetValue(UserIdKeyName) as string;
                // A missing or malformed id is replaced by a new GUID and marked as first start;
                // otherwise IsFirstStart keeps its default of false.
                if (string.IsNullOrEmpty(value) || !Guid.TryParse(value, out userId))
                {
                    userId = Guid.NewGuid();
                    IsFirstStart = true;
                    systemSettings.SetValue(UserIdKeyName, userId.ToString());
                }

                var experimentName = systemSettings.GetValue(ExperimentNameKeyName) as string;
                // An empty name and a different name are handled the same way: the current name is
                // written and a case is drawn.
                if (string.IsNullOrEmpty(experimentName))
                {
                    systemSettings.SetValue(ExperimentNameKeyName, CurrentExperimentName);
                    ChooseExperimentCase();
                }
                else if (experimentName != CurrentExperimentName)
                {
                    systemSettings.SetValue(ExperimentNameKeyName, CurrentExperimentName);
                    ChooseExperimentCase();
                }
                else
                {
                    // The name matches, so the stored case is reused unless it is empty or fails
                    // Enum.TryParse.
                    string experimentCaseStr = systemSettings.GetValue(ExperimentCaseKeyName) as string;
                    if (string.IsNullOrEmpty(experimentCaseStr))
                    {
                        ChooseExperimentCase();
                    }
                    else
                    {
                        ExperimentCase experimentCase;
                        if (!Enum.TryParse(experimentCaseStr, out experimentCase))
                        {
                            ChooseExperimentCase();
                        }
                        else
                        {
                            CurrentCase = experimentCase;
                        }
                    }
                }
            }
            
            // This runs after the registry block because the fallback collector needs the settled
            // userId and CurrentCase.
            Collector = StartEService();
            if (Collector == null)
            {
                var remoteCollector = new RemoteStatisticsCollector(userId, StatisticsHost, CurrentExperimentName, CurrentCase);
                Collector = new SilentStatisticsCollectorWrapper(remoteCollector);
            }
        }

        /// <summary>
        /// True only when this run had to create a new user id.
        /// </summary>
        public bool IsFirstStart { get; private set; }

        /// <summary>
        /// Draws a number in [0, 1) and walks the shares, each case owning [lower, lower + share).
        /// For example, with shares 0.3 and 0.7, a draw of 0.45 misses [0, 0.3), lower becomes 0.3,
        /// and it falls in [0.3, 1.0), selecting the second case. If the shares sum to less than 1
        /// and the draw lands past them, no case is set.
        /// </summary>
        private void ChooseExperimentCase()
        {
            var random = new Random();

            double number = random.NextDouble();
            double lower = 0.0;
            foreach (KeyValuePair<ExperimentCase, double> test in _casesDistribution)
            {
                double upper = test.Value;
                if (number >= lower && number < upper + lower)
                {
                    CurrentCase = test.Key;

                    using (RegistryKey systemSettings = Registry.CurrentUser.OpenSubKey(RegistryPathSystemSettings, true)
                           ?? Registry.CurrentUser.CreateSubKey(RegistryPathSystemSettings, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        // SetValue with an enum object stores its name as a string, such as
                        // "case1", which Enum.TryParse reads back on later starts.
                        systemSettings.SetValue(ExperimentCaseKeyName, CurrentCase);
                    }

                    return;
                }
                lower += test.Value;
            }
        }

        public IStatisticsCollector Collector { get; private set; }
        public ExperimentCase CurrentCase { get; private set; }

        /// <summary>
        /// Launches the service executable from the entry assembly's folder, passing a fresh GUID
        /// and this process id, then waits on a named event. The wait ends when that event is set,
        /// either by another holder of the name or by the Exited handler. If the process has exited
        /// by then, null is returned; otherwise a client proxy is registered at a URL built from
        /// the same GUID. Any exception also yields null, which sends the caller to the fallback
        /// collector.
        /// </summary>
        private IStatisticsCollector StartEService()
        {
            IStatisticsCollector collector;
            try
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                var exeDir = Path.GetDirectoryName(entryAssembly.Location);
                var processId = Process.GetCurrentProcess().Id;
                var path = Path.Combine(exeDir, "taltarex.Downloader.EService.exe");

                Guid seviceSideEventGuid = Guid.NewGuid();
                string seviceSideEventName = "EService-" + seviceSideEventGuid;
                // A new GUID per launch keeps the event name unique, and the same GUID is used in
                // the process arguments and the IPC URL.
                var eServiceSyncEvent = new EventWaitHandle(false, EventResetMode.AutoReset, seviceSideEventName);
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = seviceSideEventGuid + " " + processId,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (eServiceSyncEvent)
                using (Process proc = Process.Start(processStartInfo))
                {
                    EventHandler procOnExited = (sender, args) =>
                    {
                        eServiceSyncEvent.Set();
                    };
                    // EnableRaisingEvents must be true for Exited to be raised; the handler sets
                    // the event so the process ending also releases the wait below.
                    proc.EnableRaisingEvents = true;
                    proc.Exited += procOnExited;
                    eServiceSyncEvent.WaitOne();
                    proc.Exited -= procOnExited;
                    // A service that ended without signalling hosts no collector to connect to.
                    if (proc.HasExited)
                        return null;

                    var channel = new IpcClientChannel();
                    // The channel is registered for the whole app domain; after
                    // RegisterWellKnownClientType, new IpcStatisticsCollector() creates a proxy
                    // for the object at that URL instead of a local instance.
                    ChannelServices.RegisterChannel(channel);
                    RemotingConfiguration.RegisterWellKnownClientType(typeof(IpcStatisticsCollector), "ipc://EService-" + seviceSideEventGuid + "/IpcStatisticsCollector");
                    var remoteCollector = new IpcStatisticsCollector();
                    collector = new SilentStatisticsCollectorWrapper(remoteCollector);
                }
            }
            catch (Exception)
            {
                collector = null;
            }
            return collector;
        }
    }
}
