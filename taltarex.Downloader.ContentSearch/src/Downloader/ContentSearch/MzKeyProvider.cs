/*
 * Keeps one shared token from a remote service in a lazily built singleton. GetKey fetches the
 * token through ValidateKey when none is cached or a refresh is requested. It then sleeps under
 * its lock so that successive returns are about 600 ms apart, which queues concurrent callers.
 */
using System;
using System.Net;
using System.Threading;
using System.Net.Cache;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace taltarex.Downloader.ContentSearch
{
	public class MzKeyProvider
		{
		private const string KeyServerUrl = @"http://muzebra.com/service/playerparams/";
		private const string ResponseParseRegex = @"""token""\s*:\s*""([a-h0-9]+)""";
      private const string AcceptHeader = @"application/json, text/javascript, */*; q=0.01";
      private const int RequestTimout = 8000;

		private string _userAgent = UserAgents.GetRandomUserAgents();

		private readonly static TimeSpan KeyTimeout = TimeSpan.FromMilliseconds(600);

		private class SingletonContainer { 
			public static MzKeyProvider _instance = new MzKeyProvider();
		}

		
		private MzKeyProvider()
			{
			}
		
		public static MzKeyProvider Instance
			{
			get { return SingletonContainer._instance; }
			}

		private object _thisLock = new object();
		private string _key;
		private DateTime _lastAccess = DateTime.MinValue;

		public string GetKey(bool revalidateKey = false)
			{
			lock (_thisLock)
				{
				// A failed request throws out of GetKey. An empty reply keeps the previous key,
				// which may still be null.
				if (string.IsNullOrEmpty(_key) || revalidateKey)
					ValidateKey();

				if (_lastAccess > DateTime.MinValue)
					{
					var currentTime = DateTime.Now;
					// This is the elapsed time minus the 600 ms gap. For example, 200 ms since the
					// last return gives -400, so the thread sleeps 400 ms. A shortfall of 100 ms
					// or less is not waited out.
					long dt = (long) (currentTime - _lastAccess - KeyTimeout).TotalMilliseconds;
					if (dt < -100)
                  Thread.Sleep((int)-dt);
					Trace.WriteLine(dt);
					}
				_lastAccess = DateTime.Now;
				return _key;
				}
			}
		private void ValidateKey()
			{
			HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create(KeyServerUrl);
			webRequest.Method = "POST";
			webRequest.UserAgent = _userAgent;
			webRequest.Accept = AcceptHeader;
			webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			webRequest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
			webRequest.ContentLength = 0;
         webRequest.KeepAlive = true;
			
         webRequest.Timeout = RequestTimout;
         webRequest.ReadWriteTimeout = RequestTimout;

			string line = string.Empty;

			using (HttpWebResponse welResponse = (HttpWebResponse) webRequest.GetResponse())
            if (welResponse.StatusCode == HttpStatusCode.OK)
               using (StreamReader reader = new StreamReader(welResponse.GetResponseStream()))
                  {
                  line =  reader.ReadToEnd();
                  }
			if (string.IsNullOrEmpty(line))
				return;

			var m = Regex.Match(line, ResponseParseRegex);
			// Without a match, the whole reply body is stored as the key.
			if (m.Success)
				line = m.Groups[1].Value;

			_key = line;
			}
		}
}
