/*
 * Keeps download history as an observable collection of tracks, matched by album, artist and track
 * name. The history can be bound to an XML file. BindToFile sets the path and reloads the
 * collection from that file. Each later add, remove or track property change rewrites the whole
 * file through OnTracksChanged, OnTrackPropertyChanged and SaveTracksToFile. Entries whose file no
 * longer exists on disk are skipped both when loading and when saving. The _isLoading flag stops
 * saves while the file is being read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using taltarex.Downloader.PluginCommons;

namespace taltarex.Downloader.UI.History
{

    public class HistoryStorage : IHistoryStorage
    {
        private object _thisLock = new object();

        public HistoryStorage()
        {
            Tracks = new ObservableCollection<ITrack>();
            Tracks.CollectionChanged += OnTracksChanged;
        }

        public LocalContentInfo Find(ITrack track)
        {
            // Returns null when no equal track exists or when the match is not a HistoryTrack.
            var historyTrack = Tracks.FirstOrDefault(x => IsEqual(x, track)) as HistoryTrack;
            if (historyTrack == null)
                return null;

            return new LocalContentInfo()
            {
                    Duration = historyTrack.Duration,
                    Path = historyTrack.Path,
                    Size = historyTrack.Size,
                    Track = historyTrack,
                    ProviderId = HistoryProviderId,   
                    Rank = 1d
            };
        }

        /// <summary>
        /// Tags every LocalContentInfo built by Find as coming from this storage.
        /// </summary>
        public static object HistoryProviderId = "HistoryStorageProvider";        

        public ObservableCollection<ITrack> Tracks { get; private set; }

        public void Add(ITrack track, IContentInfo contentInfo, string path)
        {
            lock (_thisLock)
            {
                // The duplicate check and the insert share one lock, so two equal tracks cannot
                // both pass the check through this method.
                if (Find(track) != null)
                {
                    throw new InvalidOperationException("track exists!");
                }

                var newItem = new HistoryTrack(track, contentInfo, path);

                // This raises CollectionChanged, which hooks the track and saves the file while
                // still inside the lock; Monitor locks are re-entrant, so the nested lock in
                // SaveTracksToFile does not block.
                Tracks.Add(newItem);
            }
        }

        public void Remove(ITrack track)
        {
            // Removal raises CollectionChanged, which unhooks the track and rewrites the file; an
            // unknown track throws.
            var itemToRemove = Tracks.FirstOrDefault(x => IsEqual(x, track));
            if (itemToRemove == null)
                throw new InvalidOperationException("Couldn't remove: track doesn't exist!");

            Tracks.Remove(itemToRemove);
        }

        private bool IsEqual(ITrack left, ITrack right)
        {
            // Path, size and duration are not compared, and string == is case-sensitive, so tracks
            // named "Song" and "song" count as different.
            return left.AlbumName == right.AlbumName &&
                   left.ArtistName == right.ArtistName
                   && left.TrackName == right.TrackName;
        }

        private string _historyStoragePath;
        private ObservableCollection<ITrack> _tracksFromFile = new ObservableCollection<ITrack>();
        private bool _isLoading;

        public bool IsBinded()
        {
            return !string.IsNullOrEmpty(_historyStoragePath);
        }

        public bool BindToFile(string filePath)
        {
            lock (_thisLock)
            {
                // A null or empty path returns false and leaves any current binding in place.
                if (!String.IsNullOrEmpty(filePath))
                {
                    UnbindFromFile();

                    _historyStoragePath = filePath;
                    
                    // The result only says whether the file parsed; the binding stays set even
                    // when it is false.
                    var result = LoadTracksFromFile();

                    return result;
                }

                return false;
            }
        }

        public void UnbindFromFile()
        {
            lock (_thisLock)
            {
                // After this, saves stop, but Tracks keep their contents in memory.
                _historyStoragePath = null;
            }
        }

        private void SaveTracksToFile()
        {
            lock (_thisLock)
            {
                // A storage that was never bound keeps its tracks in memory only.
                if (!IsBinded())
                    return;

                CheckPathAndCreateDirectory();

                // FileMode.Create truncates, so the file always holds exactly the current
                // snapshot.
                using (var xmlFileStream = new FileStream(_historyStoragePath, FileMode.Create, FileAccess.ReadWrite))
                {
                    var xmldoc = new XmlDocument();
                    var rootNode = xmldoc.CreateElement("HistoryStorage");
                    xmldoc.AppendChild(rootNode);

                    foreach (HistoryTrack node in Tracks)
                    {
                        // The foreach casts each item to HistoryTrack, so a null entry is the only
                        // case that reaches this check.
                        if (node == null)
                            throw new ArgumentException();

                        // A track whose file is missing is left out of the XML but stays in
                        // Tracks.
                        if (File.Exists(node.Path))
                        {
                            node.SaveToXml(rootNode);
                        }
                    }

                    xmldoc.Save(xmlFileStream);
                    xmlFileStream.Dispose();
                }
            }
        }

        private bool LoadTracksFromFile()
        {
            lock (_thisLock)
            {
                // Without this flag, Tracks.Clear below would raise CollectionChanged and
                // SaveTracksToFile would overwrite the file with an empty root before it was read.
                _isLoading = true;

                try
                {

                    if (!IsBinded())
                        throw new InvalidOperationException("Must be binded to file");

                    Tracks.Clear();
                    bool result = true;
                    CheckPathAndCreateDirectory();
                    // OpenOrCreate creates an empty file when none exists; loading it throws
                    // XmlException, which is caught, so a fresh binding returns false with Tracks
                    // empty.
                    using (var xmlFileStream = new FileStream(_historyStoragePath, FileMode.OpenOrCreate, FileAccess.Read))
                    {
                        try
                        {

                            var xmldoc = new XmlDocument();
                            xmldoc.Load(xmlFileStream);

                            if (xmldoc.DocumentElement == null)
                                throw new NullReferenceException("DocumentElement");

                            // A non-element child, such as an XML comment, fails the XmlElement
                            // cast; the catch then sets false, and tracks added before it stay.
                            foreach (XmlElement node in xmldoc.DocumentElement.ChildNodes)
                            {
                                var track = new HistoryTrack(node);
                                if (File.Exists(track.Path))
                                {
                                    Tracks.Add(track);
                                    _tracksFromFile.Add(track);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            result = false;
                        }

                        xmlFileStream.Dispose();
                    }

                    return result;
                }
                finally
                {
                    // Runs even when the unbound check throws, so later changes are saved again.
                    _isLoading = false;
                }
            }
        }

        private void CheckPathAndCreateDirectory()
        {
            // Example: "history.xml" has an empty directory part and is rejected, while
            // "data/history.xml" passes and "data" is created if missing.
            var directoryPath = Path.GetDirectoryName(_historyStoragePath);
            var fileName = Path.GetFileName(_historyStoragePath);
            var pathInvalidChars = Path.GetInvalidPathChars();
            var fileNameInvalidChars = Path.GetInvalidFileNameChars();

            if (string.IsNullOrEmpty(fileName) || directoryPath == string.Empty ||
                ((directoryPath != null && directoryPath.IndexOfAny(pathInvalidChars) >= 0) || 
                fileName.IndexOfAny(fileNameInvalidChars) >= 0))
            {
                throw new InvalidOperationException("Path is invalid");
            }

            if (directoryPath != null && !Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);
        }


        private void OnTracksChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Added tracks are hooked so that editing a stored track also rewrites the file; a
            // non-HistoryTrack item fails the cast and throws.
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (HistoryTrack track in args.NewItems)
                {
                    track.PropertyChanged += OnTrackPropertyChanged;
                }
            }
            else if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (HistoryTrack track in args.OldItems)
                {
                    track.PropertyChanged -= OnTrackPropertyChanged;
                }
            }
            
            // Any change, including the Reset from Tracks.Clear, ends in a save unless a load is
            // running.
            var historyTracks = sender as ObservableCollection<ITrack>;
            // No save happens while loading or for _tracksFromFile.
            if (historyTracks == null
                || historyTracks == _tracksFromFile || _isLoading)
		        return;

            
            SaveTracksToFile();
        }

        private void OnTrackPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var track = sender as HistoryTrack;
            // Any property change on a stored track rewrites the whole file.
            if (track != null)
			{
                SaveTracksToFile();
			}

        }

    }
}
