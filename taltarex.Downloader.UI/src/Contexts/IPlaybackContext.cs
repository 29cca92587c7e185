using System;
using taltarex.Downloader.UI.Playback;

namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// Contains shared controls on Playback functionality
	/// </summary>
	public interface IPlaybackContext : IDisposable
	{
		/// <summary>
		/// A single player shared across tracks, exposed through a disposable context.
		/// </summary>
		ITrackPlayer Player { get; }
	}
}
