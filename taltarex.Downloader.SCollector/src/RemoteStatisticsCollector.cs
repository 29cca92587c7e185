/*
 * Sends each event as a GET to a configurable host URL, with the user id, session id, event name,
 * offset, experiment name, case and escaped data as query parameters. Success is judged by the
 * response body, not the status code. SendEvent returns false on any failure, so the base class
 * queue keeps the event for a retry.
 */
using System;
using System.Linq;
using System.Net;

namespace taltarex.Downloader.SCollector
{
    public class RemoteStatisticsCollector : StatisticsCollectorBase, IStatisticsSender
    {
        /// <summary>
        /// {0} is the whole destination URL, and the query string is appended right after "?", so
        /// the host value must not already contain a query.
        /// </summary>
        private const string SendEventRequestTemplate =
            "{0}?" +
            "user_id={1}" + // userid Guid
            "&session_id={2}" + // session id Guid
            "&event={3}" + // event enum ToString
            "&time_offset={4}" + // time offset in milliseconds
            "&experiment_name={5}" +
            "&case={6}" +
            "&data={7}" + // Url escaped data string
            "";

        private string _destinationHost;

        public RemoteStatisticsCollector(Guid userId, string destinationHost, string experimentName, ExperimentCase experimentCase)
            : base(userId, experimentName, experimentCase)
        {
            // Stored and used verbatim as the URL prefix.
            _destinationHost = destinationHost;
        }

        public override bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo)
        {
            try
            {
                // _sessionId comes from the base class, which renews it whenever this collector
                // starts a new session. Events from one session therefore share a session_id.
                string url = string.Format(
                    SendEventRequestTemplate,
                    _destinationHost,
                    _userId.ToString(),
                    _sessionId.ToString(),
                    eventInfo.Item1.ToString(), // event type
                    eventInfo.Item2.TotalMilliseconds.ToString("F0"), // session time offset
                    _experimentName,
                    _experimentCase.ToString(),
                    Uri.EscapeDataString(eventInfo.Item3 ?? "")); // event data

                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "GET";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string responseContent = string.Empty;
                    using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        responseContent = reader.ReadToEnd();
                    }
                    // A case-insensitive substring test: any body containing "ok" anywhere, such
                    // as "OK" or "status: ok", passes. Anything else throws so the catch returns
                    // false.
                    if (!responseContent.ToLowerInvariant().Contains("ok"))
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
