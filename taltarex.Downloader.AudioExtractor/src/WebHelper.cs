using System;
using System.IO;
using System.Net;
using System.Threading;

namespace taltarex.Downloader.AudioExtractor
{
    /// <summary>
    /// Plain HTTP GETs with timeouts, retries, an optional byte range and a cancellation token.
    /// </summary>
    public static class WebHelper
    {
        public class WebContext
        {
            public WebContext()
            {
                ResponseTimeout = 30000;
                ReadWriteTimeout = 30000;
                AttemptionsCount = 1;
            }

            /// <summary>
            /// Copies every setting of another context; null gives the defaults.
            /// </summary>
            public WebContext(WebContext other) : this()
            {
                if (other == null)
                {
                    return;
                }
                ResponseTimeout = other.ResponseTimeout;
                ReadWriteTimeout = other.ReadWriteTimeout;
                AttemptionsCount = other.AttemptionsCount;
                RangeFrom = other.RangeFrom;
                RangeTo = other.RangeTo;
                UserAgent = other.UserAgent;
                Cancellation = other.Cancellation;
            }

            public int ResponseTimeout { get; set; }
            public int ReadWriteTimeout { get; set; }
            public int AttemptionsCount { get; set; }
            /// <summary>
            /// First and last byte of the range to ask for, both inclusive; without RangeFrom the
            /// whole content is asked for.
            /// </summary>
            public long? RangeFrom { get; set; }
            public long? RangeTo { get; set; }
            public string UserAgent { get; set; }
            public CancellationToken Cancellation { get; set; }
        }

        public static string GetAllWebContentAsText(string url, WebContext context)
        {
            return Attempt(context, c =>
            {
                using (WebResponse response = GetResponse(url, c, "GET"))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            });
        }

        /// <summary>
        /// Reads at most count bytes of the content (or of the context's range) into the buffer at
        /// offset and returns how many arrived.
        /// </summary>
        public static int GetWebContentAsBytes(string url, byte[] buffer, int offset, int count, WebContext context)
        {
            return Attempt(context, c =>
            {
                using (WebResponse response = GetResponse(url, c, "GET"))
                using (Stream stream = response.GetResponseStream())
                {
                    int total = 0;
                    int read;
                    while (total < count && (read = stream.Read(buffer, offset + total, count - total)) > 0)
                    {
                        total += read;
                    }
                    return total;
                }
            });
        }

        internal static WebResponse GetResponse(string url, WebContext context, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = context.ResponseTimeout;
            request.ReadWriteTimeout = context.ReadWriteTimeout;
            if (context.UserAgent != null)
            {
                request.UserAgent = context.UserAgent;
            }
            if (context.RangeFrom.HasValue)
            {
                if (context.RangeTo.HasValue)
                {
                    request.AddRange(context.RangeFrom.Value, context.RangeTo.Value);
                }
                else
                {
                    request.AddRange(context.RangeFrom.Value);
                }
            }
            // A cancelled token aborts the request that is under way.
            using (context.Cancellation.Register(request.Abort))
            {
                context.Cancellation.ThrowIfCancellationRequested();
                return request.GetResponse();
            }
        }

        /// <summary>
        /// Tries the action AttemptionsCount times and throws the last error; cancellation ends
        /// the attempts at once.
        /// </summary>
        private static T Attempt<T>(WebContext context, Func<WebContext, T> action)
        {
            context = context ?? new WebContext();
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return action(context);
                }
                catch (Exception)
                {
                    context.Cancellation.ThrowIfCancellationRequested();
                    if (attempt >= context.AttemptionsCount)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
