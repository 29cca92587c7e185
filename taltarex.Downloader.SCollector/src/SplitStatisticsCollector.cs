/*
 * Fans each queued event out to two senders in a fixed order: a RemoteStatisticsCollector for the
 * statistics host, then a Google Analytics collector. This class owns the queue and session
 * through its base class. The two inner senders are used only through SendEvent.
 */
using System;
using System.Collections.Generic;

namespace taltarex.Downloader.SCollector
{
    public class SplitStatisticsCollector : StatisticsCollectorBase
    {
        public SplitStatisticsCollector(
            Guid userId, 
            string statisticsHost, 
            string experimentName, 
            ExperimentCase experimentCase)
            : base(userId, experimentName, experimentCase)
        {
            _collectors = new List<IStatisticsSender>();

            var remoteCollector = new RemoteStatisticsCollector(userId, statisticsHost, experimentName, experimentCase);
            var googleCollector = new GoogleAnalyticsStatisticsCollector(userId, experimentName, experimentCase);

            _collectors.Add(remoteCollector);
            _collectors.Add(googleCollector);
        }

        private IList<IStatisticsSender> _collectors;

        /// <summary>
        /// The senders' boolean results are not checked, so a false from either one doesn't change
        /// the outcome. Only an exception escaping a sender makes this return false and keeps the
        /// event queued.
        /// </summary>
        public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
        {
            try
            {
                foreach (var collector in _collectors)
                {
                    collector.SendEvent(eventInfo);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
