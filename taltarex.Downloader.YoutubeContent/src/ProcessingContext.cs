/*
 * Lets a controller pause, resume or cancel work that a worker thread polls through
 * CheckProcessState. Pausing resets a ManualResetEvent so that the worker blocks on it, and Resume
 * or Cancel sets it again. After waking, the worker throws OperationCanceledException if Cancel
 * was called.
 */
using System.Threading;

namespace taltarex.Downloader.YoutubeContentSearcher
{
    public class ProcessingContext : IProcessingContext
    {
        private CancellationTokenSource _cancellationTokenSource;

        private ManualResetEvent _manualResetEvent;

        private bool _wasSet;

        public ProcessingContext()
        {
            _cancellationTokenSource = new CancellationTokenSource();

            _manualResetEvent = new ManualResetEvent(false);
        }

        public void Pause()
        {
            if (!IsPaused)
            {
                _manualResetEvent.Reset();
                IsPaused = true;
            }
        }

        public void Resume()
        {
            if (IsPaused)
            {
                IsPaused = false;
                _wasSet = _manualResetEvent.Set();
            }
        }

        public void Cancel()
        {
            // The token is cancelled before the event is set, so a worker woken from its pause
            // already sees the cancellation and throws.
            _cancellationTokenSource.Cancel();

            if (IsPaused)
            {
                _manualResetEvent.Set();
            }
        }

        public void CheckProcessState()
        {
            if (IsPaused)
            {
                _manualResetEvent.WaitOne();
            }

            _cancellationTokenSource.Token.ThrowIfCancellationRequested();
        }

        public bool IsPaused { get; set; }
    }
}
