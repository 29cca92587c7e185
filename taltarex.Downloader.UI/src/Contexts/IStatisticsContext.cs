using taltarex.Downloader.SCollector;

namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// The statistics collector of this run, whether this is the first run for the user, and the
	/// experiment case the user was drawn into.
	/// </summary>
	public interface IStatisticsContext
	{
		IStatisticsCollector Collector { get; }

		bool IsFirstStart { get; }

		ExperimentCase CurrentCase { get; }
	}
}
