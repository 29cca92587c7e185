/*
 * Adapts a models-layer cover provider to the plugin ICoverProvider interface. The constructor
 * subscribes to the wrapped provider's cancel, completion and error events, and each handler
 * re-raises the matching event on this wrapper. GetCoverAsync passes requests straight through, so
 * callers listen on the wrapper alone.
 */
using System;
using System.Drawing;

namespace taltarex.Downloader.InfoSearch
{
    public class CoverProviderWrapper : PluginCommons.ICoverProvider
    {
        /// <summary>
        /// Assigned once in the constructor and never null afterwards; every request and event goes
        /// through it.
        /// </summary>
        private taltarex.Models.CoverProvider _coverProvider;

        public event Tools.GenericEventHandler<object, Bitmap> Completed;
        public event Tools.GenericEventHandler<Exception> ErrorOccured;
        public event Tools.GenericEventHandler Cancelled;

        public string ImageUrl
        {
            get
            {
                return _coverProvider.CoverUrl;
            }
        }

        public CoverProviderWrapper(taltarex.Models.CoverProvider coverProvider)
        {
            // Checked before subscribing, so a null provider fails here rather than at the first
            // cover request.
            if (coverProvider == null)
            {
                throw new ArgumentNullException("coverProvider");
            }
            _coverProvider = coverProvider;
            _coverProvider.Cancelled += OnCoverProviderCancelled;
            _coverProvider.Completed += OnCoverProviderCompleted;
            _coverProvider.ErrorOccured += OnCoverProviderErrorOccured;
        }

        private void OnCoverProviderErrorOccured(object sender, EventArgs e)
        {
            Tools.EventsHelper.Raise<Exception>(ErrorOccured, null);
        }

        private void OnCoverProviderCompleted(object sender, Bitmap image)
        {
            // The sender becomes this wrapper rather than the inner provider, so listeners see the
            // plugin-facing object.
            Tools.EventsHelper.Raise<object, Bitmap>(Completed, this, image);
        }

        private void OnCoverProviderCancelled(object sender, EventArgs e)
        {
            Tools.EventsHelper.Raise(Cancelled);
        }

        #region ICoverProvider

        public void GetCoverAsync(string albumName, string artistName)
        {
            // Returns no cover itself; the outcome reaches callers only through the events relayed
            // above.
            _coverProvider.GetCoverAsync(albumName, artistName);
        }

        #endregion ICoverProvider
    }
}
