using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using taltarex.Downloader.PluginCommons;
using taltarex.Tools;
using mp3jamexe.WebBrowser;
using System.Text.RegularExpressions;

namespace taltarex.Downloader.ContentSearch
{
    public class VkContentSearcher : IContentSearcher
    {
        private const string ContentProviderId = "vk.com";
        private const string AccessTokenUrl = "http://keyserver.example/vk/mp3/get_key.php";

        private ITrack _track;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _mainSearchTask;

        private readonly List<IContentInfo> _versions =
            new List<IContentInfo>();

        public event GenericEventHandler<IContentSearcher, ITrack,
                IEnumerable<IContentInfo>> Completed;

        public event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;

        public event EventHandler Cancelled;

        private bool _isFinished = true;

        private Random _randomGenerator = new Random();

        private static Dictionary<string, AccessTokenEntry> AccessTokens = new Dictionary<string, AccessTokenEntry>();

        #region Class methods

        public VkContentSearcher()
        {
        }

        public void Start(ITrack track)
        {
            _track = track;
            _cancellationTokenSource = new CancellationTokenSource();
            // The same list is reused and handed to Completed, so a new Start clears results that
            // an earlier handler received.
            _versions.Clear();
            _isFinished = false;

            _mainSearchTask =
                Task.Factory.StartNew(() =>
                    {
                        SearchFileVersions(_track, _versions);
                        _isFinished = true;
                    }, _cancellationTokenSource.Token)
                    .ContinueWith(t =>
                    {
                        // Every fault, including a bad duration in the XML, is reported as one
                        // generic exception. The inner exceptions are not passed on.
                        if (t.Exception != null)
                        {
                            foreach (Exception exception in t.Exception.InnerExceptions)
                            {
                            }
                            OnErrorOccured(this, new Exception("Unexpected exception"), _track);
                        }
                        else
                        {
                            _isFinished = true;

                            // Stop raises Cancelled itself, so Completed is suppressed here after
                            // a stop. The search does not check the token, so a stop after work
                            // has begun only suppresses the event.
                            if (!_cancellationTokenSource.IsCancellationRequested)
                            {
                                OnSearchCompleted(_track, _versions);
                            }
                        }
                    });
        }

        public void Stop()
        {
            // Start must have run first, because the token source is created there.
            _cancellationTokenSource.Cancel();
            OnCancelled(this);
        }


        public bool IsSearching
        {
            // Reports false before the first Start and after the work ends.
            get { return _mainSearchTask != null && !_isFinished; }
        }

        #endregion

        #region Searching versions

        private void SearchFileVersions(ITrack track, List<IContentInfo> fileVersions)
        {
            // The MZ key source is tried first. The key server is used only when every MZ attempt
            // returns null.
            XElement doc = TryTokensFromMzServer(track) ?? TryTokensFromServer(track);

            if (doc != null)
            {
                ProcessXmlDocument(doc, track, fileVersions);
            }
        }

        private XElement TryTokensFromServer(ITrack track)
        {
            XElement doc;
            string token = GetAccessTokenFromServer();
            // With a start of 5, this makes at most 6 search requests. A null key still goes into
            // the URL and is retried like any other failure.
            int count = 5;
            while ((doc = AudioSearchRequest(track.ArtistName, track.TrackName, token)) == null)
            {
                token = GetAccessTokenFromServer();
                count--;
                if (count < 0)
                {
                    break;
                }
            }
            return doc;
        }

        private XElement TryTokensFromMzServer(ITrack track)
        {
            XElement doc;
            string token = MzKeyProvider.Instance.GetKey(false);
            // The loop breaks once the count drops below zero, so this makes at most 5 search
            // requests. The last refreshed key is fetched but never used.
            int count = 4;
            while ((doc = AudioSearchRequest(track.ArtistName, track.TrackName, token)) == null)
            {
                token = MzKeyProvider.Instance.GetKey(true);
                count--;
                if (count < 0)
                {
                    break;
                }
            }
            return doc;
        }

        private XElement TryLocalTokens(ITrack track)
        {
            XElement doc;
            int count = 5;
            TryUnclockAccessTokens();
            
            string token = GetLocalAccessToken();
            while ((doc = AudioSearchRequest(track.ArtistName, track.TrackName, token)) == null)
            {
                if (!AccessTokens[token].IsLocked)
                {
                    AccessTokens[token].IsLocked = true;
                    AccessTokens[token].LockTime = DateTime.Now;
                }
                
                token = GetLocalAccessToken();
                count--;
                if (count < 0)
                {
                    break;
                }
            }
            if (doc != null)
            {
                if (doc.ToString().Contains("<count>0</count>"))
                {
                    AccessTokens[token].CountNull = AccessTokens[token].CountNull +1;
                    if (AccessTokens[token].CountNull >= 3)
                    {
                        AccessTokens[token].IsLocked = true;
                        AccessTokens[token].LockTime = DateTime.Now;
                        
                    }

                }
                
            }
            return doc;
        }

