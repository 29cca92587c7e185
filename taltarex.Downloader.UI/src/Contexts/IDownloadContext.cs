using System.Collections.Generic;
using MyDownloader.Core;
using MyDownloader.Core.Extensions;
using taltarex.Downloader.UI.Search;
using taltarex.Downloader.UI.Tools;

namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// Download-side services shared by view models: the manager, its extensions, the search
	/// results loader and the switch for all download states.
	/// </summary>
	public interface IDownloadContext
	{
		/// <summary>
		/// The integrated MyDownloader's Downloads management interface
		/// </summary>
		IDownloadManager DownloadManager { get; }

		/// <summary>
		/// The set of extensions, that are loaded from MyDownloader's section
		/// e.g. VKAudioSaver Extension should be here
		/// </summary>
		List<IExtension> Extension { get; }

		/// <summary>
		/// The Search results loader controller
		/// </summary>
		IContentLoadController ContentLoadController { get; }

		/// <summary>
		/// THe controller for switching the states of all downloads in the list
		/// </summary>
		DownloadStateController DownloadStateController { get; }
	}
}
