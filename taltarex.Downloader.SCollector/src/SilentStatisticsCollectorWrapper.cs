/*
 * Wraps an IStatisticsCollector so that no call ever throws to the caller. Every member catches
 * all exceptions. A RemotingException, as thrown when a remoting peer goes away, clears the inner
 * collector for good. Other exceptions are swallowed and the collector is kept. Once the inner
 * collector is null, members return null, SessionBegin or false, or do nothing.
 */
using System.Threading;

namespace taltarex.Downloader.SCollector
{
    public class SilentStatisticsCollectorWrapper : IStatisticsCollector
    {
        public SilentStatisticsCollectorWrapper(IStatisticsCollector collector)
        {
            // A null collector here gives the defaults from the very first call.
            _collector = collector;
            _lockCollector = new object();
        }

        /// <summary>
        /// volatile so that a clear made by ProcessIpcDisconnect on one thread is seen by readers
        /// on other threads, which don't take the lock.
        /// </summary>
        private volatile IStatisticsCollector _collector;
        private object _lockCollector;

        public EventWaitHandle WaitForFlushHandle
        {
            get
            {
                try
                {
                    // If another thread clears the field between this check and the call below,
                    // the resulting NullReferenceException lands in the general catch and the
                    // default is returned.
                    if (_collector == null)
                    {
                        return null;
                    }

                    return _collector.WaitForFlushHandle;
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    ProcessIpcDisconnect();
                }
                catch
                {
                }
                return null;
            }
        }

        public EventType LastEventType
        {
            get
            {
                try
                {
                    if (_collector == null)
                    {
                        return EventType.SessionBegin;
                    }
                    else
                    {
                        return _collector.LastEventType;
                    }
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                    ProcessIpcDisconnect();
                }
                catch
                {
                }
                return EventType.SessionBegin;
            }
        }

        public void CollectEvent(EventType eventType)
        {
            try
            {
                if (_collector == null)
                {
                    return;
                }
                // Forwards to the inner one-argument overload rather than passing null data
                // itself.
                _collector.CollectEvent(eventType);
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ProcessIpcDisconnect();
            }
            catch
            {
            }
        }

        public void CollectEvent(EventType eventType, string data)
        {
            try
            {
                if (_collector == null)
                {
                    return;
                }
                _collector.CollectEvent(eventType, data);
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ProcessIpcDisconnect();
            }
            catch
            {
            }
        }

        public bool WaitForFlush(int timeout)
        {
            try
            {
                if (_collector == null)
                {
                    return false;
                }
                return _collector.WaitForFlush(timeout);
            }
            catch (System.Runtime.Remoting.RemotingException)
            {
                ProcessIpcDisconnect();
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// _collector is only ever assigned here and in the constructor, so after a disconnect the
        /// wrapper stays inert for the rest of its life.
        /// </summary>
        private void ProcessIpcDisconnect()
        {
            lock (_lockCollector)
            {
                _collector = null;
            }
        }
    }
}
