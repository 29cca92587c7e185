/*
 * Downloads a YouTube video entry's audio into a temporary .m4a file and optionally converts it to
 * WAV, returning a LocalEntry with the file path and duration. ObtainTrack gets a fresh GUID-named
 * path from GetOutputFilePath, lets the injected extractor write the stream into it, then, when
 * conversion is enabled, encodes a WAV next to it and reads the WAV's duration from its tags.
 * Source .m4a files kept for conversion are remembered in a list so that ClearCache can delete
 * them later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using taltarex.Downloader.AudioExtractor;
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;
using Path = System.IO.Path;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class YoutubeTrackProvider : ITrackProvider, INotifyPropertyChanged, ICacheble
    {
        /// <summary>
        /// May start null or empty; GetOutputFilePath then replaces it with a folder under the
        /// current directory, and every later call reuses that folder.
        /// </summary>
        private string _tempDirectory;
        private readonly IMp4AudioExtractor _remoteMp4AudioExtractor;
        private readonly bool _convertToWav;
        private double _progress;
        /// <summary>
        /// Filled only on the conversion path of ObtainTrack and emptied by ClearCache.
        /// </summary>
        private List<string> _cachedFilesPaths; 

        public YoutubeTrackProvider(string tempDirectory, IMp4AudioExtractor remoteMp4AudioExtractor, bool convertToWav)
        {
            _tempDirectory = tempDirectory;
            _remoteMp4AudioExtractor = remoteMp4AudioExtractor;
            _convertToWav = convertToWav;
            _cachedFilesPaths = new List<string>();
        }

        public double Progress
        {
            get { return _progress; }
            private set
            {
                // Assigning the current value again raises no PropertyChanged event.
                if (_progress == value) return;
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public LocalEntry ObtainTrack(IEntry entry)
        {
            var youtubeEntry = entry as YoutubeVideoEntry;

            var outputFilePath = GetOutputFilePath();

         // FileMode.Create overwrites any existing file, and the using block closes the stream so
         // the file is complete before the encoder opens it.
         using(FileStream fileStream = new FileStream(outputFilePath, FileMode.Create))
         {
           _remoteMp4AudioExtractor.Extract(youtubeEntry.Url, fileStream);
         }

           

            // Without conversion the caller gets the .m4a path with duration -1, and the file is
            // not recorded for ClearCache.
            if (!_convertToWav) return new LocalEntry(-1, outputFilePath);

            // Only the source .m4a is recorded; the WAV path returned to the caller is not added
            // to the cache list.
            _cachedFilesPaths.Add(outputFilePath);

            var wavOutputFilePath = outputFilePath.Replace(".m4a", ".wav");
            // A failed encode makes ObtainTrack return null instead of an entry.
            if (!ConvertOutputToWav(outputFilePath, wavOutputFilePath)) return null;

            var tags = BassTags.BASS_TAG_GetFromFile(wavOutputFilePath);
            // Fractional seconds are dropped, so a duration of 215.7 becomes 215.
            var duration = (int)Math.Floor(tags.duration);
            return new LocalEntry(duration, wavOutputFilePath);

        }

        #region MyRegion

        private string GetOutputFilePath()
        {
            if (String.IsNullOrEmpty(_tempDirectory))
            {
                _tempDirectory = Path.Combine(Directory.GetCurrentDirectory(), "YoutubeTrackProviderTemp");
            }

            if (!Directory.Exists(_tempDirectory))
            {
                Directory.CreateDirectory(_tempDirectory);
            }

            // A new GUID per call keeps each download's file distinct inside the shared folder.
            var outputPath = Path.Combine(_tempDirectory, Guid.NewGuid() + ".m4a");

            return outputPath;
        }

        private bool ConvertOutputToWav(string sourceFile, string destinationPath)
        {
            var enoder = new EncoderWAV(0);
            enoder.InputFile = sourceFile;
            enoder.OutputFile = destinationPath;
            // The boolean result of the encode is what ObtainTrack checks to decide between null
            // and an entry.
            var encodeFile = BaseEncoder.EncodeFile(enoder, null, true, true, true);

            return encodeFile;
        }

        #endregion
        private bool CheckForRedirection(string url, out string redirectionUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.Found)
                {
                    redirectionUrl = response.Headers[HttpResponseHeader.Location];
                    return true;
                }
            }

            redirectionUrl = url;
            return false;
        }
        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string fieldName)
        {
            // With no subscribers the event is null, so nothing is raised.
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }
        #endregion

        public void ClearCache()
        {
            foreach(var filePath in _cachedFilesPaths)
            {
                // A file that cannot be deleted is skipped, yet the list is still cleared
                // afterwards, so its path is no longer tracked.
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                    continue;
                }

            }
            _cachedFilesPaths.Clear();
        }
    }
}