        private static void TryUnclockAccessTokens()
        {
            foreach (AccessTokenEntry entry in AccessTokens.Values.Where(v => v.IsLocked))
            {
                
                double seconds = (DateTime.Now - entry.LockTime).TotalSeconds;
                if (seconds > 300)
                {
                    entry.CountNull = 0;
                    entry.IsLocked = false;
                }
            }
        }

        private string GetLocalAccessToken()
        { 
            string token = null;
            var unlockedEntries = AccessTokens.Where(entry => !entry.Value.IsLocked).ToList();
            if (unlockedEntries.Count != 0)
            {
                var unlockedEntry = unlockedEntries.ElementAt(_randomGenerator.Next(0, unlockedEntries.Count));
                token = unlockedEntry.Key;
            }
            else
            {
                token = AccessTokens.OrderBy(v => v.Value.LockTime).FirstOrDefault().Key;
            }

            return token;
        }

        private XElement AudioSearchRequest(string artistName, string trackName, string token)
        {
            string query = artistName + " " + trackName;
            XElement doc = null;
            // The query asks for at most ten results.
            string url = "https://api.vk.com/method/audio.search.xml?q=" + Uri.EscapeDataString(query) + "&sort=2&count=10&access_token=" + token;
            try 
	        {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:2.0.1) Gecko/20100101 Firefox/4.0.1";
                doc = XElement.Load(WebBrowser.Instance().GetPageStream(url));
                // Zero results and API errors both come back as null, so the callers' retry loops
                // fetch a new key even when the query simply has no matches.
                if (doc.ToString().Contains("<count>0</count>")
                    || doc.ToString().Contains("<error>"))
                {
                    doc = null;
                }
	        }
	        catch (Exception)
	        {
                
	        }
            
            return doc;
        }

        

        private void ProcessXmlDocument(XElement doc, ITrack track, List<IContentInfo> fileVersions)
        {
            
                var xContentList = doc.Descendants("audio").ToList();
                List<VkEntry> versions = new List<VkEntry>();
                if (xContentList.FirstOrDefault() != null)
                {
                    foreach (var xAudio in xContentList)
                    {
                        AddVersion(versions, xAudio);
                    }
                }

                var versionsFound =
                    versions.Where(v => Filter1(v)).ToList();

                // When the wanted length is zero, ranking, de-duplication and the top-three cut
                // are all skipped, and every filtered match is reported.
                if (track.Duration.TotalSeconds != 0)
                {
                    foreach (var fileVersion in versionsFound)
                    {
                        // Worked example: wanted 200 s and found 190 s gives 1 - 10/200 = 0.95.
                        // The value is not clamped, so a 450 s file against 200 s gives -0.25.
                        fileVersion.DurationNorm = 1 - (Math.Abs(fileVersion.Duration - track.Duration.TotalSeconds) / track.Duration.TotalSeconds);
                        fileVersion.TotalMetric = 1 * fileVersion.DurationNorm;
                    }
                    // OrderBy followed by Reverse gives descending order. Entries with equal
                    // metrics come out in the reverse of their document order.
                    versionsFound = versionsFound.Distinct(new VkEntryComparer()).OrderBy(x => x.TotalMetric).Reverse().Take(3).ToList();
                }
                
                foreach (var version in versionsFound)
                {
                    var size = GetContentSize(version.Url);
                    int bitrate = 0;
                    // GetMp3BitRate divides by the duration, so a zero duration would throw
                    // DivideByZeroException. In that case the bitrate stays 0.
                    if (version.Duration != 0)
                    {
                        bitrate = GetMp3BitRate(version.Duration, size);
                    }

                    
                    fileVersions.Add(new ContentInfo
                                         {
                                             Url = version.Url,
                                             Duration =
                                                 TimeSpan.FromSeconds(version.Duration),
                                             Rank = version.TotalMetric * 0.5,
                                             Size = size,
                                             Bitrate = bitrate,
                                             ProviderId = ContentProviderId,
                                             Track = _track
                                         });
                }
            
        }

