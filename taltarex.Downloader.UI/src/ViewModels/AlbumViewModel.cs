/*
 * Presents one album model to the UI and drives a whole-album download on top of per-track
 * download view models. The constructor mirrors the album's fields into notifying properties,
 * wraps each model track in a TrackViewModel and subscribes to album, track and track-download
 * events. Those handlers funnel into Update, which recomputes counters, status flags and
 * CanAcceptCommands under a lock. DownloadCommand checks the free-album licence, resolves a target
 * folder, asks the info search for the rest of the album's tracks and then starts or copies each
 * track; pause, resume and cancel set a transitional flag that blocks commands until UpdateStatus
 * sees the tracks reach the matching state. Tracks marked relevant are kept ahead of the others in
 * Tracks, with RelevantTracksCount as the boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Licensing;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Tools;
using Common.Commands;
using taltarex.Downloader.UI.Search.Requests;
using System.IO;
using System.Net;
using System.Drawing;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using System.ComponentModel;
using taltarex.Downloader.SCollector;
using taltarex.Tools;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace taltarex.Downloader.UI.ViewModels
{
	/// <summary>
	/// The base is given the global context's main dispatcher; UiThreadDispatcher, passed to every
	/// Sync* call on Tracks, is a member of that base.
	/// </summary>
	public class AlbumViewModel : UiSyncedViewModel
	{
		#region Constants

		/// <summary>
		/// Placeholders in order: shared page, message text, account name; ShareTwitterExecute
		/// fills them.
		/// </summary>
		private const string _twitterUrlShare = "http://twitter.com/share?url={0}&text={1}&via={2}";
		/// <summary>
		/// Placeholders in order: site page, cover image link, link title, summary;
		/// ShareFacebookExecute passes the translated caption as the summary.
		/// </summary>
		private const string _facebookUrlShare = "http://www.facebook.com/sharer.php?s=100&p[url]={0}&p[images][0]={1}&p[title]={2}&p[summary]={3}";
		/// <summary>
		/// Used as the shared image when the album has no cover link.
		/// </summary>
		private const string _pictureNoImageForFacebook = "http://tunesite.example/img/app/ImgUnknownAlbumCover.png";
		/// <summary>
		/// Milliseconds (10 s), assigned to HttpWebRequest.Timeout when fetching the cover.
		/// </summary>
		private const int WaitingTimeout = 10000;

		#endregion

		#region Fields

		private string _artistName;
		private string _albumName;
		private int? _albumYear;
		private string _folderToSave;
		private double _totalFilesSize;

		private Album _album;
		/// <summary>
		/// Tracks that were already searching, queued or downloading when the album download began;
		/// when one of them finishes it is removed here and its result is copied into the album
		/// folder.
		/// </summary>
		private List<TrackViewModel> _tracksToCopy;
		private ObservableCollection<TrackViewModel> _trackViewModels;

		private int _downloadProgress;
		private int _downloadsCount;
		private int _downloadedCount;
		/// <summary>
		/// Recomputed by UpdateCounters as the tracks neither finished nor failed; zero together
		/// with at least one finished track makes IsDownloaded true.
		/// </summary>
		private int _totalToDownload;
		/// <summary>
		/// Pending tracks that are searching, queued, downloading or paused, counted only once a
		/// download has started or is being cancelled; drives IsDownloading.
		/// </summary>
		private int _activeDownloadsCount;
		private int _relevantTracksCount;

		private DelegateCommand _openFolderCommand;
		private IApplicationContext _applicationContext;
		private bool _isDownloading;
		private bool _isDownloaded;
		private bool _isPaused;
		/// <summary>
		/// Set when the album download begins and cleared by cancel; while set, tracks added later
		/// are started automatically and finished tracks are copied to the folder.
		/// </summary>
		private bool _isDownloadStarted;
		private bool _isTracksInfoDownloading;
		private bool _isTracksInfoDownloaded;
		/// <summary>
		/// _isPausing, _isStarting and _isCancellation are transitional flags: while any is set
		/// CanAcceptCommands is false, and UpdateStatus clears each once the tracks reach the
		/// matching state.
		/// </summary>
		private bool _isPausing;
		private bool _isAlbumDownloadExpired;
		private bool _isCancellation;
		private bool _isStarting;
		private bool _canAcceptCommands;
		/// <summary>
		/// In history mode track info counts as already complete, so FindAllTracks returns without
		/// searching.
		/// </summary>
		private bool _historyMode;
		private bool _isUnknownAlbum;
		private bool _isUnknownArtist;

		private DelegateCommand _downloadCommand;
		private DelegateCommand _pauseCommand;
		private DelegateCommand _resumeCommand;
		private DelegateCommand _cancelCommand;
		private DelegateCommand _moreTracksCommand;
		private DelegateCommand _shareTwitter;
		private DelegateCommand _shareFacebook;

		private Bitmap _albumCover;

		private TrackViewModel _selectedTrack;
		private object _updateLock;
		private IEnumerable<string> _wordsToHighlight;
		/// <summary>
		/// Built once in the constructor and sent with the DownloadAlbumStart statistics event;
		/// later name changes on the album do not alter it.
		/// </summary>
		private string _albumDataString;

		#endregion

		#region Constructors and destructor

		public AlbumViewModel(IApplicationContext context, Album album, bool historyMode = false) : base(context.GlobalContext.MainDispatcher)
		{
			if (album == null)
			{
				throw new ArgumentNullException("album");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			// FillTracks runs only after every field is set, because AddTrack reads
			// _applicationContext and WordsToHighlight and inserts into _trackViewModels.
			_updateLock = new object();
			// Starts as an empty list so every TrackViewModel created by AddTrack receives a
			// non-null highlight list.
			_wordsToHighlight = new Collection<string>();
			_album = album;
			_album.PropertyChanged += OnAlbumPropertyChanged;
			_album.Tracks.CollectionChanged += OnTracksCollectionChanged;

			AlbumName = _album.Name;
			ArtistName = _album.ArtistName;
			AlbumYear = _album.Year;
			AlbumCover = _album.Cover;
			IsUnknownAlbum = _album.IsUnknownAlbum;
			IsUnknownArtist = _album.IsUnknownArtist;

			_applicationContext = context;
			_tracksToCopy = new List<TrackViewModel>();
			_trackViewModels = new ObservableCollection<TrackViewModel>();
			_trackViewModels.CollectionChanged += OnTrackViewModelsCollectionChanged;
			context.DownloadContext.DownloadStateController.CancelAll += OnDownloadStateControllerCancelAll;

			_historyMode = historyMode;
			// History mode marks track info as already downloaded, which makes FindAllTracks skip
			// the album search.
			if (_historyMode)
			{
				IsTracksInfoDownloaded = true;
			}

			_albumDataString = string.Format("artist={0}&album={1}", _album.ArtistName, _album.Name);

			_applicationContext.PaidFeaturesContext.LicenseChecker.LicenseUpdated += OnLicenseUpdated;

			FillTracks();
			// Sets the initial expiry state; OnLicenseUpdated keeps it current afterwards.
			UpdateIsFreeDownloadExpired();
		}

		#endregion

		#region Properties

		public Album AlbumModel
		{
			get { return _album; }
		}

		public ObservableCollection<TrackViewModel> Tracks
		{
			get { return _trackViewModels; }
			private set
			{
				if (_trackViewModels == value)
				{
					return;
				}
				_trackViewModels = value;
				NotifyPropertyChanged("Tracks");
			}
		}

		public bool IsFreeDownloadExpired
		{
			get { return _isAlbumDownloadExpired; }
			set
			{
				if (_isAlbumDownloadExpired == value)
				{
					return;
				}
				_isAlbumDownloadExpired = value;
				NotifyPropertyChanged("IsFreeDownloadExpired");
			}
		}

		public TrackViewModel SelectedTrack
		{
			get { return _selectedTrack; }
			set
			{
				if (_selectedTrack == value)
				{
					return;
				}
				_selectedTrack = value;
				NotifyPropertyChanged("SelectedTrack");
			}
		}

		public Bitmap AlbumCover
		{
			get { return _albumCover; }
			private set
			{
				if (_albumCover == value)
				{
					return;
				}
				_albumCover = value;
				NotifyPropertyChanged("AlbumCover");
			}
		}

		public string ArtistName
		{
			get { return _artistName; }
			private set
			{
				if (_artistName == value)
				{
					return;
				}
				_artistName = value;
				NotifyPropertyChanged("ArtistName");
			}
		}

		public string AlbumName
		{
			get { return _albumName; }
			private set
			{
				if (_albumName == value)
				{
					return;
				}
				_albumName = value;
				NotifyPropertyChanged("AlbumName");
			}
		}

		public int? AlbumYear
		{
			get { return _albumYear; }
			private set
			{
				if (_albumYear == value)
				{
					return;
				}
				_albumYear = value;
				NotifyPropertyChanged("AlbumYear");
			}
		}

		/// <summary>
		/// The value is copied only into view models created later by AddTrack; setting it does not
		/// update tracks already in the list.
		/// </summary>
		public IEnumerable<string> WordsToHighlight
		{
			get { return _wordsToHighlight; }
			set
			{
				if (_wordsToHighlight == value)
				{
					return;
				}
				_wordsToHighlight = value;
				NotifyPropertyChanged("WordsToHighlight");
			}
		}

		/// <summary>
		/// Finished tracks plus pending ones; tracks with errors or unavailable content are left
		/// out.
		/// </summary>
		public int DownloadsCount {
			get { return _downloadsCount; }
			set
			{
				if (_downloadsCount == value)
				{
					return;
				}
				_downloadsCount = value;
				NotifyPropertyChanged("DownloadsCount");
			}
		}

		public int DownloadedCount
		{
			get { return _downloadedCount; }
			set
			{
				if (_downloadedCount == value)
				{
					return;
				}
				_downloadedCount = value;
				NotifyPropertyChanged("DownloadedCount");
			}
		}

		/// <summary>
		/// Index boundary in Tracks: items before it are relevant tracks, items from it on are the
		/// rest.
		/// </summary>
		public int RelevantTracksCount
		{
			get { return _relevantTracksCount; }
			set
			{
				if (_relevantTracksCount == value)
				{
					return;
				}
				_relevantTracksCount = value;
				NotifyPropertyChanged("RelevantTracksCount");
			}
		}

		public bool CanAcceptCommands
		{
			get { return _canAcceptCommands; }
			private set
			{
				if (_canAcceptCommands == value)
				{
					return;
				}
				_canAcceptCommands = value;
				NotifyPropertyChanged("CanAcceptCommands");
			}
		}

		public bool IsDownloaded
		{
			get { return _isDownloaded; }
			private set
			{
				if (_isDownloaded == value)
				{
					return;
				}
				_isDownloaded = value;
				NotifyPropertyChanged("IsDownloaded");
			}
		}

		public bool IsDownloading
		{
			get { return _isDownloading; }
			private set
			{
				if (_isDownloading == value)
				{
					return;
				}
				_isDownloading = value;
				NotifyPropertyChanged("IsDownloading");
			}
		}

		public bool IsPaused
		{
			get { return _isPaused; }
			private set
			{
				if (_isPaused == value)
				{
					return;
				}
				_isPaused = value;
				NotifyPropertyChanged("IsPaused");
			}
		}

		public bool IsTracksInfoDownloading
		{
			get { return _isTracksInfoDownloading; }
			private set
			{
				if (_isTracksInfoDownloading == value)
				{
					return;
				}
				_isTracksInfoDownloading = value;
				NotifyPropertyChanged("IsTracksInfoDownloading");
			}
		}

		public bool IsTracksInfoDownloaded
		{
			get { return _isTracksInfoDownloaded; }
			private set
			{
				if (_isTracksInfoDownloaded == value)
				{
					return;
				}
				_isTracksInfoDownloaded = value;
				NotifyPropertyChanged("IsTracksInfoDownloaded");
			}
		}

		public int DownloadProgress
		{
			get { return _downloadProgress; }
			private set
			{
				if (_downloadProgress == value)
				{
					return;
				}
				_downloadProgress = value;
				NotifyPropertyChanged("DownloadProgress");
			}
		}

		public double TotalFilesSize
		{
			get { return _totalFilesSize; }
			private set
			{
				if (_totalFilesSize == value)
				{
					return;
				}
				_totalFilesSize = value;
				NotifyPropertyChanged("TotalFilesSize");
			}
		}

		public bool IsUnknownAlbum
		{
			get { return _isUnknownAlbum; }
			private set
			{
				if (_isUnknownAlbum == value)
				{
					return;
				}
				_isUnknownAlbum = value;
				NotifyPropertyChanged("IsUnknownAlbum");
			}
		}

		public bool IsUnknownArtist
		{
			get { return _isUnknownArtist; }
			private set
			{
				if (_isUnknownArtist == value)
				{
					return;
				}
				_isUnknownArtist = value;
				NotifyPropertyChanged("IsUnknownArtist");
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Each command is created on first access and cached; only an action is passed, so each
		/// Execute method checks state itself and returns early when the command does not apply.
		/// </summary>
		public ICommand DownloadCommand
		{
			get { return _downloadCommand ?? (_downloadCommand = new DelegateCommand(DownloadExecute)); }
		}

		public ICommand PauseCommand
		{
			get { return _pauseCommand ?? (_pauseCommand = new DelegateCommand(PauseExecute)); }
		}

		public ICommand ResumeCommand
		{
			get { return _resumeCommand ?? (_resumeCommand = new DelegateCommand(ResumeExecute)); }
		}

		public ICommand CancelCommand
		{
			get { return _cancelCommand ?? (_cancelCommand = new DelegateCommand(CancelExecute)); }
		}

		public ICommand OpenFolderCommand
		{
			get { return _openFolderCommand ?? (_openFolderCommand = new DelegateCommand(OpenFolderExecute)); }
		}

		public ICommand MoreTracksCommand
		{
			get { return _moreTracksCommand ?? (_moreTracksCommand = new DelegateCommand(MoreTracksExecute)); }
		}

		public ICommand ShareTwitter
		{
			get { return _shareTwitter ?? (_shareTwitter = new DelegateCommand(ShareTwitterExecute)); }
		}

		public ICommand ShareFacebook
		{
			get { return _shareFacebook ?? (_shareFacebook = new DelegateCommand(ShareFacebookExecute)); }
		}

		#endregion

		#region Event handlers of model objects

		private void OnAlbumPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "Name":
					AlbumName = _album.Name;
					break;
				case "ArtistName":
					ArtistName = _album.ArtistName;
					break;
				case "Year":
					AlbumYear = _album.Year;
					break;
				case "Cover":
					AlbumCover = _album.Cover;
					break;
				case "UrlCover":
					// A cover link arriving late is fetched only while the album is downloading,
					// downloaded or paused, and only when the folder is known and holds no cover
					// yet.
					if (!IsDownloading && !IsDownloaded && !IsPaused)
					{
						return;
					}
					if (string.IsNullOrEmpty(_folderToSave))
					{
						return;
					}
					var pathToDownload = Path.Combine(_folderToSave, "cover.jpg");

					if (!File.Exists(pathToDownload))
					{
						DownloadCover(_album.UrlCover, pathToDownload);
					}
					break;
			}
		}

		/// <summary>
		/// Mirrors changes of the album's track list into Tracks.
		/// </summary>
		private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (Track track in e.NewItems)
					{
						AddTrack(track);
						System.Threading.Thread.Sleep(100);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (Track track in e.OldItems)
					{
						RemoveTrack(track);
					}
					break;
				case NotifyCollectionChangedAction.Reset:
					// Reset unhooks the handlers of every current view model, resets the relevant
					// boundary to zero and rebuilds the whole list from the album.
					foreach (var trackViewModel in Tracks.ToList())
					{
						trackViewModel.Track.PropertyChanged -= OnTrackPropertyChanged;
						trackViewModel.TrackDownloadViewModel.PropertyChanged -= OnTrackDownloadViewModelPropertyChanged;
					}
					RelevantTracksCount = 0;
					Tracks.SyncClear(UiThreadDispatcher);
					FillTracks();
					break;
			}
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Any add, remove or move in Tracks recomputes counters and status.
		/// </summary>
		private void OnTrackViewModelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			Update();
		}

		/// <summary>
		/// When a track turns relevant, its view model moves to the end of the relevant block and
		/// the boundary grows: with 2 relevant tracks, one flipping at index 5 moves to index 2 and
		/// the count becomes 3. Only the change to true is handled here.
		/// </summary>
		private void OnTrackPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName == "IsRelevant")
			{
				var track = sender as Track;
				if (track != null && track.IsRelevant)
				{
					var trackViewModel = Tracks.FirstOrDefault(item => item.Track == track);
					if (trackViewModel != null)
					{
						var indexOfItem = Tracks.IndexOf(trackViewModel);
						Tracks.SyncMove(UiThreadDispatcher, indexOfItem, RelevantTracksCount);
						RelevantTracksCount++;
					}
				}
			}
		}

		private void OnTrackDownloadViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName == "IsDownloading"  ||
			    args.PropertyName == "IsQueued" ||
			    args.PropertyName == "IsSearching" ||
			    args.PropertyName == "IsPaused" ||
			    args.PropertyName == "Progress")
			{
				Update();
			}
			else if (args.PropertyName == "IsFinished")
			{
				Update();
				var trackViewModel = _tracksToCopy.FirstOrDefault(t => t.TrackDownloadViewModel == sender);
				if (trackViewModel != null)
				{
					_tracksToCopy.Remove(trackViewModel);
					if (trackViewModel.TrackDownloadViewModel.IsFinished && _isDownloadStarted)
					{
						trackViewModel.TrackDownloadViewModel.CopyResultToFolder(_folderToSave);
					}
				}
			}
			else if (args.PropertyName == "IsContentUnavailable" ||
			         args.PropertyName == "IsFinishedWithError")
			{
				Update();
				CheckIfAllTracksFailed();
			}
		}

		/// <summary>
		/// Each of the four outcomes of the album search clears the busy flag and unhooks all four
		/// handlers; only Completed marks track info as downloaded, so after an error, dequeue or
		/// cancel, FindAllTracks can send a new request.
		/// </summary>
		private void OnAlbumSearchRequestErrorOccurred(SearchRequest searchRequest, Exception exception)
		{
			IsTracksInfoDownloading = false;
			UnsubscribeFromAlbumSearchRequest(searchRequest);
		}

		private void OnAlbumSearchRequestCompleted(SearchRequest searchRequest, bool final)
		{
			IsTracksInfoDownloading = false;
			IsTracksInfoDownloaded = true;
			UnsubscribeFromAlbumSearchRequest(searchRequest);
		}

		private void OnAlbumSearchRequestDequeued(SearchRequest searchRequest)
		{
			IsTracksInfoDownloading = false;
			UnsubscribeFromAlbumSearchRequest(searchRequest);
		}

		private void OnAlbumSearchRequestCancelled(SearchRequest searchRequest)
		{
			IsTracksInfoDownloading = false;
			UnsubscribeFromAlbumSearchRequest(searchRequest);
		}

		private void OnLicenseUpdated(object sender, EventArgs args)
		{
			UpdateIsFreeDownloadExpired();
		}

		#endregion

		#region Utilities

		/// <summary>
		/// The free period counts as expired only when there is no valid licence key and the free
		/// albums are used up.
		/// </summary>
		private void UpdateIsFreeDownloadExpired()
		{
			var licensChecker = _applicationContext.PaidFeaturesContext.LicenseChecker;
			IsFreeDownloadExpired = !licensChecker.IsLicenseKeyValid && licensChecker.IsFreeAlbumDownloadExpired;
		}
		
		/// <summary>
		/// Starts the whole-album download; returns early while commands are blocked, or when the
		/// album is already downloading or downloaded.
		/// </summary>
		private void DownloadExecute()
		{
			if (!CanAcceptCommands || IsDownloading || IsDownloaded)
			{
				return;
			}

			var licenseChecker = _applicationContext.PaidFeaturesContext.LicenseChecker;
			// Without a key and with free albums used up, the buy dialog is shown and the download
			// continues only if a valid key exists afterwards; otherwise one free album is
			// consumed.
			if (!licenseChecker.IsLicenseKeyValid && licenseChecker.IsFreeAlbumDownloadExpired) 
			{
				_applicationContext.StatisticsContext.Collector.CollectEvent(EventType.BuyAlbumShown);
				_applicationContext.PaidFeaturesContext.BuyAlbumDownloadFeature();
				if (!licenseChecker.IsLicenseKeyValid) 
				{
					return;
				}
			}
			else
			{
				licenseChecker.DecreaseFreeAlbumsCount();
			}

			_folderToSave = DownloadPathProvider.GetAlbumDownloadPath(_applicationContext, _album);
			// An empty path from the provider aborts the download before any flag is set.
			if (string.IsNullOrEmpty(_folderToSave))
			{
				return;
			}
			// The flags are set before FindAllTracks so that tracks the search adds later are
			// started by AddTrack, and _isStarting blocks commands until some track becomes
			// active.
			_isDownloadStarted = true;
			_isStarting = true;
			UpdateCanAcceptCommands();
			FindAllTracks();
			_applicationContext.StatisticsContext.Collector.CollectEvent(EventType.DownloadAlbumStart, _albumDataString);
			foreach (var trackViewModel in Tracks)
			{
				StartDownloadTrack(trackViewModel);
			}
			var pathToDownload = Path.Combine(_folderToSave, "cover.jpg");

			if (!File.Exists(pathToDownload) && !string.IsNullOrEmpty(_album.UrlCover))
			{
				DownloadCover(_album.UrlCover, pathToDownload);
			}
			// If every track already failed, the album folder is deleted again.
			CheckIfAllTracksFailed();
		}

		/// <summary>
		/// Fetches the image, decodes it and saves it re-encoded as JPEG; a link that does not
		/// yield an HttpWebRequest is skipped, and any network, decoding or file error ends the
		/// method silently.
		/// </summary>
		private void DownloadCover(string urlCover, string pathToDownload)
		{
			if (string.IsNullOrEmpty(urlCover))
			{
				return;
			}
			var uriCover = WebRequest.Create(urlCover) as HttpWebRequest;
			Image coverImage = null;
			try
			{
				if (uriCover != null)
				{
					uriCover.Timeout = WaitingTimeout;
					using (var coverResponse = uriCover.GetResponse() as HttpWebResponse)
					{
						if (coverResponse != null)
						{
							var responseStream = coverResponse.GetResponseStream();
							if (responseStream != null)
							{
								coverImage = Image.FromStream(responseStream);
								coverImage.Save(pathToDownload, System.Drawing.Imaging.ImageFormat.Jpeg);
								responseStream.Close();
							}
							coverResponse.Close();
						}
					}
				}
			}
			catch (Exception)
			{
				return;
			}
		}

		/// <summary>
		/// Pauses only tracks that are searching, queued or downloading; UpdateStatus clears
		/// _isPausing and sets IsPaused once every pending track reports paused.
		/// </summary>
		private void PauseExecute()
		{
			if (!CanAcceptCommands || IsPaused)
			{
				return;
			}
			_isPausing = true;
			UpdateCanAcceptCommands();
			foreach (var trackViewModel in Tracks)
			{
				if (trackViewModel.TrackDownloadViewModel.IsSearching ||
				    trackViewModel.TrackDownloadViewModel.IsQueued ||
				    trackViewModel.TrackDownloadViewModel.IsDownloading)
				{
					trackViewModel.TrackDownloadViewModel.PauseDownload.Execute(null);
				}
			}
		}

		/// <summary>
		/// Resumes the paused tracks; UpdateStatus clears _isStarting and IsPaused as soon as any
		/// track is active again.
		/// </summary>
		private void ResumeExecute()
		{
			if (!CanAcceptCommands || !IsPaused)
			{
				return;
			}
			_isStarting = true;
			UpdateCanAcceptCommands();
			foreach (var trackViewModel in Tracks)
			{
				if (trackViewModel.TrackDownloadViewModel.IsPaused)
				{
					trackViewModel.TrackDownloadViewModel.ResumeDownload.Execute(null);
				}
			}
		}

		/// <summary>
		/// Clearing _isDownloadStarted and _tracksToCopy before stopping means tracks that still
		/// finish are not copied and newly added tracks are not started; _isCancellation holds
		/// commands until no download is active.
		/// </summary>
		private void CancelExecute()
		{
			if (!CanAcceptCommands || !IsDownloading)
			{
				return;
			}
			_isCancellation = true;
			_isDownloadStarted = false;
			_tracksToCopy.Clear();
			UpdateCanAcceptCommands();
			foreach (var trackViewModel in Tracks)
			{
				if (!trackViewModel.TrackDownloadViewModel.IsFinished)
				{
					trackViewModel.TrackDownloadViewModel.StopDownload.Execute(null);
				}
			}
		}

		private void ShareTwitterExecute()
		{
			// The translated format's first placeholder receives the shortened album description.
			var messageFormat = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgTwitterShareText");
			var message = string.Format(messageFormat, CheckLengthMessageTwitter());
			const string url = "tunesite.example";
			const string via = "FreeTuneSite";
			Process.Start(string.Format(_twitterUrlShare, url, message, via));
		}

		/// <summary>
		/// Builds album, year, joining word and artist text limited to 65 characters. The joining
		/// word is the first whitespace-word-whitespace run found in the translated link-name
		/// format, or empty when none is found.
		/// </summary>
		private string CheckLengthMessageTwitter()
		{
			var formatText = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareLinkName");
			var regex = new Regex("\\s\\w*\\s");					
			var matchArtistName = regex.Match(formatText);
			var albumName = AlbumName;
			var nameLink = albumName + " (" + AlbumYear + ")" + matchArtistName + ArtistName;
			if (AlbumYear == null)
			{
				nameLink = albumName + matchArtistName + ArtistName;
			}
			// A text of exactly 65 characters loses the year and the last three characters of the
			// album name.
			if (nameLink.Length == 65)
			{
				return albumName.Remove(albumName.Length - 3) + matchArtistName + ArtistName;
			}
			var addYear = false;
			// When the text is too long, the year is dropped first, then the album name is cut one
			// character at a time. For example, with a 60-character album name, a 4-character
			// joining word and a 10-character artist, the 74-character text shrinks until the
			// album name is 51 characters, and the result is the first 48 characters, then "...",
			// the joining word and the artist.
			while (nameLink.Length > 65)
			{
				if (AlbumYear != null && !addYear)
				{
					nameLink = albumName + matchArtistName + ArtistName;
					addYear = true;
					if (nameLink.Length == 65)
					{
						return albumName.Remove(albumName.Length - 3) + matchArtistName + ArtistName;
					}
				}
				albumName = albumName.Remove(albumName.Length - 1);
				nameLink = albumName + matchArtistName + ArtistName;
				if (nameLink.Length == 65)
				{
					return albumName.Remove(albumName.Length - 3) + "..." + matchArtistName + ArtistName;
				}
			}
			return RemoveIncorrectCharactersUrl(nameLink);
		}

		/// <summary>
		/// Percent-escapes four characters; "%" is replaced first so the escapes added afterwards
		/// are not escaped again.
		/// </summary>
		private string RemoveIncorrectCharactersUrl(string url)
		{
			string newUrl = url.Replace("%", "%25")
								.Replace("\"", "%22")
								.Replace("\\", "%5C")
								.Replace("&", "%26");
			return newUrl;
		}

		private void ShareFacebookExecute()
		{
			var caption = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareCaption");
			var legend = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareText");
			var nameLinkFormat = (string)_applicationContext.GlobalContext.TranslationManager.Translate("msgFacebookShareLinkName");
			var culture = (string)_applicationContext.GlobalContext.TranslationManager.Translate("cultureRedirect");
			// The link-name format takes the album name, the year in parentheses (empty when
			// unknown) and the artist as placeholders 0 to 2.
			if (AlbumYear == null)
			{
				nameLinkFormat = string.Format(nameLinkFormat, AlbumName, "", ArtistName);
				nameLinkFormat = RemoveIncorrectCharactersUrl(nameLinkFormat);
			}
			else
			{
				nameLinkFormat = string.Format(nameLinkFormat, AlbumName, "(" + AlbumYear + ")", ArtistName);
				nameLinkFormat = RemoveIncorrectCharactersUrl(nameLinkFormat);
			}
			var urlCoverAlbum = _album.UrlCover;
			if (string.IsNullOrEmpty(_album.UrlCover))
			{
				urlCoverAlbum = _pictureNoImageForFacebook;
			}
			var urlSite = "http://www.tunesite.example/";
			// A non-empty culture translation adds a path segment to the shared site page.
			if (!string.IsNullOrEmpty(culture))
			{
				urlSite = string.Format("http://www.tunesite.example/{0}/", culture);
			}
			Process.Start(string.Format(_facebookUrlShare, urlSite, urlCoverAlbum, nameLinkFormat, caption));
		}

		/// <summary>
		/// Opens the album folder if a download set one; otherwise opens the folder of the first
		/// finished track, and does nothing if there is none.
		/// </summary>
		private void OpenFolderExecute()
		{
			if (!CanAcceptCommands)
			{
				return;
			}

			string folderToOpen = null;
			if (!string.IsNullOrEmpty(_folderToSave))
			{
				folderToOpen = _folderToSave;
			}
			else
			{
				var trackWithResult = Tracks.FirstOrDefault(t => t.TrackDownloadViewModel.IsFinished);
				if (trackWithResult != null)
				{
					folderToOpen = trackWithResult.TrackDownloadViewModel.GetFileFolderPathIfExist();
				}
				if (string.IsNullOrEmpty(folderToOpen))
				{
					return;
				}
			}
			// Quotes are stripped from the path and it is wrapped in quotes so that a path with
			// spaces reaches explorer as one argument.
			Process.Start("explorer.exe", "\"" + folderToOpen.Replace("\"", string.Empty) + "\"");
		}

		private void MoreTracksExecute()
		{
			_applicationContext.StatisticsContext.Collector.CollectEvent(EventType.SearchMoreTracks);
			FindAllTracks();
		}

		/// <summary>
		/// Asks the info search for the album, passing the tracks already known; does nothing once
		/// the track info has been completed.
		/// </summary>
		private void FindAllTracks()
		{
			if (IsTracksInfoDownloaded)
			{
				return;
			}
			IsTracksInfoDownloading = true;
			var tracks = Tracks.Select(t => t.Track.NativeTrack);
			var albumSearchRequest = new AlbumSearchRequest
			{
				Album = AlbumName,
				Artist = ArtistName,
				Tracks = tracks
			};
			albumSearchRequest.Cancelled += OnAlbumSearchRequestCancelled;
			albumSearchRequest.Dequeued += OnAlbumSearchRequestDequeued;
			albumSearchRequest.Completed += OnAlbumSearchRequestCompleted;
			albumSearchRequest.ErrorOccurred += OnAlbumSearchRequestErrorOccurred;
			if (_applicationContext.SearchContext.InfoSearchController != null)
			{
				_applicationContext.SearchContext.InfoSearchController.Enqueue(albumSearchRequest, false);
			}
		}

		private void UnsubscribeFromAlbumSearchRequest(SearchRequest albumSearchRequest)
		{
			albumSearchRequest.Cancelled -= OnAlbumSearchRequestCancelled;
			albumSearchRequest.Dequeued -= OnAlbumSearchRequestDequeued;
			albumSearchRequest.Completed -= OnAlbumSearchRequestCompleted;
			albumSearchRequest.ErrorOccurred -= OnAlbumSearchRequestErrorOccurred;
		}

		private void FillTracks()
		{
			foreach (var track in _album.Tracks)
			{
				AddTrack(track);
			}
		}

		/// <summary>
		/// Lowers the relevant boundary when a relevant track leaves, so the block before
		/// RelevantTracksCount stays correct.
		/// </summary>
		private void RemoveTrack(Track track)
		{
			var trackViewModel = Tracks.FirstOrDefault(t => t.Track == track);
			if (trackViewModel != null)
			{
				if (track.IsRelevant)
				{
					RelevantTracksCount--;
				}
				track.PropertyChanged -= OnTrackPropertyChanged;
				trackViewModel.TrackDownloadViewModel.PropertyChanged -= OnTrackDownloadViewModelPropertyChanged;
				Tracks.SyncRemove(UiThreadDispatcher, trackViewModel);
			}
		}

		private void AddTrack(Track track)
		{
			track.PropertyChanged += OnTrackPropertyChanged;
			var trackViewModel = new TrackViewModel(_applicationContext, track);
			trackViewModel.WordsToHighlight = WordsToHighlight;
			trackViewModel.TrackDownloadViewModel.PropertyChanged += OnTrackDownloadViewModelPropertyChanged;
			// A relevant track goes to its album-order position among the relevant tracks, and any
			// other track to its position in the full album list. With album tracks A(relevant),
			// B, C(relevant), D: C goes to index 1 and D to index 3.
			var insertionIndex = track.IsRelevant ?
				_album.Tracks.Where(t => t.IsRelevant).TakeWhile(t => t != track).Count() :
				_album.Tracks.TakeWhile(t => t != track).Count();
			Tracks.SyncInsert(UiThreadDispatcher, insertionIndex , trackViewModel);
			if (track.IsRelevant)
			{
				RelevantTracksCount++;
			}

			// Tracks found while an album download is running join it at once.
			if (_isDownloadStarted)
			{
				StartDownloadTrack(trackViewModel);
			}
		}

		private void Update()
		{
			// The lock keeps counters, status flags and CanAcceptCommands computed together when
			// Update runs from several handlers.
			lock (_updateLock)
			{
				UpdateCounters();
				UpdateStatus();
				UpdateCanAcceptCommands();
			}
		}

		private void UpdateCanAcceptCommands()
		{
			CanAcceptCommands = !_isCancellation && !_isPausing && !_isStarting;
		}

		private void UpdateStatus()
		{
			IsDownloading = _activeDownloadsCount > 0;
			// Downloaded means nothing is pending and at least one track finished: 8 finished and
			// 2 unavailable gives 0 pending, so the album counts as downloaded.
			IsDownloaded = (_totalToDownload == 0) && (DownloadedCount > 0);
			if (_isStarting)
			{
				// Starting ends when any download is active, which also ends a previous pause.
				_isStarting = !IsDownloading;
				if (IsPaused && !_isStarting)
				{
					IsPaused = false;
				}
			}
			if (_isCancellation)
			{
				_isCancellation = IsDownloading;
			}
			if (_isPausing)
			{
				Func<TrackViewModel, bool> relevantTracksPredicate = t => !t.TrackDownloadViewModel.IsContentUnavailable &&
				                                              		      !t.TrackDownloadViewModel.IsFinished &&
				                                              		      !t.TrackDownloadViewModel.IsFinishedWithError;

				// All is true on an empty sequence, so pausing also completes when no pending
				// track remains.
				if (Tracks.Where(relevantTracksPredicate).All(t => t.TrackDownloadViewModel.IsPaused))
				{
					_isPausing = false;
					IsPaused = true;
				}
			}
		}

		/// <summary>
		/// Progress is the mean over the shown tracks, with finished ones counting as 100 and idle
		/// pending ones as 0: 2 finished, one at 50 and one idle gives (200 + 50) / 4 = 62.
		/// </summary>
		private void UpdateCounters()
		{
			var totalToDisplay = 0;
			var downloaded = 0;
			double totalSize = 0;
			double overallProgress = 0;
			_totalToDownload = 0;
			_activeDownloadsCount = 0;
			foreach (var trackViewModel in Tracks)
			{
				var tdvm = trackViewModel.TrackDownloadViewModel;
				if (tdvm.IsFinished)
				{
					downloaded++;
					totalToDisplay ++;
					overallProgress += 100;
				}
				else if (!tdvm.IsFinishedWithError && !tdvm.IsContentUnavailable)
				{
					totalSize += tdvm.FileSize;
					_totalToDownload ++;
					totalToDisplay ++;
					if (_isDownloadStarted || _isCancellation)
					{
						if (tdvm.IsDownloading || tdvm.IsQueued || tdvm.IsPaused || tdvm.IsSearching)
						{
							_activeDownloadsCount ++;
							overallProgress += tdvm.Progress;
						}
					}
				}
			}

			DownloadsCount = totalToDisplay;
			DownloadedCount = downloaded;
			TotalFilesSize = totalSize;
			if (totalToDisplay > 0)
			{
				DownloadProgress = (int)(overallProgress / totalToDisplay);
			}
			else
			{
				DownloadProgress = 0;
			}
		}

		/// <summary>
		/// A track already busy is remembered for copying once it finishes, a finished track is
		/// copied now, and any other track starts downloading into the album folder.
		/// </summary>
		private void StartDownloadTrack(TrackViewModel trackViewModel)
		{
			var dvm = trackViewModel.TrackDownloadViewModel;
			if (dvm.IsDownloading || dvm.IsSearching || dvm.IsQueued)
			{
				_tracksToCopy.Add(trackViewModel);
			}
			else if (dvm.IsFinished)
			{
				dvm.CopyResultToFolder(_folderToSave);
			}
			else
			{
				dvm.StartDownload.Execute(_folderToSave);
			}

			Update();
		}

		private void CheckIfAllTracksFailed()
		{
			if (string.IsNullOrEmpty(_folderToSave) || !Directory.Exists(_folderToSave))
			{
				return;
			}
			// With no tracks, failCount and Count are both 0, so the delete is attempted too.
			var failCount = Tracks.Count(t => t.TrackDownloadViewModel.IsContentUnavailable || t.TrackDownloadViewModel.IsFinishedWithError);
			if (failCount == Tracks.Count)
			{

				// All tracks are failed
				try
				{
					// Directory.Delete without the recursive flag fails on a non-empty folder, and
					// that exception is swallowed, so only an empty folder is removed.
					Directory.Delete(_folderToSave);
				}
				catch {}
			}
		}

		/// <summary>
		/// Cancel-all from the download state controller goes through the same checks as the Cancel
		/// command, so it does nothing while commands are blocked or nothing is downloading.
		/// </summary>
		private void OnDownloadStateControllerCancelAll()
		{
			CancelExecute();
		}

		#endregion
	}
}
