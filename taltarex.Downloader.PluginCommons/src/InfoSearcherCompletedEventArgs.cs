using System;

namespace taltarex.Downloader.PluginCommons
{
    public class InfoSearcherCompletedEventArgs: EventArgs
    {
        /// <summary>
        /// True when a further page exists, which Initialize with this result as previous gives.
        /// </summary>
        public readonly bool HasMoreResults;

        public InfoSearcherCompletedEventArgs(bool hasMoreResults)
        {
            this.HasMoreResults = hasMoreResults;
        }
    }
}
