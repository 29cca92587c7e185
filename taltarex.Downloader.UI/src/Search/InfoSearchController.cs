/*
 * Runs search requests on a fixed pool of searcher slots, each slot holding one searcher made by
 * the factory for one request. Enqueue puts requests into a linked-list queue, at the front for
 * high priority, and GiveWorkForFreeSearchers moves them into empty slots. When a searcher
 * completes, is cancelled or fails, its slot is freed and the next queued request is pulled in.
 * Two dictionaries map a running searcher and its results collection back to its slot so the event
 * handlers can find it, and added tracks flow into the shared SearchResult set by Initialize. One
 * lock guards all shared state, and request notifications and ErrorOccurred are raised only after
 * it is released.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Models;
using taltarex.Downloader.UI.Search.Requests;
using taltarex.Tools;
using NLog;

namespace taltarex.Downloader.UI.Search
{
	/// <summary>
	/// Represents controller for search services
	/// </summary>
	public class InfoSearchController : IInfoSearchController
	{
		#region Private Fields

		private static Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Number of slots, so at most five searchers run at the same time.
		/// </summary>
		private const int InfoSearchersPoolSize = 5;
		private IInfoSearcherFactory _infoSearcherFactory;
		/// <summary>
		/// Holds one entry per running searcher, added when it starts and removed by
		/// ContextFromInfoSearcher when its first finishing event arrives, so any later event from
		/// that searcher finds no slot.
		/// </summary>
		private Dictionary<IInfoSearcher, InfoSearcherContext> _infoSearchers = new Dictionary<IInfoSearcher, InfoSearcherContext>();
		/// <summary>
		/// Lets the CollectionChanged handler, which only receives the collection as sender, find
		/// the slot and request that produced a new track.
		/// </summary>
		private Dictionary<ObservableCollection<ITrack>, InfoSearcherContext> _infoSearcherResults = new Dictionary<ObservableCollection<ITrack>, InfoSearcherContext>();
		/// <summary>
		/// A slot counts as free while its Searcher is null.
		/// </summary>
		private InfoSearcherContext[] _infoSearchersPool;
		private LinkedList<SearchRequest> _requestsQueue = new LinkedList<SearchRequest>();
		/// <summary>
		/// Finalizing a request does not clear this, so after a general request finishes its Query
		/// is still used by continue requests and it still permits album requests; only Reset or a
		/// failed start clears it.
		/// </summary>
		private GeneralSearchRequest _generalSearchRequest;
		private ContinueSearchRequest _continueSearchRequest;
		/// <summary>
		/// Updated only by completions of general or continue requests; a continue request is
		/// refused while this is false.
		/// </summary>
		private bool _hasMoreResults;
		private SearchResult _searchResult;
		/// <summary>
		/// Result of the most recently started searcher of any request type, passed to Initialize
		/// of the next continue request.
		/// </summary>
		private ISearchResult _previousSearchResult;
		/// <summary>
		/// Snapshot of the albums present when the current continue request delivered its first
		/// track; AppendTrack drops tracks belonging to these albums.
		/// </summary>
		private Album[] _lastSearchAlbums;
		private SearchRequest _currentContinueSearchRequest;
		/// <summary>
		/// While false, queued requests wait and running searchers carry on; setting it back to
		/// true starts dispatching again.
		/// </summary>
		private bool _isEnabled = true;
		private object _thisLock = new object();

		#endregion

		#region Constructors

		/// <param name="infoSearcherFactory"></param>
		public InfoSearchController(IInfoSearcherFactory infoSearcherFactory)
		{
			if (infoSearcherFactory == null)
			{
				throw new ArgumentNullException("infoSearcherFactory");
			}

			_infoSearcherFactory = infoSearcherFactory;

			_searchResult = null;
			_generalSearchRequest = null;
			_continueSearchRequest = null;
			_hasMoreResults = false;
			_searchResult = null;

			// Reset builds the slot pool; it also sets _searchResult to null, so Initialize must
			// be called before the first Enqueue.
			Reset();
		}

		#endregion

		public void Initialize(SearchResult searchResult)
		{
			if (searchResult == null)
			{
				throw new ArgumentNullException("searchResult");
			}

			_searchResult = searchResult;
		}

		#region IInfoSearchController

		public void Reset()
		{
			lock (_thisLock)
			{
				// Each waiting request is told it was dequeued before the list is emptied.
				foreach (var request in _requestsQueue)
				{
					if (request != null)
					{
						request.Dequeue();
					}
				}
				_requestsQueue.Clear();
				// The pool is null only on the call made from the constructor.
				if (_infoSearchersPool != null)
				{
					foreach (var context in _infoSearchersPool)
					{
						if (context.Request != null)
						{
							context.Request.EndProcessing();
						}
						if (context.Searcher != null)
						{
							context.Searcher.Stop();
						}
					}
				}
				// New slot objects with ids 0 to 4 replace the old ones, so every slot starts
				// free.
				_infoSearchersPool = new InfoSearcherContext[InfoSearchersPoolSize];
				for (int i = 0; i < InfoSearchersPoolSize; i++)
				{
					_infoSearchersPool[i] = new InfoSearcherContext { Id = i };
				}
				_generalSearchRequest = null;
				_continueSearchRequest = null;
				_hasMoreResults = false;
				_searchResult = null;

				_isEnabled = true;
			}
		}

		/// <summary>
		/// Returns the live queue list itself, not a snapshot.
		/// </summary>
		public IEnumerable<SearchRequest> Queue
		{
			get
			{
				return _requestsQueue;
			}
		}

		public void Enqueue(SearchRequest request, bool highPriority = false)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			// Initialize must have run since the last Reset, including the one made by the
			// constructor.
			if (_searchResult == null)
			{
				throw new Exception(typeof(InfoSearchController).Name + " should be initialized");
			}

			lock (_thisLock)
			{
				request.Enqueue();
				if (highPriority)
				{
					_requestsQueue.AddFirst(request);
				}
				else
				{
					_requestsQueue.AddLast(request);
				}

				// May start this request at once; an exception from starting a request, such as a
				// continue request refused by ProcessSearchRequest, propagates out of Enqueue.
				GiveWorkForFreeSearchers();
			}
		}

		public void Dequeue(SearchRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			lock (_thisLock)
			{
				// Only a request still waiting is removed; one already started is no longer in the
				// list, so Remove returns false and nothing happens.
				if (_requestsQueue.Remove(request))
				{
					request.Dequeue();
				}
			}
		}

		public bool IsEnabled
		{
			set
			{
				lock (_thisLock)
				{
					// Setting the same value again does nothing and does not trigger dispatch.
					if (_isEnabled == value)
					{
						return;
					}
					_isEnabled = value;
					if (_isEnabled)
					{
						GiveWorkForFreeSearchers();
					}
				}
			}
			get
			{
				return _isEnabled;
			}
		}

		/// <summary>
		/// Is fired when any exception or error has occured during search
		/// </summary>
		public event GenericEventHandler<Exception> ErrorOccurred;

		#endregion

		/// <summary>
		/// Represents info searcher context.
		/// </summary>
		private class InfoSearcherContext
		{
			/// <summary>
			/// Info searcher.
			/// </summary>
			public IInfoSearcher Searcher;

			/// <summary>
			/// Info searcher results.
			/// </summary>
			public ISearchResult Result;

			/// <summary>
			/// Info searcher request.
			/// </summary>
			public SearchRequest Request;

			/// <summary>
			/// Info searcher id.
			/// </summary>
			public int Id = -1;

			/// <summary>
			/// Indicates whether results are relevant.
			/// </summary>
			public bool IsRelevant = false;
		}

		#region Private Methods

		/// <summary>
		/// Clear context and stop searcher if required.
		/// </summary>
		private void ClearContext(InfoSearcherContext context)
		{
			// Unsubscribing means the released searcher and its results no longer reach this
			// controller; the slot's Request is left in place.
			if (context.Result != null)
			{
				context.Result.Results.CollectionChanged -= OnSearcherResultsCollectionChanged;
				context.Result = null;
			}
			if (context.Searcher != null)
			{
				context.Searcher.Completed -= OnSearcherCompleted;
				context.Searcher.Cancelled -= OnSearcherCancelled;
				context.Searcher.ErrorOccurred -= OnSearcherErrorOccurred;
				context.Searcher = null;
			}
			context.IsRelevant = false;
		}

		/// <summary>
		/// Get context using searcher
		/// </summary>
		private InfoSearcherContext ContextFromInfoSearcher(object infoSearcher)
		{
			var key = infoSearcher as IInfoSearcher;
			if (key == null)
			{
				return null;
			}

			InfoSearcherContext context;
			if (!_infoSearchers.TryGetValue(key, out context))
			{
				return null;
			}

			// Both map entries are removed here, so the slot is claimed by whichever finishing
			// event arrives first.
			_infoSearchers.Remove(key);

			if (context.Result == null)
				_logger.Warn("Null info searcher results");
			else if (!_infoSearcherResults.ContainsKey(context.Result.Results))
				_logger.Warn("Info searcher results are not saved in dictionary");
			else 
				_infoSearcherResults.Remove(context.Result.Results);

			return context;
		}

		/// <summary>
		/// Get context using searcher
		/// </summary>
		private InfoSearcherContext ContextFromInfoSearcherResults(object infoSearcherResults)
		{
			var key = infoSearcherResults as ObservableCollection<ITrack>;
			if (key == null)
			{
				return null;
			}

			InfoSearcherContext context;
			// No removal here, because one search raises many collection events.
			if (!_infoSearcherResults.TryGetValue(key, out context))
			{
				return null;
			}

			return context;
		}

		/// <summary>
		/// Assigns tasks to free searchers from queue
		/// </summary>
		private void GiveWorkForFreeSearchers()
		{
			// Slots are walked in order and each free slot takes the head of the queue. With two
			// free slots and three queued requests, two start and the third waits until a
			// finishing event calls this again. If a start throws, the loop stops and the popped
			// request is not put back.
			if (_isEnabled)
			{
				SearchRequest request;
				foreach (var context in _infoSearchersPool)
				{
					if (context.Searcher == null)
					{
						if (_requestsQueue.Count == 0)
						{
							return;
						}
						request = _requestsQueue.First.Value;
						_requestsQueue.RemoveFirst();
						ProcessSearchRequest(context, request);
					}
				}
			}
		}

		/// <summary>
		/// Process search request
		/// </summary>
		private void ProcessSearchRequest(InfoSearcherContext context, SearchRequest request)
		{
			try
			{
				context.Request = request;
				context.Searcher = _infoSearcherFactory.Create();
				context.Searcher.Completed += OnSearcherCompleted;
				context.Searcher.Cancelled += OnSearcherCancelled;
				context.Searcher.ErrorOccurred += OnSearcherErrorOccurred;

				// Dispatch is by the runtime type name, so a subclass of one of these requests has
				// another name and falls to the default branch.
				switch (context.Request.GetType().Name)
				{
					case "GeneralSearchRequest":
						// Only one general request is allowed until Reset or until its own start
						// fails.
						if (_generalSearchRequest != null)
						{
							throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
						}
						_generalSearchRequest = context.Request as GeneralSearchRequest;
						context.IsRelevant = true;
						context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, null);
						_logger.Debug(string.Format("GeneralSearchRequest \"{0}\" for searcher {1}", _generalSearchRequest.Query, context.Id));
						break;
					case "ContinueSearchRequest":
						// A continue request needs a finished general request, no other continue
						// request in flight, and a last completion that reported more results.
						if (_generalSearchRequest == null)
						{
							throw new InvalidOperationException("General request was not processed. Unable to schedule continue request without general request completed.");
						}
						if (_generalSearchRequest.IsProcessing)
						{
							throw new InvalidOperationException("General request was not finished. Unable to schedule general and continue requests at the same time.");
						}
						if (_continueSearchRequest != null)
						{
							throw new InvalidOperationException("Continue request was already scheduled. Unable to schedule many continue requests at the same time.");
						}
						if (!_hasMoreResults)
						{
							throw new InvalidOperationException("Unable to schedule continue search because there are no search results");
						}
						_continueSearchRequest = context.Request as ContinueSearchRequest;
						context.IsRelevant = true;
						context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, _previousSearchResult);
						_logger.Debug(string.Format("ContinueSearchRequest for searcher {0}", context.Id));
						break;
					case "AlbumSearchRequest":
						// Only needs a general request to be scheduled, not finished; IsRelevant
						// stays false, so its tracks are appended as not relevant.
						if (_generalSearchRequest == null)
						{
							throw new InvalidOperationException("General query was not scheduled. Unable to schedule album request without general request scheduled.");
						}
						var albumSearchRequest = context.Request as AlbumSearchRequest;
						context.Result = context.Searcher.Initialize(albumSearchRequest.Artist, albumSearchRequest.Album, albumSearchRequest.Tracks);
						_logger.Debug(string.Format("AlbumSearchRequest \"{0} - {1}\" for searcher {2}", albumSearchRequest.Artist, albumSearchRequest.Album, context.Id));
						break;
					default:
						throw new InvalidOperationException(string.Format("Request has unknown type name \"{0}\"", context.Request.GetType().Name));
				}
				// Handlers and map entries are set before StartProcessing and Start, so events
				// raised as soon as the searcher starts can already find the slot.
				context.Result.Results.CollectionChanged += OnSearcherResultsCollectionChanged;
				_infoSearchers.Add(context.Searcher, context);
				_infoSearcherResults.Add(context.Result.Results, context);
				_previousSearchResult = context.Result;
				context.Request.StartProcessing();
				_logger.Debug(string.Format("Searcher Started {0}", context.Id));
				context.Searcher.Start();
			}
			catch
			{
				// Undoes the partial start: the request is ended, its general or continue marker
				// is cleared so another can be scheduled, and the slot is freed before the
				// exception is rethrown.
				if (context.Request != null)
				{
					context.Request.EndProcessing();
					if (context.Request == _generalSearchRequest)
					{
						_generalSearchRequest = null;
					}
					else if (context.Request == _continueSearchRequest)
					{
						_continueSearchRequest = null;
					}
				}
				_logger.Debug(string.Format("Failed to start searcher {0}", context.Id));
				ClearContext(context);
				throw;
			}
		}

		/// <summary>
		/// Notify request object, clear context, give new work to all free searchers
		/// </summary>
		private Exception FinalizeSearchRequestProcessing(InfoSearcherContext context)
		{
			// Returns the exception instead of throwing it, so the calling handler can release the
			// lock first and then report it through ErrorOccurred; errors from starting the next
			// queued requests come back this way too.
			try
			{
				context.Request.EndProcessing();
				// Clearing the continue marker allows the next continue request, while the general
				// marker is kept.
				if (context.Request == _continueSearchRequest)
				{
					_continueSearchRequest = null;
				}
				ClearContext(context);
				GiveWorkForFreeSearchers();
			}
			catch (Exception exception)
			{
				return exception;
			}
			return null;
		}

		#endregion

		#region Handlers - searcher

		/// <summary>
		/// Handles completed event for info searcher
		/// </summary>
		private void OnSearcherCompleted(object sender, InfoSearcherCompletedEventArgs eventArgs)
		{
			Exception exception = null;
			InfoSearcherContext context = null;
			SearchRequest request = null;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(_thisLock, ref lockTaken);
				context = ContextFromInfoSearcher(sender);
				if (context == null)
				{
					_logger.Warn("Unable to detect InfoSearcherContext");
					return;
				}
				_logger.Debug(string.Format("OnSearcherCompleted {0}", context.Id));
				// Album completions leave _hasMoreResults unchanged.
				if (context.Request is GeneralSearchRequest || context.Request is ContinueSearchRequest)
				{
					_hasMoreResults = eventArgs.HasMoreResults;
				}
				// The request is kept first: finalizing may hand this slot to a waiting request.
				request = context.Request;
				exception = FinalizeSearchRequestProcessing(context);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_thisLock);
				}
			}
			// The completion and any error are reported outside the lock, so a listener can
			// enqueue new requests without blocking.
			request.NotifyOnCompleted(eventArgs.HasMoreResults);
			if (exception != null)
			{
				_logger.Debug(string.Format("Error {0}", exception.Message));
				EventsHelper.Raise(ErrorOccurred, exception);
			}
		}

		/// <summary>
		/// Handles cancelled event for info searcher
		/// </summary>
		private void OnSearcherCancelled(object sender, EventArgs eventArgs)
		{
			Exception exception = null;
			InfoSearcherContext context = null;
			SearchRequest request = null;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(_thisLock, ref lockTaken);
				context = ContextFromInfoSearcher(sender);
				if (context == null)
				{
					_logger.Warn("Unable to detect InfoSearcherContext");
					return;
				}
				_logger.Debug(string.Format("OnSearcherCancelled {0}", context.Id));
				// The request is kept first: finalizing may hand this slot to a waiting request.
				request = context.Request;
				exception = FinalizeSearchRequestProcessing(context);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_thisLock);
				}
			}
			// The cancellation is reported outside the lock, after the slot has been freed.
			request.NotifyOnCancelled();
			if (exception != null)
			{
				_logger.Debug(string.Format("Error {0}", exception.Message));
				EventsHelper.Raise(ErrorOccurred, exception);
			}
		}

		/// <summary>
		/// Handles error occurred event for info searcher
		/// </summary>
		private void OnSearcherErrorOccurred(object sender, ErrorOccurredEventArgs args)
		{
			Exception exception = null;
			InfoSearcherContext context = null;
			SearchRequest request = null;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(_thisLock, ref lockTaken);
				context = ContextFromInfoSearcher(sender);
				if (context == null)
				{
					_logger.Warn("Unable to detect InfoSearcherContext");
					return;
				}
				_logger.Debug(string.Format("OnSearcherErrorOccurred {0}; Exception: \"{1}\"", context.Id, args.Exception));
				// The request is kept first: finalizing may hand this slot to a waiting request.
				request = context.Request;
				exception = FinalizeSearchRequestProcessing(context);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_thisLock);
				}
			}
			// The searcher's own error goes to the request, while errors from finalizing go to
			// ErrorOccurred.
			request.NotifyOnErrorOccurred(args.Exception);
			if (exception != null)
			{
				_logger.Debug(string.Format("Error {0}", exception.Message));
				EventsHelper.Raise(ErrorOccurred, exception);
			}
		}

		/// <summary>
		/// Detect new track and add new track
		/// </summary>
		private void OnSearcherResultsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			// Removals, replacements and resets of the results collection are ignored.
			if (args.Action != NotifyCollectionChangedAction.Add)
			{
				return;
			}

			bool lockTaken = false;
			InfoSearcherContext context;
			try
			{
				Monitor.Enter(_thisLock, ref lockTaken);
				context = ContextFromInfoSearcherResults(sender);
				if (context == null)
				{
					_logger.Warn("Unable to detect InfoSearcherContext");
					return;
				}

				try
				{
					// Tracks that arrive after the request has ended or the searcher has stopped
					// searching are not appended.
					if (context.Request != null && context.Request.IsProcessing && context.Searcher.IsSearching)
					{
						foreach (ITrack trackResult in args.NewItems)
						{
							_logger.Debug(String.Format("AppendTrack: {0} - {1}({2}) using searcher {3}", trackResult.ArtistName, trackResult.TrackName, trackResult.AlbumName, context.Id));
							AppendTrack(trackResult, context);
						}
					}
				}
				catch (Exception ex)
				{
					// The exception is logged and swallowed; it also ends the loop, so the
					// remaining tracks of that batch are skipped.
					_logger.Warn("Exception \"{0}\" has occurred while appending new tracks", ex.Message);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(_thisLock);
				}
			}
		}

		/// <summary>
		/// Appends track
		/// </summary>
		private void AppendTrack(ITrack track, InfoSearcherContext context)
		{
			var request = context.Request;
			if (request != null && request is ContinueSearchRequest)
			{
				// The first track of each new continue request takes the album snapshot.
				if (_currentContinueSearchRequest != request)
				{
					_lastSearchAlbums = _searchResult.Albums.ToArray();
					_currentContinueSearchRequest = request;
				}
			}
			var album = _searchResult.FindAlbumForTrack(track);
			// With albums A and B present before a continue request, its track of B is dropped and
			// its track of new album C is kept; a later track of C is also kept because the
			// snapshot is not refreshed.
			if (request != null && request is ContinueSearchRequest && _lastSearchAlbums.Contains(album))
			{
				return;
			}
			// IsRelevant is true for general and continue requests and false for album requests.
			_searchResult.AppendTrack(track, context.IsRelevant);
		}

		#endregion
	}
}
