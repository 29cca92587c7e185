using System.Windows.Threading;
using taltarex.Downloader.UI.LanguageManager;
using taltarex.Downloader.UI.Settings;

namespace taltarex.Downloader.UI.Contexts
{
	/// <summary>
	/// What every part of the interface shares: the stored settings, the UI thread's dispatcher
	/// and the translations.
	/// </summary>
	public interface IGlobalContext
	{
		UserSettings UserSettings { get; }

		SystemSettings SystemSettings { get; }

		Dispatcher MainDispatcher { get; }

		TranslationManager TranslationManager { get; }
	}
}
