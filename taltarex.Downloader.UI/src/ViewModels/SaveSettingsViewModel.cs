/*
 * Wraps a SettingsViewModel, built once from the same application context, so that a save-settings
 * view can bind to it; the setter allows swapping in another instance and notifies only when the
 * instance differs.
 */
using System.Runtime.CompilerServices;
using taltarex.Downloader.UI.ViewModels;
using taltarex.Downloader.UI.Contexts;

namespace taltarex.Downloader.UI.ViewModels
{
    internal class SaveSettingsViewModel : UiSyncedViewModel
    {
        public SaveSettingsViewModel(IApplicationContext applicationContext)
            :
                base(applicationContext.GlobalContext.MainDispatcher)
        {
            _settingsViewModel = new SettingsViewModel(applicationContext);
        }

        #region Search Properties

        private SettingsViewModel _settingsViewModel;
        public SettingsViewModel SettingsViewModel
        {
            get { return _settingsViewModel; }
            set
            {
                if (_settingsViewModel != value)
                {
                    _settingsViewModel = value;
                    NotifyPropertyChanged("SettingsViewModel");
                }
            }
        }
        #endregion
    }
}
