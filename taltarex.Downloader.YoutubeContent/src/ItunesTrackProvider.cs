/*
 * Downloads a track from an entry's URL into a temporary folder, converts the download to WAV with
 * the BASS encoder add-on, and reads the WAV's duration from its tags to build a LocalEntry.
 * ObtainTrack runs the steps in order: it makes sure the folder exists, fetches the file with
 * DownloadFile, converts it with ConvertOutputToWav, then reads the tags. The temp directory is
 * shared state and is filled in on first use when none was given. A Progress value with change
 * notification is exposed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class ItunesTrackProvider : ITrackProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// In milliseconds, so the request waits up to 10 seconds.
        /// </summary>
        private const int WaitingTimeout = 10000;
        private const string ITunesUserAgent = @"iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";
        
        private string _tempDirectory;
        private double _progress;

        public ItunesTrackProvider(string tempDirectory)
        {
            _tempDirectory = tempDirectory;
        }

        public double Progress
        {
            get { return _progress; }
            private set
            {
                if (_progress == value)
                {
                    return;
                }
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Each call writes to a fresh GUID-named file, so repeated calls never overwrite each
        /// other's downloads. A failed conversion returns null rather than throwing, while download
        /// errors propagate to the caller.
        /// </summary>
        public LocalEntry ObtainTrack(IEntry entry)
        {
            var itunesEntry = entry as ItunesStandardEntry;
            if (string.IsNullOrEmpty(_tempDirectory))
            {
                _tempDirectory = Path.Combine(Directory.GetCurrentDirectory(), "ItunesTrackProviderTemp");
            }
            if (!Directory.Exists(_tempDirectory))
            {
                Directory.CreateDirectory(_tempDirectory);
            }
            var tempFilename = Path.Combine(_tempDirectory, Guid.NewGuid() + ".m4a");
            DownloadFile(itunesEntry.Url, tempFilename);

            // The WAV path is the download path with its extension text swapped, e.g.
            // "...\abc.m4a" becomes "...\abc.wav" in the same folder.
            var tempFilename2 = tempFilename.Replace(".m4a", ".wav");
            if (!ConvertOutputToWav(tempFilename, tempFilename2))
            {
                return null;
            }
            var tagInfo = BassTags.BASS_TAG_GetFromFile(tempFilename2);
            // The duration is cut to whole seconds, e.g. 215.8 becomes 215.
            var duration = (int) Math.Floor(tagInfo.duration);
            var localEntry =  new LocalEntry(duration, tempFilename2);

            return localEntry;
        }

        private void DownloadFile(string url, string destinationPath)
        {
            var wc = WebRequest.Create(url) as HttpWebRequest;
            wc.Timeout = WaitingTimeout;
            wc.UserAgent = ITunesUserAgent;
            using (var response = wc.GetResponse() as HttpWebResponse)
            {
                var responseStream = response.GetResponseStream();
                using (var stream = File.Create(destinationPath))
                {
                    // Copies in 32 KB chunks until Read returns 0, which marks the end of the
                    // response stream.
                    var buffer = new byte[32*1024];
                    var bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    while (bytesRead > 0)
                    {
                        stream.Write(buffer, 0, bytesRead);
                        bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                    }
                }

            }
        }


        private bool ConvertOutputToWav(string sourceFile, string destinationPath)
        {
            var encoder = new EncoderWAV(0)
                              {
                                  InputFile = sourceFile,
                                  OutputFile = destinationPath
                              };
            // The encoder's success flag is returned unchanged; ObtainTrack treats false as no
            // track.
            var result = BaseEncoder.EncodeFile(encoder, null, true, true, true);

            return result;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string fieldName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(fieldName));
            }
        }
    }
}
