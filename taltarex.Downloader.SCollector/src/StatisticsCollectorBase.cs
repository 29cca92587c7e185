/*
 * Provides the queueing core shared by the collectors, in a producer/consumer pattern.
 * CollectEvent stamps each event with its offset from the session start, queues it under a lock
 * and wakes the background worker started in the constructor. The worker peeks at the head, calls
 * the subclass's SendEvent, and dequeues only on success, so events go out in order. The first
 * event after construction or after SessionEnd starts a new session id and start time.
 * WaitForFlush exposes a manual-reset event that is reset on each enqueue and set when the worker
 * finds the queue empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace taltarex.Downloader.SCollector
{
    /// <summary>
    /// Senders transmit these names via ToString, so renaming a member changes the value reported
    /// to the servers.
    /// </summary>
    public enum EventType
    {
        SessionBegin,
        SessionEnd,
        Search,
        SearchContinued,
        SearchMoreTracks,
        SearchInHistory,
        SearchNothingFound,
        DownloadTrackStart,
        DownloadAlbumStart,
        DownloadTrackStartActual,
        DownloadTrackOk,
        DownloadTrackFailed,
        DownloadTrackNotAvailable,
        DownloadTrackCancel,
        PlaybackStartRemote,
        PlaybackStartLocal,
        PlaybackEnough,
        PlaybackShort,
        PlaybackTrackNotAvailable,
        PlaybackError,
        BuyAlbumShown,
        BuyAlbumClick,
        IsYoutubeEnabled,
        IsVkEnabled,
        FeatureState,
        ExperimentName,
        DistributionName,
        Diagnostics,
        ApplicationException,
        UserReportsBadSearch
    }

    /// <summary>
    /// Parsed by name from the registry and sent by name, so the member names are part of the
    /// stored and reported data.
    /// </summary>
    public enum ExperimentCase
    {
        case0,
        case1
    }

    public interface IStatisticsCollector
    {
        EventWaitHandle WaitForFlushHandle { get; }
        EventType LastEventType { get; }

        void CollectEvent(EventType eventType);
        void CollectEvent(EventType eventType, string data);
        bool WaitForFlush(int timeout);
    }

    public interface IStatisticsSender
    {
        /// <summary>
        /// The tuple holds the event type, the offset from the session start, and optional data
        /// that may be null.
        /// </summary>
        bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo);
    }

    public abstract class StatisticsCollectorBase : IStatisticsCollector, IStatisticsSender
    {
        /// <summary>
        /// Guards the queue, the session fields and LastEventType between callers and the worker
        /// thread.
        /// </summary>
        private object _thisLock;
        /// <summary>
        /// Auto-reset, so several Set calls before the worker wakes collapse into one wake-up. The
        /// worker then drains the whole queue, so nothing is lost.
        /// </summary>
        private AutoResetEvent _queueWaitEvent;
        /// <summary>
        /// Starts signaled because the queue starts empty, so WaitForFlush on a fresh collector
        /// returns at once.
        /// </summary>
        private ManualResetEvent _queueEmptyEvent;
        private bool _sessionInitialized;
        protected Guid _userId;
        protected Guid _sessionId;
        private DateTime _sessionStartTime;
        protected string _experimentName;
        protected ExperimentCase _experimentCase;
        private Queue<Tuple<EventType, TimeSpan, string>> _eventsQueue;

        public EventWaitHandle WaitForFlushHandle
        {
            get
            {
                return _queueEmptyEvent;
            }
        }

        public EventType LastEventType
        {
            get;
            private set;
        }

        protected StatisticsCollectorBase(Guid userId, string experimentName, ExperimentCase experimentCase)
        {
            _experimentName = experimentName;
            _experimentCase = experimentCase;
            _thisLock = new object();
            _eventsQueue = new Queue<Tuple<EventType, TimeSpan, string>>();
            _queueWaitEvent = new AutoResetEvent(false);
            _queueEmptyEvent = new ManualResetEvent(true);
            _userId = userId;
            // Provisional values only: _sessionInitialized is false, so the first CollectEvent
            // replaces both.
            _sessionId = Guid.NewGuid();
            _sessionStartTime = DateTime.Now;
            // The worker loops for the lifetime of the object, and nothing here stops it.
            Task.Factory.StartNew(() => ProcessQueue());
        }

        public void CollectEvent(EventType eventType)
        {
            CollectEvent(eventType, null);
        }

        public void CollectEvent(EventType eventType, string data)
        {
            lock (_thisLock)
            {
                // Records the latest collected event, not the latest sent one; it is set even if
                // sending later fails.
                LastEventType = eventType;

                // Reset inside the lock before enqueueing, so a waiter can't see the flushed
                // signal while this event is pending.
                _queueEmptyEvent.Reset();

                if (!_sessionInitialized)
                {
                    _sessionId = Guid.NewGuid();
                    _sessionStartTime = DateTime.Now;
                    _sessionInitialized = true;
                    // A session not opened by SessionBegin gets a data-less SessionBegin queued
                    // ahead of its first event.
                    if (eventType != EventType.SessionBegin)
                    {
                        _eventsQueue.Enqueue(Tuple.Create<EventType, TimeSpan, string>(EventType.SessionBegin, DateTime.Now - _sessionStartTime, null));
                    }
                }
                // Example: an event collected 2.5 s after the session start is stored as
                // 00:00:02.5, and the senders format it as "2500".
                _eventsQueue.Enqueue(Tuple.Create<EventType, TimeSpan, string>(eventType, DateTime.Now - _sessionStartTime, data));
                _queueWaitEvent.Set();

                // The next event after SessionEnd therefore opens a new session with a fresh id,
                // preceded by an implicit SessionBegin unless it is one.
                if (eventType == EventType.SessionEnd)
                    _sessionInitialized = false;
            }
        }

        /// <summary>
        /// Returns true if the queue drained within timeout milliseconds. Timeout.Infinite (-1)
        /// waits without limit.
        /// </summary>
        public bool WaitForFlush(int timeout)
        {
            return _queueEmptyEvent.WaitOne(timeout);
        }

        public abstract bool SendEvent(Tuple<EventType, TimeSpan, string> eventInfo);

        private void ProcessQueue()
        {
            try
            {
                int tryCount;
                do
                {
                    // Blocks until a CollectEvent has signaled since the last wake-up.
                    _queueWaitEvent.WaitOne();

                    // Up to 10 failures per wake-up, with 500 ms pauses, so roughly 5 seconds
                    // before waiting for the next event to try again.
                    tryCount = 10;
                    while (tryCount > 0)
                    {
                        Tuple<EventType, TimeSpan, string> eventInfo = null;
                        lock (_thisLock)
                        {
                            if (_eventsQueue.Count > 0)
                            {
                                // Peek rather than Dequeue, so a failed event stays at the head
                                // and is retried before any later event.
                                eventInfo = _eventsQueue.Peek();
                            }
                            else
                            {
                                // Set under the lock, so it can't race with CollectEvent's Reset
                                // and enqueue.
                                _queueEmptyEvent.Set();
                            }
                        }

                        if (eventInfo == null)
                        { 
                            break;
                        }

                        if (SendEvent(eventInfo))
                        {
                            lock (_thisLock)
                            {
                                _eventsQueue.Dequeue();
                                // Skips the sleep, so successful sends go out back to back.
                                continue;
                            }
                        }
                        else
                        {
                            --tryCount;
                        }
                        // Reached only after a failed send.
                        Thread.Sleep(500);
                    }
                }
                while (true);
            }
            catch (Exception)
            {
            }
        }
    }
}
