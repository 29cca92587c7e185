/*
 * Routes a track request to the iTunes or YouTube provider according to the entry's runtime type.
 * It also republishes progress from the chunk downloader and from the YouTube provider as its own
 * Progress property. Both sources write the same value, so listeners see whichever one reported
 * last.
 */
using taltarex.Downloader.YoutubeContentSearcher.Entries;
using taltarex.Downloader.YoutubeContentSearcher.Fingerprints;

namespace taltarex.Downloader.YoutubeContentSearcher
{
	using System;
	using System.ComponentModel;

	using AudioExtractor;

	public class TrackProvider : ITrackProvider, INotifyPropertyChanged
	{
	    private ItunesTrackProvider _itunesTrackProvider;

        private YoutubeTrackProvider _youtubeTrackProvider;

		private double _progress;

		private IChunksDownloader _chunksDownloader;

		#region ctor

        public TrackProvider(IChunksDownloader chunksDownloader, YoutubeTrackProvider youtubeTrackProvider, ItunesTrackProvider itunesTrackProvider)
		{
		    _itunesTrackProvider = itunesTrackProvider;
			_chunksDownloader = chunksDownloader;
			_chunksDownloader.PropertyChanged += this.OnChunksDownloaderPropertyChanged;

		    _youtubeTrackProvider = youtubeTrackProvider;
		    _youtubeTrackProvider.PropertyChanged += OnYoutubeTrackProviderPropertyChanged;
		}

		private void OnChunksDownloaderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The sender is cast back to IChunksDownloader to read its value, and notifications
			// for any other property name are ignored.
			if (sender != null && e.PropertyName == "Progress")
			{
				this.Progress = (sender as IChunksDownloader).Progress;
			}
		}
		#endregion

		#region Properties

		public double Progress
		{
			get
			{
				return _progress;
			}

			// Progress is private, so only the two relay handlers change it. Writing an unchanged
			// value raises no event.
			private set
			{
				if (_progress == value)
				{
					return;
				}

				_progress = value;
				this.OnPropertyChanged("Progress");
			}
		}

		#endregion

        /// <summary>
        /// An entry that is neither ItunesStandardEntry nor YoutubeVideoEntry, including null,
        /// returns null rather than throwing.
        /// </summary>
        public LocalEntry ObtainTrack(IEntry entry)
        {
            LocalEntry result = null;
            if (entry is ItunesStandardEntry)
            {
                result = _itunesTrackProvider.ObtainTrack(entry);
            }
            else if (entry is YoutubeVideoEntry)
            {
                result = _youtubeTrackProvider.ObtainTrack(entry);
            }

            return result;
        }

		#region INotifyPropertyChanged Impl

		public event PropertyChangedEventHandler PropertyChanged;

        private void OnYoutubeTrackProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
	    {
	        if (sender != null && e.PropertyName == "Progress")
	        {
                this.Progress = (sender as YoutubeTrackProvider).Progress;
	        }
	    }
		private void OnPropertyChanged(string fieldName)
		{
			// The delegate is copied first, so a listener removed between the check and the call
			// cannot cause a null invocation.
			var handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(fieldName));
			}
		}

		#endregion
	}
}
