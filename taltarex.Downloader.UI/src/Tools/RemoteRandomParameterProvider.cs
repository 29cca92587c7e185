/*
 * Fetches a text value over HTTP from a URL built from the base address, the experiment name and
 * the parameter name, then hands it back as a string or as a random yes/no decision.
 * GetRemoteValue does the request and returns null on any failure. GetParameterValue reads the
 * text as a probability from 0 to 1 and falls back to the default when the value is missing or
 * unusable. The async variants run the same work on a task and pass the result to a callback.
 */
using System;
using System.Net;
using System.IO;

namespace taltarex.Downloader.UI.Tools
{
    public class RemoteRandomParameterProvider
    {
        Random _random;
        private string _distributionBaseUri;
        private string _experimentName;
        public RemoteRandomParameterProvider(string distributionBaseUri, string experimentName)
        {
            // Empty strings are rejected too, and both cases are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(distributionBaseUri))
            {
                throw new ArgumentNullException("distributionBaseUri");
            }
            if (string.IsNullOrEmpty(experimentName))
            {
                throw new ArgumentNullException("experimentName");
            }

            _distributionBaseUri = distributionBaseUri;
            _experimentName = experimentName;
            _random = new Random();
        }

        public bool GetParameterValue(string name, bool defaultValue)
        {
            string value = GetRemoteValue(name);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            double d;
            // Invariant culture makes "0.25" parse the same under any locale; a non-numeric value
            // or one outside 0 to 1 yields the default.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) || d > 1.0 || d < 0.0)
            {
                return defaultValue;
            }
            // NextDouble returns a value from 0 up to but not including 1. So 0 never enables, 1
            // always enables, and 0.25 enables about a quarter of calls. Each call draws again, so
            // repeated calls can differ. Random is not thread-safe, and the async calls share it.
            lock (_random)
            {
                return _random.NextDouble() < d;
            }

        }
        public void GetParameterValueAsync(string name, bool defaultValue, Action<bool> obtained)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                CallActionSafely(() =>
                {
                    obtained(GetParameterValue(name, defaultValue));
                });
            });

        }

        public string GetRemoteValue(string parameterName)
        {
            string returnValue = null;
            try
            {
                string requestUri = _distributionBaseUri.Trim(new char[] { '/', '\\' }) + "/" + _experimentName + "/" + parameterName;
                HttpWebRequest request = WebRequest.Create(requestUri) as HttpWebRequest;
                // Both the request and each read of the response stream are limited to 10 seconds.
                request.Timeout = 10000;//10 sec
                request.ReadWriteTimeout = 10000;
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        returnValue = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {

            }
            // Stays null when anything fails, including error status codes, for which GetResponse
            // throws a WebException.
            return returnValue;
        }
        public void GetRemoteValueAsync(string name, string defaultValue, Action<string> obtained)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                CallActionSafely(() =>
                {
                    // Only null is replaced by the default, so an empty response body is passed on
                    // as "".
                    obtained(GetRemoteValue(name) ?? defaultValue);
                });
            });
        }
        /// <summary>
        /// Exceptions are discarded, including any thrown by the caller's callback, so callers
        /// never see an error from the async methods.
        /// </summary>
        void CallActionSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }
    }
}
