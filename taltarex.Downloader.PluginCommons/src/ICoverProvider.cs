/*
 * Looks up a cover image by album and artist name. GetCoverAsync returns nothing, so the Bitmap,
 * an error or a cancellation arrives through events.
 */
using System;
using System.Drawing;
using taltarex.Tools;

namespace taltarex.Downloader.PluginCommons
{
    public interface ICoverProvider
    {
        void GetCoverAsync(string albumName, string artistName);

        event GenericEventHandler<object, Bitmap> Completed;
        event GenericEventHandler<Exception> ErrorOccured;
        event GenericEventHandler Cancelled;
    }
}
