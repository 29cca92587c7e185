using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using MyDownloader.Core;
using taltarex.Downloader.UI.ViewModels;

namespace taltarex.Downloader.Tests
{
    /// <summary>
    /// The program on its thread, its user settings saving automatically into a folder of the
    /// test's own as a user would set them; they are put back as they were at the end.
    /// </summary>
    public sealed class DownloadSession : IDisposable
    {
        private readonly string _userSaveToFolder;
        private readonly bool _userSavesAutomatically;

        public DownloadSession()
        {
            Program = new ProgramThread();
            Folder = Path.Combine(Path.GetTempPath(), "taltarexTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            var settings = Program.GlobalContext.UserSettings;
            _userSaveToFolder = settings.SaveToFolder;
            _userSavesAutomatically = settings.IsSaveToFolderAutomatically;
            settings.SaveToFolder = Folder;
            settings.IsSaveToFolderAutomatically = true;
        }

        public ProgramThread Program { get; private set; }

        public string Folder { get; private set; }

        /// <summary>A web search's album, once all its tracks are in.</summary>
        public AlbumViewModel Album(string query, string name)
        {
            var result = SearchTests.Search(Program, SearchTests.WebSearch(Program), query);
            AlbumViewModel album = null;
            Program.WaitUntil(() => (album = result.Albums.FirstOrDefault(a => a.AlbumName == name)) != null
                && album.Tracks.Count > 0 && album.Tracks.Count == album.AlbumModel.Tracks.Count);
            return album;
        }

        /// <summary>
        /// Calls the action on the thread that receives a download's first bytes, before it reads
        /// on, and holds that thread a while so that what the action asks of the downloader
        /// arrives first.
        /// </summary>
        public void OnFirstBytes(Action<Download> action)
        {
            Program.DownloadContext.DownloadManager.DownloadAdded += download =>
            {
                int first = 0;
                PropertyChangedEventHandler handler = null;
                handler = (sender, args) =>
                {
                    if (args.PropertyName == "Progress" && Interlocked.Exchange(ref first, 1) == 0)
                    {
                        download.Downloader.PropertyChanged -= handler;
                        action(download);
                        Thread.Sleep(2000);
                    }
                };
                download.Downloader.PropertyChanged += handler;
            };
        }

        public void Dispose()
        {
            Program.GlobalContext.UserSettings.SaveToFolder = _userSaveToFolder;
            Program.GlobalContext.UserSettings.IsSaveToFolderAutomatically = _userSavesAutomatically;
            Program.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // A download stopped in the background may still hold its file.
            }
        }
    }
}