        private bool Filter1(VkEntry v)
        {
            bool retValue = false;
            string artistName = WebUtility.HtmlDecode(v.ArtistName);
            string trackName = WebUtility.HtmlDecode(v.TrackName);
            // Filter1 accepts a result in three tiers. First, a case-insensitive match after HTML
            // decoding.
            if (String.Compare(artistName, _track.ArtistName, true) == 0 
                && String.Compare(trackName, _track.TrackName, true) == 0)
            {
                // An exact match skips the looser checks below.
                retValue = true;    
            }

            if (!(retValue))
                {
                    // Second, an exact, case-sensitive match after stripping non-word characters.
                    string trAr = RemoveNotWord(_track.ArtistName);
                    string trTr = RemoveNotWord(_track.TrackName);
                    string artistNameN = RemoveNotWord(artistName);
                    string trackNameN = RemoveNotWord(trackName);

                    if (trAr == artistNameN && trTr == trackNameN)
                    {
                        retValue = true;
                    }
                    // Third, a case-sensitive check that both names contain the requested text.
                    if (!(retValue) && (artistName.Contains(_track.ArtistName) & trackName.Contains(_track.TrackName)))
                    {
                        retValue = true;
                    }
                }
            return retValue;
        }
        
        private static void AddVersion(List<VkEntry> versions, XElement audioNode)
        {
            var title = audioNode.Descendants("title").FirstOrDefault();
            var artist = audioNode.Descendants("artist").FirstOrDefault();
            var duration = audioNode.Descendants("duration").FirstOrDefault();
            var url = audioNode.Descendants("url").FirstOrDefault();
            // Audio nodes without a title are dropped. A missing artist, duration or url leaves
            // that field at its default.
            if (title != null)
            {
                VkEntry vkEntry = new VkEntry();
                vkEntry.TrackName = title.Value;
                if (artist != null)
                {
                    vkEntry.ArtistName = artist.Value;
                }
                if (duration != null)
                    vkEntry.Duration = Convert.ToInt32(duration.Value);
                if (url != null)
                    vkEntry.Url = url.Value;
                versions.Add(vkEntry);
            }
        }

        private long GetContentSize(string url)
        {
            long contentLength = 0;
            WebRequest request = WebRequest.Create(url);
            request.Method = "HEAD";

            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            } 
            catch (WebException)
            {
                response = null;
            }

            if (response != null)
            {
                // A missing or unparsable Content-Length leaves the size at 0.
                long.TryParse(response.Headers.Get("Content-Length"), out contentLength);
                response.Close();
            }
            return contentLength;
        }

        #endregion
        private int GetMp3BitRate(long duration, long fileSize)
        {
            // Size in bytes times 8, divided by 1024 per second, in integer arithmetic. For
            // example, 5,000,000 bytes over 240 s gives 40,000,000 / 245,760 = 162, which snaps to
            // 160.
            int bitrate = (int)(fileSize * 8 / (1024 * duration));
            int[] multi = new[]
                              {
                                  Math.Abs(bitrate - 32),
                                  Math.Abs(bitrate - 96),
                                  Math.Abs(bitrate - 128),
                                  Math.Abs(bitrate - 160),
                                  Math.Abs(bitrate - 192),
                                  Math.Abs(bitrate - 320)
                              };
            int min = multi[0];
            int variant = 0;

            int orderNumber = 0;
            // The strict comparison keeps the earlier, lower rate on a tie. A size of 0 gives 0
            // and reports 32.
            foreach (var i in multi)
            {
                if (i < min)
                {
                    min = i;
                    variant = orderNumber;
                }
                orderNumber++;
            }

            if (variant == 0)
            {
                bitrate = 32;
            } 
            else if (variant == 1)
            {
                bitrate = 96;
            }
            else if(variant == 2 )
            {
                bitrate = 128;
            }
            else if(variant == 3 )
            {
                bitrate = 160;
            }
            else if (variant == 4)
            {
                bitrate = 192;
            }
            else if (variant == 5)
            {
                bitrate = 320;
            }
            return bitrate;
        }

        private string GetAccessTokenFromServer()
        {
            string answer = WebBrowser.Instance().GetPage(AccessTokenUrl);
            if (String.IsNullOrEmpty(answer) )
            {
                return null;
            }

            // Newlines are stripped from the key server's answer. An empty answer gives null.
            return answer.Replace("\n", "");
        }

        private static string RemoveNotWord(string artist)
        {
            // \W removes everything except letters, digits and underscores, spaces included, so
            // "AC/DC" becomes "ACDC".
            string outStr = Regex.Replace(artist, @"[\W]", "");
            return outStr;
        }

        private void OnSearchCompleted(ITrack track,
            IEnumerable<IContentInfo> result)
        {
            GenericEventHandler<IContentSearcher, ITrack,
                IEnumerable<IContentInfo>> handler = Completed;
            if (handler != null) handler(this, track, result);
        }

        private void OnCancelled(object sender)
        {
            EventHandler handler = Cancelled;
            if (handler != null) handler(sender, null);
        }

         private void OnErrorOccured(object sender, Exception exception,
            ITrack track)
        {
            GenericEventHandler<IContentSearcher, Exception, ITrack> handler =
                ErrorOccured;
            if (handler != null) handler(this, exception, track);
        }
    }
}
