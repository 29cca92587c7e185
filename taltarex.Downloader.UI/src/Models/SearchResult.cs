/*
 * Groups incoming native tracks into Album models keyed by album and artist name, so the UI can
 * show results as album groups. AppendTrack and PrependTrack both look up a matching album with
 * FindAlbumForTrack and build one with CreateAlbumForTrack when none matches. They then add a
 * Track only if that album has no track with the same name yet. Empty album or artist names map to
 * the placeholder names "Unknown Album" and "Various Artists", and the find and create steps must
 * map them the same way, or every such track would start a new album.
 */
using System.Collections.ObjectModel;
using System.Linq;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.Models
{
    /// <summary>
    /// Class SearchResult contains info about albums and contains tracks.
    /// </summary>
    public class SearchResult
    {
        #region Public properties

        public ObservableCollection<Album> Albums
        {
            get;
            private set;
        }

        #endregion

        #region Constructor

        public SearchResult()
        {
            Albums = new ObservableCollection<Album>();
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Adds at the end: a new album goes last in Albums and the track goes last in its album. A
        /// track whose name already exists in that album is dropped, even if its isRelevant flag
        /// differs.
        /// </summary>
        public void AppendTrack(ITrack nativeTrack, bool isRelevant = false)
        {
            var currentAlbum = FindAlbumForTrack(nativeTrack);

            if (currentAlbum == null)
            {
                currentAlbum = CreateAlbumForTrack(nativeTrack);
                Albums.Add(currentAlbum);
            }

            // The duplicate check uses only the track name within one album. For example, two
            // results named "Intro" for the same artist and album keep only the first one added.
            if (currentAlbum.Tracks.All(t => t.Name != nativeTrack.TrackName))
            {
                var track = new Track(nativeTrack, isRelevant);
                track.Album = currentAlbum;

                currentAlbum.Tracks.Add(track);
            }
        }

        /// <summary>
        /// Works like AppendTrack but inserts at index 0, so the most recently prepended album and
        /// track appear first.
        /// </summary>
        public void PrependTrack(ITrack nativeTrack, bool isRelevant = false)
        {
            var currentAlbum = FindAlbumForTrack(nativeTrack);

            if (currentAlbum == null)
            {
                currentAlbum = CreateAlbumForTrack(nativeTrack);
                Albums.Insert(0, currentAlbum);
            }

            if (currentAlbum.Tracks.All(t => t.Name != nativeTrack.TrackName))
            {
                var track = new Track(nativeTrack, isRelevant);
                track.Album = currentAlbum;

                currentAlbum.Tracks.Insert(0, track);
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Picks one of four lookups by which names are empty, using the same placeholder names
        /// that CreateAlbumForTrack stores. For example, a track by artist "X" with no album name
        /// matches an album named "Unknown Album" by "X". A track whose real names equal the
        /// placeholders also lands in that placeholder album. Returns null when nothing matches.
        /// </summary>
        public Album FindAlbumForTrack(ITrack nativeTrack)
        {
            Album result = null;

            if (string.IsNullOrEmpty(nativeTrack.AlbumName) && string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                result = Albums.FirstOrDefault(x => x.ArtistName == _unknownArtistName && x.Name == _unknowAlbumName);
            }
            else if (string.IsNullOrEmpty(nativeTrack.AlbumName))
            {
                result = Albums.FirstOrDefault(x => x.ArtistName == nativeTrack.ArtistName && x.Name == _unknowAlbumName);
            }
            else if (string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                result = Albums.FirstOrDefault(x => x.ArtistName == _unknownArtistName && x.Name == nativeTrack.AlbumName);
            }
            else
            {
                result = Albums.FirstOrDefault(
                    x => x.Name == nativeTrack.AlbumName && x.ArtistName == nativeTrack.ArtistName);
            }

            return result;
        }

        /// <summary>
        /// Sets the unknown flags to match whichever placeholders it uses. The year is taken only
        /// when both names are present, so an album made from a track missing either name starts
        /// with no year.
        /// </summary>
        private Album CreateAlbumForTrack(ITrack nativeTrack, bool reversedOrder = false)
        {
            Album newAlbum = null;
            if (string.IsNullOrEmpty(nativeTrack.AlbumName) && string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                newAlbum = new Album(_unknowAlbumName, _unknownArtistName, null, isUnknownAlbum: true, isUnknownArtist: true);
            }
            else if (string.IsNullOrEmpty(nativeTrack.AlbumName))
            {
                newAlbum = new Album(_unknowAlbumName, nativeTrack.ArtistName, null, isUnknownAlbum: true);
            }
            else if (string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                newAlbum = new Album(nativeTrack.AlbumName, _unknownArtistName, null, isUnknownArtist: true);
            }
            else
            {
                newAlbum = nativeTrack.AlbumYear.HasValue
                    ? new Album(nativeTrack.AlbumName, nativeTrack.ArtistName, nativeTrack.AlbumYear)
                    : new Album(nativeTrack.AlbumName, nativeTrack.ArtistName);
            }
            return newAlbum;
        }

        #endregion

        #region Private fields

        private string _unknowAlbumName = "Unknown Album";
        private string _unknownArtistName = "Various Artists";

        #endregion
    }  
}
