namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// The seven contexts the application is built from; view models reach every shared service
	/// through it.
	/// </summary>
	public interface IApplicationContext
	{
		IGlobalContext GlobalContext { get; }

		ISearchContext SearchContext { get; }

		IDownloadContext DownloadContext { get; }

		IPlaybackContext PlaybackContext { get; }

		IHistoryContext HistoryContext { get; }

		IStatisticsContext StatisticsContext { get; }

		IPaidFeaturesContext PaidFeaturesContext { get; }
	}
}
