using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using taltarex.Tools;

namespace taltarex.Models
{
    /// <summary>
    /// Looks an album's cover up on last.fm by album and artist name (album.getinfo) and gets the
    /// image of the chosen size through the storage. Each lookup runs on a worker; one that a newer
    /// GetCoverAsync has replaced ends with Cancelled, so its image cannot reach the handlers of
    /// the next album.
    /// </summary>
    public class CoverProvider
    {
        private const string AlbumInfoUrlTemplate = "http://ws.audioscrobbler.com/2.0/?method=album.getinfo&api_key={0}&artist={1}&album={2}&autocorrect={3}";
        private const string ApiKey = "YOUR_LASTFM_API_KEY";

        public enum CoverSize
        {
            /// <summary>
            /// 300 x 300, last.fm's "extralarge".
            /// </summary>
            Normal,
            /// <summary>
            /// 64 x 64, last.fm's "medium".
            /// </summary>
            Small
        }

        private readonly CoverStorage _storage;
        private readonly CoverSize _size;
        private readonly bool _autocorrect;
        private int _requestNumber;

        /// <summary>
        /// The image is null when the service knows no cover for the album.
        /// </summary>
        public event GenericEventHandler<object, Bitmap> Completed;
        public event EventHandler ErrorOccured;
        public event EventHandler Cancelled;

        /// <summary>
        /// Autocorrect lets the service take a misspelt artist or album name.
        /// </summary>
        public CoverProvider(CoverStorage storage, CoverSize size, bool autocorrect)
        {
            _storage = storage;
            _size = size;
            _autocorrect = autocorrect;
        }

        /// <summary>
        /// The address of the last cover found; set before Completed is raised.
        /// </summary>
        public string CoverUrl { get; private set; }

        public void GetCoverAsync(string album, string artist)
        {
            int number = Interlocked.Increment(ref _requestNumber);
            Task.Factory.StartNew(() => GetCover(album, artist, number));
        }

        private void GetCover(string album, string artist, int number)
        {
            string url;
            Bitmap cover = null;
            try
            {
                url = FindCoverUrl(album, artist);
                if (!String.IsNullOrEmpty(url))
                {
                    byte[] image = _storage.Find(url) ?? DownloadImage(url);
                    cover = new Bitmap(new MemoryStream(image));
                    _storage.Store(url, image);
                }
            }
            catch (Exception)
            {
                url = null;
                if (number == _requestNumber)
                {
                    ErrorOccured.Raise(this, EventArgs.Empty);
                    return;
                }
            }

            if (number != _requestNumber)
            {
                Cancelled.Raise(this, EventArgs.Empty);
                return;
            }
            CoverUrl = url;
            Completed.Raise(this, cover);
        }

        /// <summary>
        /// Returns null when the service answers that it does not know the album.
        /// </summary>
        private string FindCoverUrl(string album, string artist)
        {
            string url = String.Format(AlbumInfoUrlTemplate, ApiKey, Uri.EscapeDataString(artist ?? ""),
                Uri.EscapeDataString(album ?? ""), _autocorrect ? 1 : 0);
            string sizeName = _size == CoverSize.Small ? "medium" : "extralarge";

            using (var client = new WebClient())
            using (var stream = client.OpenRead(url))
            {
                XElement answer = XElement.Load(stream);
                if ((string)answer.Attribute("status") != "ok")
                {
                    return null;
                }
                return answer.Descendants("image")
                    .Where(image => (string)image.Attribute("size") == sizeName)
                    .Select(image => image.Value)
                    .FirstOrDefault();
            }
        }

        private static byte[] DownloadImage(string url)
        {
            using (var client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }
    }
}
