/*
 * Backs the settings screen. Most properties read and write straight through to the shared
 * UserSettings and SystemSettings objects from the global context, and raise change notifications
 * only when the stored value changes. The constructor must assign the context and settings before
 * InitializeLanguages, because that call sets CurrentLanguage, whose setter pushes the culture
 * into the TranslationManager and writes it back to UserSettings. Update checking has two steps:
 * the first CheckForUpdateCommand run starts the ProgramUpdateChecker and mirrors its IsChecking
 * and HasUpdate into this object, and once the checker reports completion or an error, HasChecked
 * is set and later runs open the translated update address instead. The remaining commands open a
 * folder picker, restart the process or open a fixed web page.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Common.Commands;
using taltarex.Downloader.UI.Contexts;
using taltarex.Downloader.UI.Settings;
using taltarex.Downloader.UI.Tools;
using taltarex.Tools;

namespace taltarex.Downloader.UI.ViewModels
{
    internal class SettingsViewModel : UiSyncedViewModel
    {
        #region Const

        /// <summary>
        /// Opened by FollowUsOnFacebookCommand through Process.Start, which hands the address to
        /// the system's default handler.
        /// </summary>
        private const string pelrirenFacebookPage = @"http://www.facebook.com/examplemusicpage";
      
        #endregion Const

        #region Fields

        /// <summary>
        /// Holds the last folder passed through the SaveToFolder setter and starts empty. Only that
        /// setter's equality check uses it; the getter reads UserSettings.
        /// </summary>
        private string _saveToFolder = string.Empty;




        private DelegateCommand _browserDialogToSaveFolder;
        private DelegateCommand _restartApplication;
        private IApplicationContext _applicationContext;
        private UserSettings _userSettings;
        private SystemSettings _systemSettings;

        /// <summary>
        /// This field and the other backing fields below hold the last value written through their
        /// properties, but the getters read the settings objects and not these fields.
        /// </summary>
        private Boolean _isSaveToFolder;
        private Boolean _isCreateDirectoryStructureForAlbum;
        private Int32 _limitOfSpeedDownload;

        private Boolean _isVkContentEnabled;
        private Boolean _isYoutubeContentEnabled;

        /// <summary>
        /// The selected entry of SupportedLanguages. It stays null until a language matching the
        /// stored culture is found.
        /// </summary>
        private LanguageDescription _currentLanguage;
        /// <summary>
        /// The language chosen at construction from the stored culture. Later CurrentLanguage
        /// changes do not update it.
        /// </summary>
        private LanguageDescription _loadedLanguage;

        /// <summary>
        /// Set once an update check has finished or failed. After that, CheckForUpdateCommand opens
        /// the update page instead of checking again.
        /// </summary>
        private Boolean _hasChecked;

        
        private Boolean _isUpdateChecking;
        private Boolean _hasUpdate;

        /// <summary>
        /// Created in the constructor, but no check starts until CheckForUpdateExecute runs.
        /// </summary>
        private ProgramUpdateChecker _programUpdateChecker;

        private DelegateCommand _checkForUpdateCommand;
        private DelegateCommand _followUsOnFacebookCommand;
        #endregion

        #region Ctors

        public SettingsViewModel(IApplicationContext applicationContext)
           : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
                throw new ArgumentNullException("applicationContext");

            _applicationContext = applicationContext;

            // Only UserSettings is checked here; SystemSettings is taken as given.
            if (applicationContext.GlobalContext.UserSettings == null)
                throw new NullReferenceException("UserSettings");

            _userSettings = _applicationContext.GlobalContext.UserSettings;
            _systemSettings = _applicationContext.GlobalContext.SystemSettings;
            // The stored choice is kept.
            _isCreateDirectoryStructureForAlbum = _userSettings.IsCreateDirectoryStructureForAlbum;
            // InitializeLanguages replaces this empty collection with a new one, which the
            // property's private setter allows.
            SupportedLanguages = new ObservableCollection<LanguageDescription>();
            _hasChecked = false;
            // This must run after _applicationContext and _userSettings are set, because it
            // assigns CurrentLanguage and that setter uses both.
            InitializeLanguages();
            _programUpdateChecker = new ProgramUpdateChecker();
        }

        #endregion Ctors

        #region Properties
      

        /// <summary>
        /// Mirrors ProgramUpdateChecker.IsChecking through OnProgramUpdateCheckerPropertyChanged.
        /// </summary>
        public Boolean IsUpdateChecking
        {
            get
            {
                return _isUpdateChecking;
            }
            set
            {
                if (_isUpdateChecking == value)
                    return;
                _isUpdateChecking = value;
                NotifyPropertyChanged("IsUpdateChecking");
            }
        }

        /// <summary>
        /// Mirrors ProgramUpdateChecker.HasUpdate. Once it is true, CheckForUpdateExecute opens the
        /// update page directly.
        /// </summary>
        public Boolean HasUpdate
        {
            get
            {
                return _hasUpdate;
            }
            set
            {
                if (_hasUpdate == value)
                    return;
                _hasUpdate = value;
                NotifyPropertyChanged("HasUpdate");
            }
        }

         

        public String SaveToFolder
        {
            get
            {
                return _userSettings.SaveToFolder;
            }
            set
            {
                // The comparison uses _saveToFolder, the last value set here, and not the stored
                // setting the getter returns. E.g. if the stored path is C:\Music and the field is
                // still empty, setting C:\Music writes it again and raises a notification.
                if (_saveToFolder == value)
                    return;
                _saveToFolder = value;
                _userSettings.SaveToFolder = _saveToFolder;
                NotifyPropertyChanged("SaveToFolder");
            }
        }

        public Boolean IsSaveToFolderAutomatically
        {
            get
            {
                return _userSettings.IsSaveToFolderAutomatically;
            }
            set
            {
                // The value is compared with the stored setting, so writing the current value does
                // nothing and raises no notification.
                if (_userSettings.IsSaveToFolderAutomatically == value)
                    return;
                _isSaveToFolder = value;
                _userSettings.IsSaveToFolderAutomatically = _isSaveToFolder;
                NotifyPropertyChanged("IsSaveToFolderAutomatically");
            }
        }

        public Boolean IsCreateDirectoryStructureForAlbum
        {
            get
            {
                return _userSettings.IsCreateDirectoryStructureForAlbum;
            }
            set
            {
                if (_userSettings.IsCreateDirectoryStructureForAlbum == value)
                    return;
                _isCreateDirectoryStructureForAlbum = value;
                _userSettings.IsCreateDirectoryStructureForAlbum = _isCreateDirectoryStructureForAlbum;
                NotifyPropertyChanged("IsCreateDirectoryStructureForAlbum");
            }
        }

        public Int32 LimitOfSpeedDownload
        {
            get
            {
                return _userSettings.LimitOfSpeedDownload;
            }
            set
            {
                // No range check is made here: any value is stored as given, and only the
                // same-value case returns early.
                if (_userSettings.LimitOfSpeedDownload == value)
                    return;
                _limitOfSpeedDownload = value;
                _userSettings.LimitOfSpeedDownload = _limitOfSpeedDownload;
                NotifyPropertyChanged("LimitOfSpeedDownload");
            }
        }

        public Boolean IsVkContentEnabled
        {
            get
            {
                // A null stored value, meaning the setting was never set, counts as enabled.
                return _systemSettings.IsVkContentEnabled ?? true;
            }
            set
            {
                // Nullable<bool> is compared with bool here. When the setting is null, even true
                // differs, so true is stored explicitly and a notification is raised although the
                // getter already returned true.
                if (_systemSettings.IsVkContentEnabled == value)
                    return;
                _isVkContentEnabled = value;
                _systemSettings.IsVkContentEnabled = _isVkContentEnabled;
                NotifyPropertyChanged("IsVkContentEnabled");
            }
        }

        public Boolean IsYoutubeContentEnabled
        {
            get
            {
                // Follows the same rule as IsVkContentEnabled: null counts as enabled, and setting
                // true while the stored value is null writes it explicitly.
                return _systemSettings.IsYoutubeContentEnabled ?? true;
            }
            set
            {
                if (_systemSettings.IsYoutubeContentEnabled == value)
                    return;
                _isYoutubeContentEnabled = value;
                _systemSettings.IsYoutubeContentEnabled = _isYoutubeContentEnabled;
                NotifyPropertyChanged("IsYoutubeContentEnabled");
            }
        }




        public ObservableCollection<LanguageDescription> SupportedLanguages { get; private set; }

        public LanguageDescription CurrentLanguage
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                // At construction _currentLanguage is still null. If no supported language matches
                // the stored culture, FirstOrDefault yields null, this returns early, and neither
                // the translator nor the settings are touched.
                if (_currentLanguage == value)
                    return;

                _currentLanguage = value;
                // First switches the live UI language using the entry's culture name, then
                // notifies, then saves the name to UserSettings.Culture, which
                // CheckForUpdateExecute later reads.
                _applicationContext.GlobalContext.TranslationManager.CurrentLanguage = CultureInfo.GetCultureInfoByIetfLanguageTag(_currentLanguage.CultureName);
                NotifyPropertyChanged("CurrentLanguage");
                _userSettings.Culture = _currentLanguage.CultureName;
            }
        }

        public Boolean HasChecked
        {
            get
            {
                return _hasChecked;
            }
            set
            {
                if (_hasChecked == value)
                    return;

                _hasChecked = value;
                NotifyPropertyChanged("HasChecked");
            }
        }

        public string ProgramVersion
        {
            get
            {
                // Returns the version of the assembly holding this class with all four parts, e.g.
                // 1.2.3.4.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Each command here is created on first read, and the same instance is returned
        /// afterwards.
        /// </summary>
        public ICommand CheckForUpdateCommand
        {
            get
            {
                if (_checkForUpdateCommand == null)
                {
                    _checkForUpdateCommand = new DelegateCommand(CheckForUpdateExecute);
                }
                return _checkForUpdateCommand;
            }
        }

        public ICommand FollowUsOnFacebookCommand
        {
            get
            {
                if (_followUsOnFacebookCommand == null)
                {
                    _followUsOnFacebookCommand = new DelegateCommand(FollowUsOnFacebookExecute);
                }
                return _followUsOnFacebookCommand;
            }
        }

        public ICommand BrowserDialogToSaveFolder
        {
            get
            {
                if (_browserDialogToSaveFolder == null)
                {
                    _browserDialogToSaveFolder = new DelegateCommand(BrowserDialogToSaveFolderCommandExecute);
                }
                return _browserDialogToSaveFolder;
            }
        }

        public ICommand RestartApplication
        {
            get
            {
                if (_restartApplication == null)
                {
                    _restartApplication = new DelegateCommand(RestartApplicationCommandExecute);
                }
                return _restartApplication;
            }
        }
        #endregion Commands

        #region ProtectedMethods

        /// <summary>
        /// Copies the two checker properties the view binds to and ignores every other property
        /// name. Events whose sender is not a ProgramUpdateChecker are ignored too.
        /// </summary>
        private void OnProgramUpdateCheckerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var programUpdateChecker = sender as ProgramUpdateChecker;
            if (programUpdateChecker != null)
            {
                if (e.PropertyName == "IsChecking")
                {
                    IsUpdateChecking = programUpdateChecker.IsChecking;
                }
                else if (e.PropertyName == "HasUpdate")
                {
                    HasUpdate = programUpdateChecker.HasUpdate;
                }
            }
        }

        /// <summary>
        /// Detaches the completion and error handlers so each check reports only once; the
        /// PropertyChanged handler stays attached.
        /// </summary>
        private void OnProgramUpdateCheckerCompleted(object sender, EventArgs e)
        {
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;
            HasChecked = true;
        }

        /// <summary>
        /// Handled exactly like completion: a failed check still sets HasChecked, so the next
        /// command run opens the update page instead of retrying.
        /// </summary>
        private void OnProgramUpdateCheckerErrorOccurred(object sender, EventArgs e)
        {
            _programUpdateChecker.Completed -= OnProgramUpdateCheckerCompleted;
            _programUpdateChecker.ErrorOccurred -= OnProgramUpdateCheckerErrorOccurred;
            HasChecked = true;
        }

        #endregion ProtectedMethods

        #region PrivateMethods

        /// <summary>
        /// The dialog opens at the stored folder, with a caption translated from the
        /// wndSavePathCaption key.
        /// </summary>
        private void BrowserDialogToSaveFolderCommandExecute()
        {
            var folder = new FolderBrowserDialog
            {
                SelectedPath = _userSettings.SaveToFolder,
                ShowNewFolderButton = true,
                Description = (string)_applicationContext.GlobalContext.TranslationManager.Translate("wndSavePathCaption") 
            };
            
            // Only an OK result changes the setting, and the change goes through SaveToFolder so
            // the view is notified.
            if (folder.ShowDialog() == DialogResult.OK)
            {
                SaveToFolder = folder.SelectedPath;
            }
            else
            {
                folder.SelectedPath = _userSettings.SaveToFolder;
            }
        }

        /// <summary>
        /// The entry assembly's file is started by its full path, and then the current instance
        /// shuts down.
        /// </summary>
        private static void RestartApplicationCommandExecute()
        {

            var location = Assembly.GetEntryAssembly().Location;
            if (location != null)
                Process.Start(location);
            // Shutdown runs even when no location was found, in which case the application simply
            // closes and no new instance starts.
            System.Windows.Application.Current.Shutdown();
        }

        private void CheckForUpdateExecute()
        {

            // Once a check has completed or failed, or an update was reported, the command opens
            // the download page; otherwise it starts a check. E.g. on the first click HasChecked
            // and HasUpdate are false, so a check starts; after Completed fires, a second click
            // opens the page even if no update was found.
            if (HasChecked || HasUpdate)
            {
                GetNewVersion();
            }
            else
            {
                // The handlers are attached before CheckForUpdates so that no notification raised
                // by the call itself can be missed.
                _programUpdateChecker.Completed += OnProgramUpdateCheckerCompleted;
                _programUpdateChecker.ErrorOccurred += OnProgramUpdateCheckerErrorOccurred;

                _programUpdateChecker.PropertyChanged += OnProgramUpdateCheckerPropertyChanged;
                // The running assembly version and the stored culture are the two inputs passed to
                // the check.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // The stored culture, which CurrentLanguage holds when it matches a supported one.
                var language =CultureInfo.GetCultureInfoByIetfLanguageTag(_userSettings.Culture);
                _programUpdateChecker.CheckForUpdates(version, language);
                    
            }

        }
        private void FollowUsOnFacebookExecute()
        {
            Process.Start(pelrirenFacebookPage);          
         }
        

        private void InitializeLanguages()
        {
            SupportedLanguages = LanguageDescription.InitializeLanguages();
            // Picks the entry whose CultureName exactly equals the stored culture. Assigning it
            // through the property applies it to the TranslationManager.
            CurrentLanguage = SupportedLanguages.FirstOrDefault(lang => lang.CultureName == _userSettings.Culture);
            _loadedLanguage = CurrentLanguage;
        }       
      
        private void GetNewVersion()
        {
           // The update address is looked up in the translation table under GetUpdateUrl, so it
           // follows the current language.
           var url = (string)_applicationContext.GlobalContext.TranslationManager.Translate("GetUpdateUrl");
           Process.Start(url);

        }

        #endregion PrivateMethods
    }
}
