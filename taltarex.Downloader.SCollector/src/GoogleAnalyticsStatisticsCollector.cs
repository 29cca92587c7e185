/*
 * Sends one queued event as a single GET to the Google Analytics collect endpoint, one event per
 * request. The user id becomes the client id, experiment name and case become the category, the
 * event type becomes the action, the session offset becomes the value and the data becomes the
 * label. SendEvent returns false on any exception or non-200 reply, so the base class queue keeps
 * the event and retries it.
 */
using System;
using System.Net;

namespace taltarex.Downloader.SCollector
{
    public class GoogleAnalyticsStatisticsCollector : StatisticsCollectorBase, IStatisticsSender
    {
        private const string SendEventRequestTemplate =
            "http://www.google-analytics.com/collect?payload_data" +
            "&v=1" +
            "&tid=UA-XXXXXXXX-X" +
            "&t=event" +
            "&cid={0}" + // userid converted to string
            "&ec={1}-{2}" + // experiment name and case as category
            "&ea={3}" + // event type as action
            "&ev={4}" + // time offset in milliseconds
            "&el={5}" + // data as label
            "";

        public GoogleAnalyticsStatisticsCollector(Guid userId, string experimentName, ExperimentCase experimentCase)
            : base(userId, experimentName, experimentCase)
        {
        }

        public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
        {
            try
            {
                // The offset is rounded to whole milliseconds with "F0", so 1234.6 ms becomes
                // "1235". Null data becomes an empty label.
                string url = string.Format(
                    SendEventRequestTemplate,
                    _userId.ToString(),
                    _experimentName,
                    _experimentCase,
                    eventInfo.Item1.ToString(), // event type
                    eventInfo.Item2.TotalMilliseconds.ToString("F0"), // session time offset
                    Uri.EscapeDataString(eventInfo.Item3 ?? "")); // event data

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 counts as success; any other status is turned into an exception so
                    // the catch reports false.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException("Web request failed. Response code: " + response.StatusCode);
                    }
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
