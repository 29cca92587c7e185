/*
 * Builds the track player. One SleeperPlayer instance is registered under every content source key
 * and combined with the content load controller in a TrackPlayer. Disposing the context disposes
 * that shared player.
 */
using System;
using System.Collections.Generic;
using taltarex.Downloader.Playback;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.UI.Playback;
using taltarex.Downloader.UI.Search;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultPlaybackContext : IPlaybackContext, IDisposable
    {
        private const int ActiveContentSearchersMax = 1;

        /// <summary>
        /// Kept in a field because the dictionary holds the same instance three times; disposing it
        /// once through this field releases it for every key.
        /// </summary>
        private SleeperPlayer _player;

        public DefaultPlaybackContext(IContentLoadController contentLoadController)
        {
            InitializeContext(contentLoadController);
        }

        public ITrackPlayer Player { get; private set; }

        private void InitializeContext(IContentLoadController contentLoadController)
        {
            Dictionary<object, IContentPlayer> players = GetPlayers();
            if (players == null || players.Count == 0)
            {
                throw new ContextInitializationException("DefaultPlaybackContext", "Players not found");
            }

            Player = new TrackPlayer(players, contentLoadController);
        }
        
        private Dictionary<object, IContentPlayer> GetPlayers()
        {
            var players = new Dictionary<object, IContentPlayer>();

            _player = new SleeperPlayer();
            // The keys are the same host strings the download context uses for its downloaders,
            // plus "HistoryStorageProvider".
            players.Add("vk.com", _player);
            players.Add("youtube.com", _player);
            players.Add("HistoryStorageProvider", _player);

            return players;
        }

        public void Dispose()
        {
            if (_player != null)
            {
                _player.Dispose();
                _player = null;
            }

            GC.SuppressFinalize(this);
        }
    }
}
