using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace taltarex.Downloader.UI.ViewModels 
{
    public class UiSyncedViewModel : INotifyPropertyChanged 
    {
        public UiSyncedViewModel(Dispatcher uiThreadDispather) 
        {
            if (uiThreadDispather == null)
                throw new ArgumentNullException("uiThreadDispather");

            this.UiThreadDispatcher = uiThreadDispather;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected Dispatcher UiThreadDispatcher
        {
            get;
            private set;
        }

        /// <summary>
        /// Can be called from any thread. It only queues the notification on the dispatcher and
        /// returns before handlers run. The handler list is read when the queued action runs, not
        /// at the call. The priority is named (Normal, the default) because Mono's dispatcher has
        /// only that form of BeginInvoke.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            this.UiThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var handler = this.PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs(propertyName));
                }));
        }
    }
}
