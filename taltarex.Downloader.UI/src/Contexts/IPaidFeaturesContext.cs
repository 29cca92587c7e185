using taltarex.Downloader.UI.Licensing;

namespace taltarex.Downloader.UI.Contexts
{
	//paid features context
	//contains the object that checks if the Premium license is active right now
	public interface IPaidFeaturesContext
	{
		/// <summary>
		/// At startup the app calls UpdateLicense on this before the main window is shown.
		/// </summary>
		LicenseChecker LicenseChecker { get; }
		void BuyAlbumDownloadFeature();
	}
}
