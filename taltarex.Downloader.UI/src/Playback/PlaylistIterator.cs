/*
 * Walks the tracks of a search result in album order, treating the albums as one continuous list
 * for next and previous navigation. Initialize binds it to a result and subscribes to the album
 * list and to each album's track list, so any change there recomputes HasNextTrack and
 * HasPreviousTrack. NextTrack and PreviousTrack only compute a neighbour of CurrentTrack. The
 * caller assigns the result to CurrentTrack, whose setter refreshes both flags and raises
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using taltarex.Downloader.UI.Models;

namespace taltarex.Downloader.UI.Playback
{
    public class PlaylistIterator : INotifyPropertyChanged
    {
        /// <summary>
        /// Passing the result that is already bound returns early, so handlers are not attached
        /// twice. Otherwise handlers come off the old result before the field is replaced, because
        /// the detach helpers read that field. CurrentTrack is left as it is, and the flags are
        /// recomputed against the new result.
        /// </summary>
        public void Initialize(SearchResult searchResult)
        {
            if (searchResult == null)
                throw new ArgumentNullException("searchResult");
            if (_currentSearchResult == searchResult)
                return;

            DetachFromAlbums();
            _currentSearchResult = searchResult;
            AttachToAlbums();
            this.UpdateHasNextPreviousProperties();
        }

        public bool HasNextTrack
        {
            get { return _hasNextTrack; }
            set
            {
                if (_hasNextTrack == value)
                    return;
                _hasNextTrack = value;
                this.NotifyPropertyChanged("HasNextTrack");
            }
        }
        bool _hasNextTrack;

        public bool HasPreviousTrack
        {
            get { return _hasPreviousTrack; }
            set
            {
                if (_hasPreviousTrack == value)
                    return;
                _hasPreviousTrack = value;
                this.NotifyPropertyChanged("HasPreviousTrack");
            }
        }
        bool _hasPreviousTrack;

        public Track CurrentTrack
        {
            get { return _currentTrack; }
            set
            {
                // Assigning the same track does nothing, so no flag update or notification
                // follows.
                if (this._currentTrack == value)
                    return;
                _currentTrack = value;
                this.UpdateHasNextPreviousProperties();
                this.NotifyPropertyChanged("CurrentTrack");
            }
        }
        Track _currentTrack;

        /// <summary>
        /// Returns the track after CurrentTrack and moves to the next album's first track at the
        /// end of an album. With no current track it returns the first album's first track. It
        /// returns null when no result is bound, when no album holds the current track, or after
        /// the last album. Example: index 2 in a 3-track album 0 of 2 albums becomes 3, which is
        /// not below 3, so album 1's first track is returned.
        /// </summary>
        public Track NextTrack()
        {
            if (this._currentSearchResult == null)
                return null;

            if (this.CurrentTrack == null)
            {
                var firstAlbum = this._currentSearchResult.Albums.FirstOrDefault();
                if(firstAlbum != null)
                    return firstAlbum.Tracks.FirstOrDefault();
                return null;
            }

            // The first album whose tracks contain the current track owns it, so a track held by
            // two albums resolves to the earlier album.
            var currentAlbum = this._currentSearchResult.Albums.FirstOrDefault(x => x.Tracks.Contains(this.CurrentTrack));
            if (currentAlbum != null)
            {
                int trackIndex = currentAlbum.Tracks.IndexOf(this.CurrentTrack);
                if (currentAlbum.Tracks.Count > ++trackIndex)
                    return currentAlbum.Tracks[trackIndex];
                else
                {
                    var albumIndex = this._currentSearchResult.Albums.IndexOf(currentAlbum);
                    if (this._currentSearchResult.Albums.Count > ++albumIndex)
                        return this._currentSearchResult.Albums[albumIndex].Tracks.FirstOrDefault();
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors NextTrack: steps back one index, and at index 0 moves to the previous album's
        /// last track. With no current track it still returns the first album's first track.
        /// </summary>
        public Track PreviousTrack()
        {
            if (this._currentSearchResult == null)
                return null;

            if (this.CurrentTrack == null)
            {
                var firstAlbum = this._currentSearchResult.Albums.FirstOrDefault();
                if(firstAlbum != null)
                    return firstAlbum.Tracks.FirstOrDefault();
                return null;
            }

            var currentAlbum = this._currentSearchResult.Albums.FirstOrDefault(x => x.Tracks.Contains(this.CurrentTrack));
            if (currentAlbum != null)
            {
                int trackIndex = currentAlbum.Tracks.IndexOf(this.CurrentTrack);
                if (--trackIndex >= 0)
                    return currentAlbum.Tracks[trackIndex];
                else
                {
                    int albumIndex = this._currentSearchResult.Albums.IndexOf(currentAlbum);
                    if (--albumIndex >= 0)
                        return this._currentSearchResult.Albums[albumIndex].Tracks.LastOrDefault();
                }
            }

            return null;
        }

        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local so that a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if(handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Helpers

        private Models.SearchResult _currentSearchResult;

        /// <summary>
        /// Recomputes both flags from the position of CurrentTrack. Each setter notifies only when
        /// its value changes. When no result is bound or no album contains the current track, both
        /// flags become false.
        /// </summary>
        private void UpdateHasNextPreviousProperties()
        {
            var currentAlbum = _currentSearchResult == null ? null : _currentSearchResult.Albums.FirstOrDefault(x => x.Tracks.Contains(this.CurrentTrack));
            if (currentAlbum != null)
            {
                int trackIndex = currentAlbum.Tracks.IndexOf(this.CurrentTrack);
                if (currentAlbum.Tracks.Count >= ++trackIndex)
                {
                    int albumIndex = this._currentSearchResult.Albums.IndexOf(currentAlbum);
                    // A next track exists if another track follows in this album or if any album
                    // follows this one. Example: index 2 of 3 tracks gives trackIndex 3, which is
                    // not below 3, but album 0 of 2 gives albumIndex 1, which is below 2, so the
                    // flag is true.
                    if (currentAlbum.Tracks.Count > trackIndex || this._currentSearchResult.Albums.Count > ++albumIndex)
                        this.HasNextTrack = true;
                    else
                        this.HasNextTrack = false;
                }
                else
                {
                    var albumIndex = this._currentSearchResult.Albums.IndexOf(currentAlbum);

                    if (this._currentSearchResult.Albums.Count > ++albumIndex)
                    {
                        albumIndex = this._currentSearchResult.Albums.IndexOf(currentAlbum);
                        if (this._currentSearchResult.Albums.Count > ++albumIndex)
                            this.HasNextTrack = true;
                        else
                            this.HasNextTrack = false;
                    }
                }


                // A previous track exists if the track is not at index 0 or if an album comes
                // before this one. The early returns skip the false assignment below.
                trackIndex = currentAlbum.Tracks.IndexOf(this.CurrentTrack);
                if (--trackIndex >= 0)
                {
                    this.HasPreviousTrack = true;
                    return;
                }
                else
                {
                    int albumIndex = this._currentSearchResult.Albums.IndexOf(currentAlbum);
                    if (--albumIndex >= 0)
                    {
                        this.HasPreviousTrack = true;
                        return;
                    }
                }
                this.HasPreviousTrack = false;
            }
            else
            {
                this.HasNextTrack = false;
                this.HasPreviousTrack = false;
            }
        }

        /// <summary>
        /// Keeps subscriptions in step with the album list: added albums get the track handler and
        /// removed albums lose it. Other actions change no subscriptions, but the flags are
        /// recomputed for every action.
        /// </summary>
        void OnSearchResultAlbumsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (Models.Album newItem in args.NewItems)
                {
                    AttachToAlbum(newItem);
                }
            }
            else if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (Models.Album newItem in args.OldItems)
                {
                    DetachFromAlbum(newItem);
                }
            }
            UpdateHasNextPreviousProperties();
        }

        void OnAlbumTracksChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            this.UpdateHasNextPreviousProperties();
        }

        /// <summary>
        /// The handlers added here are removed only when DetachFromAlbums runs against the same
        /// result.
        /// </summary>
        private void AttachToAlbums()
        {
            if (this._currentSearchResult == null)
                return;
            this._currentSearchResult.Albums.CollectionChanged += OnSearchResultAlbumsChanged;
            foreach (var album in this._currentSearchResult.Albums)
            {
                AttachToAlbum(album);
            }
        }
        private void DetachFromAlbums()
        {
            if (this._currentSearchResult == null)
                return;
            this._currentSearchResult.Albums.CollectionChanged -= OnSearchResultAlbumsChanged;
            foreach (var album in this._currentSearchResult.Albums)
            {
                DetachFromAlbum(album);
            }
        }

        private void AttachToAlbum(Models.Album album)
        {
            if (album == null)
                return;
            album.Tracks.CollectionChanged += OnAlbumTracksChanged;
        }
        private void DetachFromAlbum(Models.Album album)
        {
            if (album == null)
                return;
            album.Tracks.CollectionChanged -= OnAlbumTracksChanged;
        }
        
        #endregion
    }
}
