/*
 * Downloads a chunked file into one in-memory buffer by fetching each chunk as a byte range from a
 * pool of direct links, then writes the buffer to the destination stream. Download first asks the
 * parser for up to MaxTasks links and sets parallelism to the number it got. Each chunk task
 * borrows a link from the shared queue, downloads its range straight into the buffer at the
 * chunk's destination offset and hands the link back. Per-chunk failures are queued and raised
 * once all chunks have ended, and progress updates pass through a threshold under a lock.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using taltarex.Downloader.AudioExtractor;
using System.Collections.Concurrent;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class FastChunksDownloader : IChunksDownloader, INotifyPropertyChanged
    {
        private double _progress;

        private IProcessingContext _processingContext;

        /// <summary>
        /// Next progress fraction that must be passed before a change notification is raised.
        /// </summary>
        private double _threshold = 0.01;

        private readonly object _progressLock = new object();

        public int MaxTasks { get; private set; }

        public double Progress
        {
            get
            {
                return _progress;
            }
            private set
            {
                if (_progress == value) return;
                _progress = value;
                // Notifies only after passing the threshold, then raises it by 0.01, so
                // notifications come at most about once per percent of chunks.
                if (!(_progress > _threshold)) return;
                _threshold += 0.01;
                OnPropertyChanged("Progress");
            }
        }

        public FastChunksDownloader(IProcessingContext processingContext, int maxTasks = 10)
        {
            MaxTasks = maxTasks;
            _processingContext = processingContext;
        }

        public void Download(string uri, Chunk[] chunksMap, Stream destinationStream)
        {
            long totalSize = chunksMap.Sum(x => x.Size);
            // Each finished chunk adds an equal share whatever its size. For example, 200 chunks
            // give 0.005 each, so a notification fires about every second chunk.
            double progressIncrement = 1.0 / chunksMap.Length;
            byte[] totalBuffer = new byte[totalSize];

            // Called outside the try block, so failing to get any link raises the
            // AggregateException directly rather than a WebException. The uri argument is passed
            // on as the video id.
            var directLinks = GetDirectLinksForVideoId(uri, MaxTasks);

            // Concurrency equals the number of links obtained, so each running task can normally
            // find a free link in the queue.
            var paralleloptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = directLinks.Count
            };

            try
            {
                ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();

                Parallel.ForEach(chunksMap, paralleloptions, chunk =>
                {
                    ParallelDownloadChunksRange(chunk, totalBuffer, directLinks, progressIncrement, exceptions);
                });
                if (exceptions.Count > 0) throw new AggregateException(exceptions);
                
            }
            catch (AggregateException e)
            {
                // Cancellation is recognised by its message text and rethrown as is. Other
                // failures are wrapped in a WebException that keeps the aggregate as its inner
                // exception.
                if (e.InnerExceptions.Any(x => x.Message.Contains("The operation was canceled.")))
                {
                    throw e.InnerExceptions.FirstOrDefault(x => x.Message.Contains("The operation was canceled."));
                }
                throw new WebException("Download file exception", e);
            }

            destinationStream.Write(totalBuffer, 0, totalBuffer.Length);
        }

        private void ParallelDownloadChunksRange(Chunk chunk, byte[] totalBuffer, ConcurrentQueue<string> directLinks, double progressIncrement, ConcurrentQueue<Exception> exceptions)
        {
            try
            {
                _processingContext.CheckProcessState();

                string directLink;
                // A link goes back to the queue only after a successful chunk. Each failed chunk
                // therefore removes one link from the pool, and later chunks may find the queue
                // empty and fail here.
                if (!directLinks.TryDequeue(out directLink))
                {
                    throw new InvalidOperationException("Unable to receive direct video URL");
                }
                // The range is inclusive: for example, Position 1000 and Size 500 request bytes
                // 1000 to 1499.
                var context = new WebHelper.WebContext
                {
                    RangeFrom = chunk.Position,
                    RangeTo = chunk.Position + chunk.Size - 1
                };

                // The destination offset and size are cast to int, so the buffer position must fit
                // in an int.
                int size = WebHelper.GetWebContentAsBytes(directLink, totalBuffer, (int)chunk.DestinationRelativePosition, (int)chunk.Size, context);

                // A short read counts as a failure of the chunk.
                if (size != chunk.Size) throw new InvalidDataException("Unable to receive all chunk bytes");

                // Chunks finish on parallel tasks, so each adds its share under the lock.
                lock (_progressLock)
                {
                    Progress += progressIncrement;
                }
                directLinks.Enqueue(directLink);
            }
            catch (Exception e)
            {
                // Every failure, cancellation included, is queued rather than thrown, so the
                // remaining chunks still run.
                exceptions.Enqueue(e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private static ConcurrentQueue<string> GetDirectLinksForVideoId(string videoId, int linksCount)
        {
            ConcurrentQueue<string> links = new ConcurrentQueue<string>();
            YoutubeParser parser = new YoutubeParser(null);
            var exceptions = new ConcurrentQueue<Exception>();

            // Each parser call stands alone, and failures are ignored as long as at least one link
            // is obtained, so the pool may hold fewer than linksCount links.
            for (int i = 0; i < linksCount; i++)
            {
                try
                {
                    string link = parser.GetVideoLink(videoId);
                    if (link == null)
                    {
                        throw new InvalidDataException("Unable to receive direct link");
                    }
                    links.Enqueue(link);
                }
                catch (Exception e)
                {
                    exceptions.Enqueue(e);
                }
            }
            // With linksCount 0 nothing is tried, and this throws an aggregate with no inner
            // exceptions.
            if (links.Count == 0) throw new AggregateException(exceptions);
            return links;
        }

        private void OnPropertyChanged(string fieldName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fieldName));
        }
    }
}
