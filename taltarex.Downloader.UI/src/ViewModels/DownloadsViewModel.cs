/*
 * Mirrors the shared download manager and download state controller into bindable properties for a
 * downloads panel. Manager changes are converted (progress to percent, sizes to megabytes, rate
 * scaled by 8, time left to text) and copied only while IsEnabled is true. State controller
 * changes go through UpdateState, which derives IsWorking, IsEnabled and IsPaused. Both handlers
 * lock the same object, so a conversion and a state update never run at the same time. The Pause
 * and Cancel commands first refresh the state, then forward the request to the state controller.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using taltarex.Downloader.UI.Contexts;
using System.Windows.Input;
using Common.Commands;
using MyDownloader.Core;
using taltarex.Downloader.UI.Tools;

namespace taltarex.Downloader.UI.ViewModels
{
    public class DownloadsViewModel : UiSyncedViewModel
    {
        private double _downloadsProgress;
        private bool _isPaused;
        private bool _isEnabled;
        /// <summary>
        /// Holds whole megabytes, because the handler divides an integer byte count.
        /// </summary>
        private long _transfered;
        private double _downloadSize;
        private double _speed;
        private string _left;
        /// <summary>
        /// True while downloads are running or paused.
        /// </summary>
        private bool _isWorking;

        private readonly IDownloadManager _downloadManager;
        private readonly DownloadStateController _downloadStateController;

        public DownloadsViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }

            // Both collaborators are needed right away, because the constructor subscribes to
            // their PropertyChanged events.
            if (applicationContext.DownloadContext.DownloadManager == null)
            {
                throw new NullReferenceException("applicationContext.DownloadContext.DownloadManager");
            }

            if (applicationContext.DownloadContext.DownloadStateController == null)
            {
                throw new NullReferenceException("applicationContext.DownloadContext.DownloadManagerGlobalMediator");
            }

            // The lock object must exist before the subscriptions below, because both handlers
            // lock on it.
            _lockState = new object();

            _downloadManager = applicationContext.DownloadContext.DownloadManager;
            _downloadManager.PropertyChanged += OnDownloadManagerPropertyChanged;

            _downloadStateController = applicationContext.DownloadContext.DownloadStateController;
            _downloadStateController.PropertyChanged += OnDownloadStateControllerPropertyChanged;

            _downloadsProgress = 0;
            _isPaused = false;

            PauseDownloadsCommand = new DelegateCommand(PauseDownloadsCommandExecute, PauseDownloadsCommandCanExecute);
            CancelDownloadsCommand = new DelegateCommand(CancelDownloadsCommandExecute, CancelDownloadsCommandCanExecute);

            // Entry 0 is selected before the self-subscription on the next statement, so
            // IsSpeedLimited is not recomputed here and keeps false, which fits the unlimited
            // entry.
            CurrentSpeedLimit = SpeedLimits[0];

            PropertyChanged += OnPropertyChanged;
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentSpeedLimit")
            {
                // Compares references with the first list item: picking "2 Mbps" gives true, and
                // going back to "Unlimited speed" gives false.
                IsSpeedLimited = CurrentSpeedLimit != SpeedLimits[0];
            }
        }

        public bool IsWorking
        {
            get { return _isWorking; }
            set
            {
                if (value != _isWorking)
                {
                    _isWorking = value;
                    NotifyPropertyChanged("IsWorking");
                }
            }
        }

        public string Left
        {
            get { return _left; }
            set
            {
                if (_left == value)
                {
                    return;
                }
                _left = value;
                NotifyPropertyChanged("Left");
            }
        }

        /// <summary>
        /// A percentage from 0 to 100, reset to 0 when UpdateState finds nothing downloading or
        /// paused.
        /// </summary>
        public double DownloadsProgress
        {
            get
            {
                return _downloadsProgress;
            }
            private set
            {
                if (_downloadsProgress == value)
                {
                    return;
                }
                _downloadsProgress = value;
                NotifyPropertyChanged("DownloadsProgress");
            }
        }

        /// <summary>
        /// In Megabytes
        /// </summary>
        public long Transfered
        {
            get { return _transfered; }
            set
            {
                if (_transfered == value)
                {
                    return;
                }
                _transfered = value;
                NotifyPropertyChanged("Transfered");
            }
        }

        /// <summary>
        /// In Megabytes
        /// </summary>
        public double DownloadSize
        {
            get { return _downloadSize; }
            set
            {
                if (_downloadSize == value)
                {
                    return;
                }
                _downloadSize = value;
                NotifyPropertyChanged("DownloadSize");
            }
        }

        public double Speed
        {
            get { return _speed; }
            set
            {
                if (_speed == value)
                {
                    return;
                }
                _speed = value;
                NotifyPropertyChanged("Speed");
            }
        }

        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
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

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            private set
            {
                if (_isEnabled == value)
                {
                    return;
                }
                _isEnabled = value;
                NotifyPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Only display labels; nothing in this class turns a label into a rate. Entry 0 must stay
        /// the unlimited option, because IsSpeedLimited means "different from SpeedLimits[0]".
        /// </summary>
        private ObservableCollection<SpeedLimit> _speedLimits = new ObservableCollection<SpeedLimit>
        {
            new SpeedLimit { Limit = "Unlimited speed" },
            new SpeedLimit { Limit = "4 Mbps" },
            new SpeedLimit { Limit = "2 Mbps" },
            new SpeedLimit { Limit = "1 Mbps" },
            new SpeedLimit { Limit = "700 Kbps" },
            new SpeedLimit { Limit = "400 Kbps" },
            new SpeedLimit { Limit = "200 Kbps" },
            new SpeedLimit { Limit = "100 Kbps" },
            new SpeedLimit { Limit = "50 Kbps" },
        };
        public ObservableCollection<SpeedLimit> SpeedLimits
        {
            get { return _speedLimits; }
            // Replacing the collection also changes what SpeedLimits[0] refers to in the
            // IsSpeedLimited test.
            private set
            {
                if (_speedLimits == value)
                {
                    return;
                }
                _speedLimits = value;
                NotifyPropertyChanged("SpeedLimits");
            }
        }

        public SpeedLimit CurrentSpeedLimit
        {
            get
            {
                return _currentSpeedLimit;
            }
            set
            {
                // Compares SpeedLimit instances by reference, so only picking another list item
                // counts as a change.
                if (_currentSpeedLimit == value)
                {
                    return;
                }
                _currentSpeedLimit = value;
                NotifyPropertyChanged("CurrentSpeedLimit");
            }
        }
        
        public bool IsSpeedLimited
        {
            get
            {
                return _isSpeedLimited;
            }
            private set
            {
                if (_isSpeedLimited == value)
                {
                    return;
                }
                _isSpeedLimited = value;

                NotifyPropertyChanged("IsSpeedLimited");
            }
        }

        public ICommand PauseDownloadsCommand { get; private set; }
        public ICommand CancelDownloadsCommand { get; private set; }

        #region Command Executers
        private void PauseDownloadsCommandExecute()
        {
            // State is refreshed first, so IsEnabled reflects the controller right now and not
            // only its last event; while a cancel or pause is in progress the command does
            // nothing.
            UpdateState();

            if (IsEnabled)
            {
                // Works as a toggle: if paused it resumes all, otherwise it pauses all.
                if (_downloadStateController.IsPaused)
                {
                    _downloadStateController.NotifyResumeAll();
                }
                else
                {
                    _downloadStateController.NotifyPauseAll();
                }
            }
        }

        private bool PauseDownloadsCommandCanExecute()
        {
            // Always true; the real guard is the IsEnabled check inside the execute method, so the
            // button stays clickable but may do nothing.
            return true;
        }

        private void CancelDownloadsCommandExecute()
        {
            UpdateState();

            if (IsEnabled)
            {
                _downloadStateController.NotifyCancelAll();
            }
        }

        private bool CancelDownloadsCommandCanExecute()
        {
            return true;
        } 
        #endregion


        private void OnDownloadManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Monitor.Enter sets lockTaken only once the lock is held, so the finally block
            // releases only a lock that was really taken.
            var lockTaken = false;
            try
            {
                Monitor.Enter(_lockState, ref lockTaken);


                // Updates are dropped while idle, cancelling or pausing, so the shown values stay
                // at their last numbers until UpdateState resets the progress.
                if (!IsEnabled)
                {
                    return;
                }

                switch (e.PropertyName)
                {
                    case "Progress":
                        // Scaled by 100, so a Progress of 0.25 shows as 25.
                        DownloadsProgress = _downloadManager.Progress * 100;
                        break;
                    case "Transfered":
                        // Two integer divisions by 1024 truncate; for example, 5,767,168 becomes
                        // 5,632 and then 5, not 5.5.
                        Transfered = _downloadManager.Transfered / 1024 / 1024;
                        break;
                    case "TotalDownloadSize":
                        // Divided by 1024 twice to get megabytes, as the property's summary
                        // states.
                        DownloadSize = _downloadManager.TotalDownloadSize / 1024 / 1024;
                        break;
                    case "Rate":
                        // Scaled by 8 and rounded to a whole number; for example, a Rate of 125.4
                        // gives 1003.2, shown as 1003.
                        Speed = Math.Round(_downloadManager.Rate * 8, 0);
                        break;
                    case "Left":
                        // TimeSpan.MaxValue is treated as having no estimate and shows as empty
                        // text.
                        if (_downloadManager.Left != TimeSpan.MaxValue)
                        {
                            // Whole minutes include the hours. For example, 1 h 2 min 5 s shows as
                            // "62 min 5 sec".
                            Left = String.Format("{0} min {1:%s} sec", (int)_downloadManager.Left.TotalMinutes, _downloadManager.Left);
                        }
                        else
                        {
                            Left = String.Empty;
                        }
                        break;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_lockState);
                }
            }

        }

        private void OnDownloadStateControllerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            UpdateState();
        }

        private void UpdateState()
        {
            var lockTaken = false;
            try
            {
                Monitor.Enter(_lockState, ref lockTaken);

                // Paused counts as working, so the panel stays up with resume available.
                if (_downloadStateController.IsDownloading || _downloadStateController.IsPaused)
                {
                    IsWorking = true;
                    // Controls are disabled while a cancel or pause is in progress, which also
                    // makes the manager handler ignore updates.
                    IsEnabled = !_downloadStateController.IsCancellation && !_downloadStateController.IsPausing;
                    IsPaused = _downloadStateController.IsPaused;
                }
                else
                {
                    IsWorking = false;
                    IsEnabled = false;
                    IsPaused = false;
                    // Only progress is reset when idle; Transfered, DownloadSize, Speed and Left
                    // keep their last values.
                    DownloadsProgress = 0;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_lockState);
                }
            }
        }
        
        /// <summary>
        /// The single lock shared by OnDownloadManagerPropertyChanged and UpdateState.
        /// </summary>
        private object _lockState;
        private SpeedLimit _currentSpeedLimit;
        private bool _isSpeedLimited;

        /// <summary>
        /// A label-only entry of the speed-limit list; it is compared by reference.
        /// </summary>
        public class SpeedLimit
        {
            public string Limit { get; set; }
        }
    }
}
