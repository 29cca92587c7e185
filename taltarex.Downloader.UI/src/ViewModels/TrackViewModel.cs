/*
 * Wraps one Track for display. It copies the track's name and duration into change-notifying
 * properties and builds a playback view model and a download view model for the same track. The
 * UI-synced base class gets the main dispatcher from the application context. Each setter returns
 * early when the value is unchanged, so PropertyChanged fires only on real changes.
 */
using System;
using System.Collections.Generic;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Models;

namespace taltarex.Downloader.UI.ViewModels
{
	public class TrackViewModel : UiSyncedViewModel
	{
		private string _name = string.Empty;
		private double _fileSize;
		private long _bitrate;
		private TimeSpan _duration;
		private Track _track;
		private TrackDownloadViewModel _trackDownloadViewModel;
		private TrackPlaybackViewModel _trackPlaybackViewModel;
		private IEnumerable<string> _wordsToHighlight;

		/// <summary>
		/// A null track throws ArgumentNullException.
		/// </summary>
		public TrackViewModel(IApplicationContext applicationContext, Track track)
			: base(applicationContext.GlobalContext.MainDispatcher)
		{
			if (track == null)
				throw new ArgumentNullException("track");
			if (applicationContext == null)
				throw new ArgumentNullException("applicationContext");

			this._track = track;
			this.Name = track.Name;
			this.Duration = track.Duration;
			this.TrackPlaybackViewModel = new TrackPlaybackViewModel(applicationContext, track);
			// The download view model must exist before the next line copies its FileSize. This
			// class reads the size only here and never refreshes it.
			this.TrackDownloadViewModel = new TrackDownloadViewModel(applicationContext, track);
			this.FileSize = this.TrackDownloadViewModel.FileSize;
		}

		public Track Track
		{
			get { return this._track; }
			private set
			{
				if (this._track == value)
					return;
				this._track = value;
				this.NotifyPropertyChanged("Track");
			}
		}

		public TrackDownloadViewModel TrackDownloadViewModel
		{
			get { return this._trackDownloadViewModel; }
			private set
			{
				if (this._trackDownloadViewModel == value)
					return;
				this._trackDownloadViewModel = value;
				this.NotifyPropertyChanged("TrackDownloadViewModel");
			}
		}

		public TrackPlaybackViewModel TrackPlaybackViewModel
		{
			get { return this._trackPlaybackViewModel; }
			private set
			{
				if (this._trackPlaybackViewModel == value)
					return;
				this._trackPlaybackViewModel = value;
				this.NotifyPropertyChanged("TrackPlaybackViewModel");
			}
		}

		public string Name
		{
			get { return this._name; }
			private set
			{
				if (this._name == value)
					return;
				this._name = value;
				this.NotifyPropertyChanged("Name");
			}
		}

		/// <summary>
		/// This is the only property with a public setter. A change is detected by reference, so
		/// assigning a new collection holding the same words still raises PropertyChanged.
		/// </summary>
		public IEnumerable<string> WordsToHighlight
		{
			get { return this._wordsToHighlight; }
			set
			{
				if (this._wordsToHighlight == value)
					return;
				this._wordsToHighlight = value;
				this.NotifyPropertyChanged("WordsToHighlight");
			}
		}

		public long Bitrate
		{
			get { return this._bitrate; }
			private set
			{
				if (value == this._bitrate)
					return;
				this._bitrate = value;
				this.NotifyPropertyChanged("Bitrate");
			}
		}

		public double FileSize
		{
			get { return this._fileSize; }
			private set
			{
				if (value == this._fileSize)
					return;
				this._fileSize = value;
				this.NotifyPropertyChanged("FileSize");
			}
		}

		public TimeSpan Duration
		{
			get { return this._duration; }
			private set
			{
				if (value == this._duration)
					return;
				this._duration = value;
				this.NotifyPropertyChanged("Duration");
			}
		}
	}
}
