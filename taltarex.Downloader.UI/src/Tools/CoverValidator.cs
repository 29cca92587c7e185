/*
 * Looks up cover images in the background for albums in a search result that have none. Albums
 * reach a locked queue from the UI side when the result's album collection grows or an album's
 * Name changes. Each change signals a single worker thread, which drains the queue and asks the
 * cover provider for one album at a time, waiting on its events. Setting SearchResult stops and
 * joins the current worker before attaching to the new collection and starting a new one, so at
 * most one worker runs per validator. StopValidation, via the shared _cancelled event, ends a
 * worker both between passes and during a provider request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

using taltarex.Downloader.InfoSearch;
using taltarex.Downloader.UI.Models;
using taltarex.Tools;
using SearchResult = taltarex.Downloader.UI.Models.SearchResult;

namespace taltarex.Downloader.UI.Tools
{
    public class CoverValidator : INotifyPropertyChanged, ICoverValidator
    {
        /// <summary>
        /// Downloaded covers are fitted to this size before they are stored on the album.
        /// </summary>
        private readonly Size _coverSize = new Size(55, 55);
        private SearchResult _searchResult;
        private PluginCommons.ICoverProvider _coverProvider;
        /// <summary>
        /// Albums waiting for a cover lookup. The UI thread fills it and the worker drains it, so
        /// every access locks on the list itself.
        /// </summary>
        private List<Album> _albumsQueue;
        /// <summary>
        /// Stays set after StopValidation until StartValidation resets it, so any wait by the old
        /// worker returns at once.
        /// </summary>
        private ManualResetEvent _cancelled;
        /// <summary>
        /// Reset by the worker itself rather than automatically, so a signal sent while a pass is
        /// running still starts the next pass.
        /// </summary>
        private ManualResetEvent _released;
        /// <summary>
        /// Checked only at the top of the worker loop. The waits on _cancelled are what stop a
        /// worker that is blocked.
        /// </summary>
        private bool _isCancellation;
        private Thread _newThread;

        #region PropertyChanged

        private event PropertyChangedEventHandler _propertyChangedEventHandler;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Lock-free subscription: the combined delegate is swapped in only if the field
                // still holds the value read. Otherwise the loop retries with the value another
                // thread stored.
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
            if (this._propertyChangedEventHandler != null)
                _propertyChangedEventHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Validation starts only if a search result is given here or set later. Without one, no
        /// worker thread exists.
        /// </summary>
        public CoverValidator(PluginCommons.ICoverProvider coverProvider, SearchResult searchResult = null)
        {
            if (coverProvider == null)
                throw new ArgumentNullException("coverProvider");

            this._cancelled = new ManualResetEvent(false);
            this._released = new ManualResetEvent(false);
            this._albumsQueue = new List<Album>();

            this.CoverProvider = coverProvider;
            if (searchResult != null)
                this.SearchResult = searchResult;
        }

        public SearchResult SearchResult
        {
            get
            {
                return this._searchResult;
            }
            set
            {
                if (this._searchResult == value)
                    return;

                // Detaches the old collection and joins its worker before the field changes, so
                // the old worker never sees the new result.
                this.StopValidation();

                this._searchResult = value;

                this._searchResult.Albums.CollectionChanged +=
                    this.OnSearchResultAlbumsCollectionChanged;

                // Runs after the collection handler is attached, so albums added from now on are
                // queued for the new worker.
                this.StartValidation();

                this.NotifyPropertyChanged("SearchResult");
            }
        }
        
        public PluginCommons.ICoverProvider CoverProvider
        {
            get
            {
                return this._coverProvider;
            }
            private set
            {
                if (this._coverProvider == value)
                    return;
                this._coverProvider = value;
                this.NotifyPropertyChanged("CoverProvider");
            }
        }

        /// <summary>
        /// _cancelled must be reset before the thread starts, or the new worker's first WaitAny
        /// would return 0 and exit at once.
        /// </summary>
        public void StartValidation()
        {
            this._isCancellation = false;

            this._cancelled.Reset();

            this._newThread = new Thread(this.BeginValidationTaskHandler);
            this._newThread.Start();
        }

        public void StopValidation()
        {
            if (this._searchResult != null)
            {
                this._searchResult.Albums.CollectionChanged -=
                    this.OnSearchResultAlbumsCollectionChanged;
                lock (this._albumsQueue)
                {
                    foreach (var album in this._albumsQueue)
                    {
                        album.PropertyChanged -= this.AlbumPropertyChanged;
                    }
                }
            }
            this._isCancellation = true;

            this._cancelled.Set();

            // Blocks the caller until the worker returns. A worker inside a provider request
            // leaves within the 15 s wait, as soon as _cancelled is set.
            if (this._newThread != null && this._newThread.IsAlive)
                this._newThread.Join();
        }

        private void BeginValidationTaskHandler()
        {
            // Belongs to this worker run. The per-album handlers set it to end the wait for the
            // current request.
            var controllerExit = new ManualResetEvent(false);
            while (!this._isCancellation)
            {
                // If both events are set, WaitAny returns the lowest index, 0, so cancellation
                // wins over pending work.
                int i = WaitHandle.WaitAny(new WaitHandle[] { this._cancelled, this._released });

                // Reset before the snapshot: albums queued after this point set it again and cause
                // one more pass.
                this._released.Reset();

                if (i == 0)
                    return;

                if (i == 1)
                {
                    // Work from a snapshot, so albums queued during the loop wait for the next
                    // pass. The queue is locked, as albums are queued on the UI thread.
                    Album[] albumQueue;
                    lock (this._albumsQueue)
                    {
                        albumQueue = this._albumsQueue.ToArray();
                        this._albumsQueue.Clear();
                    }

                    foreach (var album in albumQueue)
                    {
                        GenericEventHandler<object, Bitmap> coverDownloadedHandler = null;

                        // Spaces out requests. Ten albums cost at least one second of sleep even
                        // when every lookup is instant.
                        Thread.Sleep(100);

                        // Albums that got a cover while still queued, for example when re-queued
                        // after a rename, are skipped without a request.
                        if (album.Cover != null)
                            continue;

                        #region Handlers
                        // Captures this iteration's album, so a result is written only to the
                        // album it was requested for.
                        coverDownloadedHandler = (s, image) =>
                        {
                            if (image != null)
                            {
                                album.Cover = taltarex.Models.ImageTools.FitImage(image, this._coverSize);

                                var provider = ((CoverProviderWrapper)s);
                                album.UrlCover = provider.ImageUrl;

                                Trace.WriteLine(String.Format("!!!!! Cover found: {0} - {1}",
                                    album.ArtistName, album.Name));
                            }
                            // Set even when the image is null, so a lookup with no result ends the
                            // wait at once and leaves Cover null.
                            controllerExit.Set();
                        };

                        GenericEventHandler<Exception> coverDownloadedErrorHandler = (exception) =>
                        {
                            controllerExit.Set();
                        };

                        // Only a request that a newer one replaced is cancelled, that is an earlier
                        // album's that timed out, so its notice does not end this album's wait.
                        GenericEventHandler coverDownloadedCanceledHandler = () =>
                        {
                        };
                        #endregion

                        // Subscribed before the request starts, so a provider that completes
                        // quickly cannot raise its events before anyone listens.
                        this._coverProvider.Completed += coverDownloadedHandler;
                        this._coverProvider.ErrorOccured += coverDownloadedErrorHandler;
                        this._coverProvider.Cancelled += coverDownloadedCanceledHandler;

                        this._coverProvider.GetCoverAsync(album.Name, album.ArtistName);

                        Trace.WriteLine(String.Format("????? Search cover: {0} - {1}",
                            album.ArtistName, album.Name));

                        int index = WaitHandle.WaitAny(
                            new WaitHandle[] { this._cancelled, controllerExit },
                            15000);

                        // Unsubscribed whatever the outcome, so a late reply for this album no
                        // longer reaches its handlers.
                        this._coverProvider.Completed -= coverDownloadedHandler;
                        this._coverProvider.ErrorOccured -= coverDownloadedErrorHandler;
                        this._coverProvider.Cancelled -= coverDownloadedCanceledHandler;

                        if (index == 0)
                            return;

                        // Clears the signal so the next album's wait starts unsignalled.
                        if (index == 1)
                            controllerExit.Reset();

                        // Nothing answered within 15 000 ms. The album keeps a null cover and the
                        // loop moves on to the next one.
                        if (index == WaitHandle.WaitTimeout)
                        {
                            Trace.WriteLine(String.Format("XXXXX Timeout: {0} - {1}",
                                album.ArtistName, album.Name));
                            controllerExit.Reset();
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Add queues new albums and signals the worker only if at least one was actually queued.
        /// Remove takes an album off the queue only while it is still waiting. Replace, Move and
        /// Reset are ignored.
        /// </summary>
        private void OnSearchResultAlbumsCollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    bool add = false;
                    foreach (Album album in e.NewItems)
                    {
                        lock (this._albumsQueue)
                        {
                            if (!this._albumsQueue.Contains(album))
                            {
                                this._albumsQueue.Add(album);
                                add = true;
                            }
                        }
                        // Subscribed even for albums already queued, so later renames re-queue
                        // them through AlbumPropertyChanged.
                        album.PropertyChanged += this.AlbumPropertyChanged;
                    }
                    if (add)
                        this._released.Set();

                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Album album in e.OldItems)
                    {
                        lock (this._albumsQueue)
                        {
                            if (this._albumsQueue.Contains(album))
                            {
                                this._albumsQueue.Remove(album);
                                album.PropertyChanged -= this.AlbumPropertyChanged;
                            }
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// A rename to a non-empty Name queues the album again, so a lookup made under an earlier
        /// name can be repeated under the new one.
        /// </summary>
        private void AlbumPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var album = sender as Album;
            lock (this._albumsQueue)
            {
                if (album != null && e.PropertyName == "Name" && album.Name != string.Empty
                    && !this._albumsQueue.Contains(album))
                {
                    this._albumsQueue.Add(album);
                    this._released.Set();
                }
            }
        }

    }
}
