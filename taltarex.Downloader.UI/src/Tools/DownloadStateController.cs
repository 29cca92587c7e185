/*
 * Keeps running counts of transfers per state and turns them into the flags the UI binds to.
 * RegisterDownloadState is the only place the counts change: it updates them under a lock from
 * each reported transition, then recomputes IsDownloading, IsPaused, IsPausing and IsCancellation.
 * NotifyPauseAll, NotifyResumeAll and NotifyCancelAll read those flags, may set IsPausing or
 * IsCancellation, and raise PauseAll, ResumeAll or CancelAll. Those pending flags are cleared
 * later, when RegisterDownloadState sees the counts fall. PropertyChanged and the three request
 * events keep their handlers in private delegate fields that are swapped atomically rather than
 * under a lock.
 */
using System;
using System.ComponentModel;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Tools
{
    /// <summary>
    /// Combines the per-transfer states reported to RegisterDownloadState into counts, and from
    /// them derives the overall IsDownloading, IsPaused, IsPausing and IsCancellation flags that
    /// the UI binds to.
    /// </summary>
    public class DownloadStateController : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing delegate for PropertyChanged. It is only ever replaced whole by the
        /// compare-and-swap accessors below, and NotifyPropertyChanged reads it.
        /// </summary>
        private PropertyChangedEventHandler _propertyChangedEventHandler;
        private bool _isPausing;
        private bool _isPaused;
        private bool _isDownloading;
        private bool _isCancellation;

        /// <summary>
        /// Incremented for each newState of Dowloading and decremented for each oldState of
        /// Dowloading. Only whether it is above zero feeds the flags.
        /// </summary>
        private int _downloadingCount;
        /// <summary>
        /// Same bookkeeping for Paused. It is consulted only when the downloading count is not
        /// above zero.
        /// </summary>
        private int _pausedCount;
        /// <summary>
        /// Guards both counts and the flag recomputation in RegisterDownloadState. The Notify*All
        /// methods do not take it, so their flag changes can interleave with a registration.
        /// </summary>
        private object _lockRegisterState;

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged
        {
            // The add and remove accessors use a lock-free compare-and-swap loop. If another
            // thread changes the delegate between the read and the swap, the loop retries, so no
            // concurrent subscribe or unsubscribe is lost.
            add
            {
                var handler = this._propertyChangedEventHandler;
                PropertyChangedEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (PropertyChangedEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(
                        ref this._propertyChangedEventHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                var handler = this._propertyChangedEventHandler;
                PropertyChangedEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (PropertyChangedEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(
                        ref this._propertyChangedEventHandler, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            // Called only from the flag setters, so handlers see the change on whatever thread set
            // the flag. When RegisterDownloadState is the caller, that thread still holds its
            // lock.
            this._propertyChangedEventHandler.Raise(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public DownloadStateController()
        {
            // Created once and never replaced, so every RegisterDownloadState call serialises on
            // the same monitor.
            this._lockRegisterState = new object();
        }

        #region Events

        /// <summary>
        /// Holds PauseAll subscribers. Only NotifyPauseAll raises it.
        /// </summary>
        private event GenericEventHandler _pauseAll;

        /// <summary>
        /// Uses the same retrying compare-and-swap as PropertyChanged, so concurrent subscribes and
        /// unsubscribes are not lost.
        /// </summary>
        public event GenericEventHandler PauseAll
        {
            add
            {
                var handler = this._pauseAll;
                GenericEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (GenericEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._pauseAll, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                var handler = this._pauseAll;
                GenericEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (GenericEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._pauseAll, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Holds ResumeAll subscribers. Only NotifyResumeAll raises it.
        /// </summary>
        private event GenericEventHandler _resumeAll;

        public event GenericEventHandler ResumeAll
        {
            add
            {
                var handler = this._resumeAll;
                GenericEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (GenericEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._resumeAll, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                var handler = this._resumeAll;
                GenericEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (GenericEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._resumeAll, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        /// <summary>
        /// Holds CancelAll subscribers. Only NotifyCancelAll raises it.
        /// </summary>
        private event GenericEventHandler _cancelAll;

        public event GenericEventHandler CancelAll
        {
            add
            {
                var handler = this._cancelAll;
                GenericEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (GenericEventHandler)Delegate.Combine(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._cancelAll, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
            remove
            {
                var handler = this._cancelAll;
                GenericEventHandler oldHandler;
                do
                {
                    oldHandler = handler;
                    var newHandler = (GenericEventHandler)Delegate.Remove(oldHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this._cancelAll, newHandler, oldHandler);
                } while (handler != oldHandler);
            }
        }

        #endregion

        /// <summary>
        /// Like the other three flag properties, the private setter notifies only on an actual
        /// change. Repeated recomputation in RegisterDownloadState raises nothing while a flag
        /// keeps its value.
        /// </summary>
        public bool IsPausing
        {
            get
            {
                return this._isPausing;
            }
            private set
            {
                if (this._isPausing == value)
                    return;
                this._isPausing = value;
                this.NotifyPropertyChanged("IsPausing");
            }
        }

        public bool IsPaused
        {
            get
            {
                return this._isPaused;
            }
            private set
            {
                if (this._isPaused == value)
                    return;
                this._isPaused = value;
                this.NotifyPropertyChanged("IsPaused");
            }
        }

        public bool IsDownloading
        {
            get
            {
                return this._isDownloading;
            }
            private set
            {
                if (this._isDownloading == value)
                    return;
                this._isDownloading = value;
                this.NotifyPropertyChanged("IsDownloading");
            }
        }

        public bool IsCancellation
        {
            get
            {
                return this._isCancellation;
            }
            private set
            {
                if (this._isCancellation == value)
                    return;
                this._isCancellation = value;
                this.NotifyPropertyChanged("IsCancellation");
            }
        }

        #region Methods

        /// <summary>
        /// Does nothing unless a transfer is downloading. IsPausing stays true until
        /// RegisterDownloadState finds no downloading transfers.
        /// </summary>
        public void NotifyPauseAll()
        {
            if (this.IsDownloading)
            {
                this.IsPausing = true;
                // Raised after IsPausing is set, so handlers that read the flags already see the
                // pause as pending.
                _pauseAll.Raise();
            }
        }

        /// <summary>
        /// No flag is set here. IsPaused clears once any transfer reports Downloading again.
        /// </summary>
        public void NotifyResumeAll()
        {
            // Example: with one transfer paused and none downloading, this raises ResumeAll. Once
            // that transfer reports Paused to Dowloading, RegisterDownloadState clears IsPaused.
            if (this.IsPaused)
                _resumeAll.Raise();
        }

        /// <summary>
        /// IsCancellation is cleared only when both counts drop to zero, in the final branch of
        /// RegisterDownloadState.
        /// </summary>
        public void NotifyCancelAll()
        {
            if (this.IsDownloading || this.IsPaused)
            {
                this.IsCancellation = true;
                // Raised after IsCancellation is set, so handlers already see the cancel as
                // pending.
                _cancelAll.Raise();
            }
        }

        /// <summary>
        /// Each transfer must report every transition with its true previous state, or the counts
        /// drift. Example: one transfer going Dowloading to Paused moves the downloading count from
        /// 1 to 0 and the paused count from 0 to 1, so IsPaused becomes true and IsDownloading
        /// false.
        /// </summary>
        public void RegisterDownloadState(DownloadState oldState, DownloadState newState)
        {
            lock (this._lockRegisterState)
            {
                // An unknown newState throws before any count changes. An unknown oldState throws
                // after newState has already been counted.
                switch (newState)
                {
                    // Example: a new transfer reported as Idle to Dowloading adds one here and
                    // removes nothing below, because Idle leaves both counts alone.
                    case DownloadState.Dowloading:
                        this._downloadingCount++;
                        break;
                    case DownloadState.Paused:
                        this._pausedCount++;
                        break;
                    case DownloadState.Idle:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("newState");
                }
                // The old state is subtracted after the new one is added. A same-state report such
                // as Paused to Paused therefore nets to zero and only re-derives the flags.
                switch (oldState)
                {
                    case DownloadState.Dowloading:
                        this._downloadingCount--;
                        break;
                    case DownloadState.Paused:
                        this._pausedCount--;
                        break;
                    case DownloadState.Idle:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("oldState");
                }
                // Downloading takes precedence over paused. IsPausing is left unchanged while any
                // transfer still downloads. Property notifications are raised on the calling
                // thread while the lock is held.
                if (this._downloadingCount > 0)
                {
                    // IsPausing is not touched here, so a pause requested by NotifyPauseAll stays
                    // pending while transfers are still winding down.
                    this.IsDownloading = true;
                    this.IsPaused = false;
                }
                else if (this._pausedCount > 0)
                {
                    // Reached once nothing downloads but something is paused. This is the point
                    // where a requested pause has taken effect, so the pending flag drops.
                    this.IsPausing = false;
                    this.IsPaused = true;
                    this.IsDownloading = false;
                }
                else
                {
                    // Example: after NotifyCancelAll, the last transfer reporting Dowloading to
                    // Idle brings both counts to 0. The branch then clears all four flags
                    // together.
                    this.IsPausing = false;
                    this.IsDownloading = false;
                    this.IsCancellation = false;
                    this.IsPaused = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Values a transfer reports through RegisterDownloadState. Idle changes neither count, so
        /// it marks a transfer that is not counted at all.
        /// </summary>
        public enum DownloadState
        {
            Dowloading,
            Idle,
            Paused
        }
    }
}
