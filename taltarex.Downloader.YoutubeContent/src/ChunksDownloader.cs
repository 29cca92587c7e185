/*
 * Downloads a file described by an array of chunks into one in-memory buffer. The chunk array is
 * split into contiguous ranges, one for each parallel task. Each task opens its own web stream,
 * reads its chunks in order with retries and writes them at the range's offset in the shared
 * buffer. Failures other than cancellation are collected from all tasks and raised once after
 * every task has ended. Progress is shared across tasks under a lock, and the finished buffer is
 * copied to the destination stream in one write.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using taltarex.Downloader.AudioExtractor;

namespace taltarex.Downloader.YoutubeContentSearcher
{
	public class ChunksDownloader : IChunksDownloader, INotifyPropertyChanged
	{
		private IProcessingContext _processingContext;

		private int _maxTasks = 10;

		private ParallelOptions _paralleloptions;

		private double _progress;

		/// <summary>
		/// Next progress fraction that must be passed before a change notification is raised.
		/// </summary>
		private double _threshold = 0.01;

		private readonly object _progressLock = new object();

		private int WaitingTimeout = 10000;

		private int MaxAttempts = 10;

		public int MaxTasks
		{
			get;
			private set;
		}

		public double Progress
		{
			get
			{
				return _progress;
			}
			private set
			{
				if (_progress == value)
				{
					return;
				}
				_progress = value;
				// Notifies only after passing the threshold, then raises it by just 0.01 even if
				// progress jumped further. For example, going from 0 to 0.035 in one step notifies
				// once and leaves the threshold at 0.02, so the next few increases each notify
				// until the threshold catches up.
				if (!(_progress > _threshold))
				{
					return;
				}
				_threshold += 0.01;
				OnPropertyChanged("Progress");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public ChunksDownloader(IProcessingContext processingContext, int maxTasks = 10)
		{
			_paralleloptions = new ParallelOptions
			{
				MaxDegreeOfParallelism = _maxTasks
			};
			_processingContext = processingContext;
			_maxTasks = maxTasks;
		}

		public void Download(string uri, Chunk[] chunksMap, Stream destinationStream)
		{
			long sum = chunksMap.Sum((Chunk x) => x.Size);
			// Max throws on an empty chunk array. The largest chunk size becomes the buffer size
			// of each web stream.
			long maxChunkSize = chunksMap.Max((Chunk x) => x.Size);
			byte[] buffer = new byte[sum];
			// Chunks are split by integer division. For example, 25 chunks over 10 tasks gives a
			// grain of 2: tasks 0 to 8 take two chunks each and the last task takes indices 18 to
			// 24. With fewer chunks than tasks the grain is 0 and the last task takes them all.
			int grain = chunksMap.Length / _maxTasks;
			try
			{
				ProcessDownloadInParallel(uri, chunksMap, maxChunkSize, grain, buffer);
			}
			catch (AggregateException ex)
			{
				// Cancellation is recognised by its message text and that inner exception is
				// rethrown as is. Any other failure becomes a WebException, and the destination
				// stream is not written.
				if (ex.InnerExceptions.Any((Exception x) => x.Message.Contains("The operation was canceled.")))
				{
					throw ex.InnerExceptions.FirstOrDefault((Exception x) => x.Message.Contains("The operation was canceled."));
				}
				throw new WebException("Download file exception");
			}
			destinationStream.Write(buffer, 0, buffer.Length);
		}

		private void ProcessDownloadInParallel(string uri, Chunk[] chunksMap, long maxChunkSize, int grain, byte[] totalBuffer)
		{
			ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();
			// Runs one iteration per range index, and DownloadChunksRange maps each index to its
			// slice of the chunk array.
			Parallel.For(0, _maxTasks, _paralleloptions, delegate(int index)
			{
				ParallelDownloadChunksRange(uri, chunksMap, maxChunkSize, grain, totalBuffer, index, exceptions);
			});
			// Reached only after every iteration has ended; the queued failures are raised
			// together for Download to classify.
			if (exceptions.Count > 0)
			{
				throw new AggregateException(exceptions);
			}
		}

		private void ParallelDownloadChunksRange(string uri, Chunk[] chunksMap, long maxChunkSize, int grain, byte[] totalBuffer, int index, ConcurrentQueue<Exception> exceptions)
		{
			try
			{
				DownloadChunksRange(uri, chunksMap, maxChunkSize, grain, index, totalBuffer);
			}
			catch (OperationCanceledException ex)
			{
				// Cancellation leaves the loop instead of being queued, so Parallel.For wraps it
				// in its own AggregateException.
				throw ex;
			}
			catch (Exception item)
			{
				exceptions.Enqueue(item);
			}
		}

		private void DownloadChunksRange(string uri, Chunk[] chunksMap, long maxChunkSize, int grain, int index, byte[] totalBuffer)
		{
			WebHelper.WebContext info = new WebHelper.WebContext
			{
				ResponseTimeout = WaitingTimeout,
				ReadWriteTimeout = WaitingTimeout,
				AttemptionsCount = MaxAttempts
			};
			// Each range opens its own web stream, buffered to the largest chunk, so tasks share
			// no stream.
			using (WebFileStream webFileStream = new WebFileStream(uri, info, (int)maxChunkSize))
			{
				int startIndex = grain * index;
				long rangeSize = 0L;
				int endIndex = startIndex + grain;
				if (index == _maxTasks - 1)
				{
					endIndex = chunksMap.Length;
				}
				for (int i = startIndex; i < endIndex; i++)
				{
					rangeSize += chunksMap[i].Size;
				}
				// The offset in the shared buffer is the sum of the sizes of all earlier chunks,
				// so data lands packed in array order whatever each chunk's source Position is.
				// For example, sizes 100, 200 and 50 put the third chunk at offset 300.
				long sourcePosition = 0L;
				for (int j = 0; j < startIndex; j++)
				{
					sourcePosition += chunksMap[j].Size;
				}
				RangeStream rangeStream = new RangeStream(sourcePosition, rangeSize, totalBuffer);
				for (int k = startIndex; k < endIndex; k++)
				{
					// Polled before each chunk, between reads.
					_processingContext.CheckProcessState();
					webFileStream.Seek(chunksMap[k].Position, SeekOrigin.Begin);
					byte[] chunkBuffer = new byte[chunksMap[k].Size];
					int attempts = 0;
					bool failed = false;
					Exception lastException = new Exception();
					// Retries the read up to MaxAttempts times, keeping only the latest exception,
					// which is rethrown if every attempt failed.
					do
					{
						failed = false;
						try
						{
							webFileStream.Read(chunkBuffer, 0, chunkBuffer.Length);
						}
						catch (Exception readException)
						{
							failed = true;
							attempts++;
							lastException = readException;
						}
					}
					while (attempts < MaxAttempts && failed);
					if (failed)
					{
						throw lastException;
					}
					rangeStream.Write(chunkBuffer, 0, chunkBuffer.Length);
					// Ranges run on parallel tasks, so each chunk adds its share under the lock.
					lock (_progressLock)
					{
						Progress += 1.0 / chunksMap.Length;
					}
				}
			}
		}

		private void OnPropertyChanged(string fieldName)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fieldName));
		}
	}
}
