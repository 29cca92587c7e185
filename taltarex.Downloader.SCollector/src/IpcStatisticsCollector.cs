/*
 * Gives every instance access to one collector shared by the whole process, and derives from
 * MarshalByRefObject so it can be called across a remoting boundary. The static constructor reads
 * names from resources, opens the settings key under HKEY_CURRENT_USER, reads the user id,
 * experiment name and experiment case, and builds a SplitStatisticsCollector from them. If
 * anything fails there, the shared collector stays null. After that, every member either forwards
 * to the shared collector or returns a fixed default (null, SessionBegin, false, or nothing).
 */
using System;
using Microsoft.Win32;
using taltarex.Downloader.SCollector.Properties;
using System.Threading;

namespace taltarex.Downloader.SCollector
{
    public class IpcStatisticsCollector : MarshalByRefObject, IStatisticsCollector
    {
        private static readonly string StatisticsHost;
        private static readonly string RegistryPathSystemSettings;
        private static readonly string UserIdKeyName;
        private static readonly string ExperimentNameKeyName;
        private static readonly string ExperimentCaseKeyName;

        /// <summary>
        /// Runs once per AppDomain, before the first instance or static member is used, so registry
        /// problems surface here only as a null collector.
        /// </summary>
        static IpcStatisticsCollector()
        {
            StatisticsHost = Resources.StatisticsHost;
            RegistryPathSystemSettings = Resources.RegistryPathSystemSettings;
            UserIdKeyName = Resources.UserIdKeyName;
            ExperimentNameKeyName = Resources.ExperimentNameKeyName;
            ExperimentCaseKeyName = Resources.ExperimentCaseKeyName;

            try
            {
                // OpenSubKey returns null for a missing key. GetValue then throws
                // NullReferenceException, which lands in the catch below like the explicit
                // exceptions do.
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPathSystemSettings))
                {
                    bool isFirstStart;
                    Guid userId = GetUserId(key, out isFirstStart);
                    string experimentName = GetExperimentName(key);
                    ExperimentCase experimentCase = GetExperimentCase(key);

                    // This single static instance is shared by all IpcStatisticsCollector objects,
                    // so they all report the same session and the same queue.
                    _collector = new SplitStatisticsCollector(userId, StatisticsHost, experimentName, experimentCase);
                }
            }
            catch
            {
                // With a null collector, events are dropped silently and WaitForFlush reports
                // false.
                _collector = null;
            }
        }

        /// <summary>
        /// Holds no per-instance state; all calls go to the static _collector.
        /// </summary>
        public IpcStatisticsCollector()
            : base()
        {
        }

        private static IStatisticsCollector _collector;

        public EventWaitHandle WaitForFlushHandle
        {
            get
            {
                if (_collector == null)
                {
                    return null;
                }

                return _collector.WaitForFlushHandle;
            }
        }

        public EventType LastEventType
        {
            get
            {
                if (_collector == null)
                {
                    // SessionBegin is the fallback when no collector could be built, matching the
                    // wrapper's default.
                    return EventType.SessionBegin;
                }
                else
                {
                    return _collector.LastEventType;
                }
            }
        }

        public void CollectEvent(EventType eventType)
        {
            CollectEvent(eventType, null);
        }

        public void CollectEvent(EventType eventType, string data)
        {
            if (_collector == null)
            {
                return;
            }
            _collector.CollectEvent(eventType, data);
        }

        public bool WaitForFlush(int timeout)
        {
            if (_collector == null)
            {
                return false;
            }
            return _collector.WaitForFlush(timeout);
        }

        /// <summary>
        /// Throws when the value is missing, empty or not a Guid, for example "abc". Any of these
        /// makes the static constructor leave the collector null.
        /// </summary>
        private static Guid GetUserId(RegistryKey key, out bool isFirstStart)
        {
            isFirstStart = false;

            string str = key.GetValue(UserIdKeyName) as string;
            if (string.IsNullOrEmpty(str))
            {
                throw new Exception("Unable to open registry key " + UserIdKeyName);
            }

            Guid result;
            if (!Guid.TryParse(str, out result))
            {
                throw new Exception("Invalid value of registry key " + UserIdKeyName);
            }

            return result;
        }

        private static string GetExperimentName(RegistryKey key)
        {
            string value = key.GetValue(ExperimentNameKeyName) as string;
            if (string.IsNullOrEmpty(value))
            {
                throw new Exception("Unable to open registry key " + ExperimentNameKeyName);
            }

            return value;
        }

        /// <summary>
        /// Enum.TryParse matches names case-sensitively here, so "case1" parses and "Case1" does
        /// not. A numeric string such as "1" also parses.
        /// </summary>
        private static ExperimentCase GetExperimentCase(RegistryKey key)
        {
            string str = key.GetValue(ExperimentCaseKeyName) as string;
            if (string.IsNullOrEmpty(str))
            {
                throw new Exception("Unable to open registry key " + ExperimentCaseKeyName);
            }

            ExperimentCase result;
            if (!Enum.TryParse<ExperimentCase>(str, out result))
            {
                throw new Exception("Invalid value of registry key " + ExperimentCaseKeyName);
            }

            return result;
        }
    }
}
