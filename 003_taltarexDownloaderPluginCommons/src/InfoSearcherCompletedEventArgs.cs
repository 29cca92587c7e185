using System;

namespace taltarex.Downloader.PluginCommons
{
    public class InfoSearcherCompletedEventArgs: EventArgs
    {
        /// <summary>
        /// Index to pass as nextSearchIndex to Initialize for the following page; null when the
        /// code gives no further page.
        /// </summary>
        public readonly int? NextSearchIndex;

        public InfoSearcherCompletedEventArgs(int? nextSearchIndex)
        {
            this.NextSearchIndex = nextSearchIndex;
        }
    }
}
