/*
 * Probes a fixed list of four web endpoints in the background and reports each result to a given
 * collector as a Diagnostics event. DiagnoseAndReport starts a task and returns at once. The task
 * walks the list in order, and for each entry CheckResource sends a GET with 10-second timeouts
 * and builds a query-style string from the status code, the time until headers arrived and the
 * time until the whole body was read. The loop prefixes the list index to that string before
 * passing it to CollectEvent, and any failure is swallowed.
 */
using System;
using System.Threading.Tasks;

namespace taltarex.Downloader.SCollector
{
    public static class DiagnosticResourcePinger
    {
        /// <summary>
        /// The position in this array is the index reported as "i", so reordering entries changes
        /// what each reported index refers to.
        /// </summary>
        static readonly string[] Resources = new string[]
        {
            "http://ws.audioscrobbler.com/2.0/?method=track.search&track=Madonna&page=1&limit=20&api_key=YOUR_LASTFM_API_KEY",
            "https://www.youtube.com/results?search_query=madonna",
            "http://api.deezer.com/2.0/search?q=madonna",
            "https://itunes.apple.com/search?entity=song&term=madonna"
        };

        /// <summary>
        /// Returns before any request is made; exceptions inside the task are caught by
        /// DiagnoseAndReportAsync, so nothing reaches the caller.
        /// </summary>
        public static void DiagnoseAndReport(IStatisticsCollector collector)
        {
            Task.Factory.StartNew(
                () =>
                {
                    DiagnoseAndReportAsync(collector);
                });
        }

        private static void DiagnoseAndReportAsync(IStatisticsCollector collector)
        {
            try
            {
                int i = 0;
                foreach (var r in Resources)
                {
                    string resourceInfo = CheckResource(r);
                    // For example, a second resource answering 200 might be reported as
                    // "i=1&rc=200&rt=120&ct=340".
                    resourceInfo = string.Format("i={0}&{1}", i.ToString(), resourceInfo);
                    collector.CollectEvent(EventType.Diagnostics, resourceInfo);
                    i++;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each field keeps "-1" until it is measured. rt is the elapsed time when the response
        /// headers arrive, and ct is the elapsed time after the body has been read, which is only
        /// measured for a 200 response. A WebException returns just "exception=" plus its status,
        /// such as "exception=Timeout". Any other exception falls through to the normal format with
        /// whatever fields were set.
        /// </summary>
        private static string CheckResource(string requestUrl)
        {
            string rc = "-1";
            string rt = "-1";
            string ct = "-1";
            try
            {
                var request = System.Net.WebRequest.Create(requestUrl) as System.Net.HttpWebRequest;
                request.Method = "GET";
                request.ReadWriteTimeout = 10000;
                request.Timeout = 10000;

                var sw = new System.Diagnostics.Stopwatch();
                sw.Reset();
                sw.Start();
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    rc = ((int)response.StatusCode).ToString();
                    rt = sw.ElapsedMilliseconds.ToString();
                    // HttpWebRequest.GetResponse throws WebException for error status codes, so
                    // most failures take the exception branch; other non-200 codes leave ct at
                    // "-1".
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            reader.ReadToEnd();
                            ct = sw.ElapsedMilliseconds.ToString();
                        }
                    }
                }
                sw.Stop();
            }
            catch (System.Net.WebException e)
            {
                return String.Format("exception={0}", e.Status);
            }
            catch (Exception)
            {
            }

            return String.Format("rc={0}&rt={1}&ct={2}", rc, rt, ct);
        }
    }
}
