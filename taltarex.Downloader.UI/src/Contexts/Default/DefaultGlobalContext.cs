/*
 * Creates the shared user and system settings objects backed by registry paths, captures the
 * dispatcher of the thread that builds it, and points the translation manager singleton at the UI
 * resource manager.
 */
using System.Windows.Threading;

namespace taltarex.Downloader.UI.Contexts.Default
{
    internal class DefaultGlobalContext : IGlobalContext
    {
        private const string RegistryPathUserSettings = @"SOFTWARE\PelriRen\UserSettings";
        private const string RegistryPathSystemSettings = @"SOFTWARE\PelriRen\SystemSettings";
        private const string RegistryPathSystemSettingsLicense = @"SOFTWARE\Classes\CLSID\{130F8154-E804-4BD5-A07B-35BE69039715}";

        public DefaultGlobalContext()
        {
            InitializeContext();
        }

        public taltarex.Downloader.UI.Settings.UserSettings UserSettings { get; private set; }
        public taltarex.Downloader.UI.Settings.SystemSettings SystemSettings { get; private set; }

        public Dispatcher MainDispatcher { get; private set; }

        public LanguageManager.TranslationManager TranslationManager { get; private set; }

        private void InitializeContext()
        {
            UserSettings = new Settings.UserSettings(RegistryPathUserSettings);
            SystemSettings = new Settings.SystemSettings(RegistryPathSystemSettings, RegistryPathSystemSettingsLicense);

            // Dispatcher.CurrentDispatcher returns the calling thread's dispatcher, so
            // MainDispatcher is the UI dispatcher only if this context is constructed on the UI
            // thread.
            MainDispatcher = Dispatcher.CurrentDispatcher;

            // The provider is set on the shared instance before the property is assigned, so every
            // user of TranslationManager.Instance sees the same provider.
            LanguageManager.TranslationManager.Instance.TranslationProvider = new LanguageManager.ResxTranslationProvider(taltarex_Downloader_UI.ResourceManager);
            TranslationManager = LanguageManager.TranslationManager.Instance;
        }
    }
}
