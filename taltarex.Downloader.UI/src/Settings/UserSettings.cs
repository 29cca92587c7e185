/*
 * Holds per-user download and playback preferences under one HKEY_CURRENT_USER path. The
 * constructor calls LoadSettings once. LoadSettings fills every field from the registry, or from
 * the Default constants when the path does not exist yet, and it does not create the key. Each
 * setter compares against its cached field and, only on a change, writes that single value through
 * WriteSetting, which creates the key if needed. Values are written as DWORDs or as text depending
 * on the property's type, and LoadSettings converts each kind back.
 */
namespace taltarex.Downloader.UI.Settings
{
    using System;
    using Microsoft.Win32;
    using System.Windows;

    public class UserSettings
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER. LoadSettings opens it read-only, and WriteSetting
        /// opens or creates it.
        /// </summary>
        private string _pathUserSettings;

        //Settings
        #region Simple types - strings
        private const string _saveToFolderKey = "SaveToFolder";
        /// <summary>
        /// Registry value names, one per setting. They must stay the same between LoadSettings and
        /// the setters.
        /// </summary>
        private const string _isSaveToFolderAutomaticallyKey = "IsSaveToFolderAutomatically";
        private const string _isCreateDirectoryStructureForAlbumKey = "IsCreateDirectoryStructureForAlbum";
        private const string _limitOfFilesDownloadKey = "LimitOfFilesDownload";
        private const string _limitOfSpeedDownloadKey = "LimitOfSpeedDownload";
        private const string _isRepeatKey = "IsRepeat";
        private const string _isShuffleKey = "IsShuffle";
        private const string _volumeLevelKey = "VolumeLevel";
        private const string _qualityMusicFindKey = "Quality";
        private const string _cultureKey = "Culture";
        private const string _hasAnyDownloadsCompletedKey = "HasAnyDownloadsCompleted";
        /// <summary>
        /// The two flag defaults use 1 for true and 0 for false. LoadSettings turns them into bools
        /// with Convert.ToBoolean.
        /// </summary>
        private const int DefaultIsSaveToFolderAutomatically = 1;
        private const int DefaultIsCreateDirectoryStructureForAlbum = 1;
        /// <summary>
        /// The file limit is kept as text, matching the string property and its string registry
        /// value.
        /// </summary>
        private const string DefaultLimitOfFilesDownload = "3";
        private const int DefaultLimitOfSpeedDownload = 0;
        private const int DefaultIsRepeat = 0;
        private const int DefaultIsShuffle = 1;
        /// <summary>
        /// The volume default is used when no volume is stored, when the path is missing, or when
        /// parsing yields NaN or infinity.
        /// </summary>
        private const double DefaultVolumeLevel = 75;
        private const string DefaultQualityMusicFind = "AsIs";
        private const string DefaultCulture = "en-US";
        private const bool DefaultHasAnyDownloadsComplete = false;
        #endregion

        /// <summary>
        /// Cached values that the property getters return without reading the registry.
        /// </summary>
        private double _volume;
        private string _qualityMusicFind;
        private int _isShuffle;
        private int _isRepeat;
        private int _limitOfSpeedDownload;
        private string _limitOfFilesDownload;
        private bool _IsCreateDirectoryStructureForAlbum;
        private bool _isSaveToFolderAutomatically;
        private string _saveToFolder;
        private string _culture;
        private bool _hasAnyDownloadsCompleted;

        /// <summary>
        /// Lock object taken around the default assignment in LoadSettings and around each write.
        /// </summary>
        private object _locker = new object();

        public UserSettings(string pathUserSettings)
        {
            _pathUserSettings = pathUserSettings;
            // Fields are loaded before any property is read, so every getter returns a loaded or
            // default value.
            LoadSettings();
        }

        #region Properties

        /// <summary>
        /// DownloadPathProvider uses this folder both as the automatic save folder and as the
        /// starting folder of its dialogs.
        /// </summary>
        public string SaveToFolder
        {
            get { return _saveToFolder; }
            set
            {
                if (_saveToFolder == value) return;
                _saveToFolder = value;
                WriteSetting(_saveToFolderKey, _saveToFolder);
            }
        }

        public bool IsSaveToFolderAutomatically
        {
            get { return _isSaveToFolderAutomatically; }
            set
            {
                if (_isSaveToFolderAutomatically == value) return;
                _isSaveToFolderAutomatically = value;
                // Stored as DWORD 1 or 0. On load, Convert.ToBoolean treats any nonzero number as
                // true.
                WriteSetting(_isSaveToFolderAutomaticallyKey, Convert.ToInt32(_isSaveToFolderAutomatically));
            }
        }

        public bool IsCreateDirectoryStructureForAlbum
        {
            get { return _IsCreateDirectoryStructureForAlbum; }
            set
            {
                if (_IsCreateDirectoryStructureForAlbum == value) return;
                _IsCreateDirectoryStructureForAlbum = value;
                // Stored as DWORD 1 or 0, the same as IsSaveToFolderAutomatically.
                WriteSetting(_isCreateDirectoryStructureForAlbumKey, Convert.ToInt32(_IsCreateDirectoryStructureForAlbum));
            }
        }

        public string LimitOfFilesDownload
        {
            get { return _limitOfFilesDownload; }
            set
            {
                if (_limitOfFilesDownload == value) return;
                _limitOfFilesDownload = value;
                WriteSetting(_limitOfFilesDownloadKey, _limitOfFilesDownload);
            }
        }

        /// <summary>
        /// An int stored as a DWORD. LoadSettings reads it back with Convert.ToInt32, which also
        /// accepts numeric text.
        /// </summary>
        public int LimitOfSpeedDownload
        {
            get { return _limitOfSpeedDownload; }
            set
            {
                if (_limitOfSpeedDownload == value) return;
                _limitOfSpeedDownload = value;
                WriteSetting(_limitOfSpeedDownloadKey, _limitOfSpeedDownload);
            }
        }
        
        /// <summary>
        /// An int flag stored as a DWORD. LoadSettings casts it back with (int), so the stored kind
        /// must stay DWORD.
        /// </summary>
        public int IsRepeat
        {
            get { return _isRepeat; }
            set
            {
                if (_isRepeat == value) return;
                _isRepeat = value;
                WriteSetting(_isRepeatKey, _isRepeat);
            }
        }

        public int IsShuffle
        {
            get { return _isShuffle; }
            set
            {
                if (_isShuffle == value) return;
                _isShuffle = value;
                WriteSetting(_isShuffleKey, _isShuffle);
            }
        }

        /// <summary>
        /// SetValue stores a double as its text. LoadSettings reads it back with double.TryParse.
        /// </summary>
        public double VolumeLevel
        {
            get { return _volume; }
            set
            {
                if (_volume == value) return;
                _volume = value;
                WriteSetting(_volumeLevelKey, _volume);
            }
        }

        public string QualityToFind
        {
            get { return _qualityMusicFind; }
            set
            {
                if (_qualityMusicFind == value) return;
                _qualityMusicFind = value;
                WriteSetting(_qualityMusicFindKey, _qualityMusicFind);
            }
        }

        public string Culture
        {
            get { return _culture; }
            set
            {
                if (_culture == value) return;
                _culture = value;
                WriteSetting(_cultureKey, _culture);
            }
        }

        /// <summary>
        /// SetValue stores a bool as the text "True" or "False", and Convert.ToBoolean on that text
        /// reads it back.
        /// </summary>
        public bool HasAnyDownloadsCompleted
        {
            get { return _hasAnyDownloadsCompleted; }
            set
            {
                if (_hasAnyDownloadsCompleted == value) return;
                _hasAnyDownloadsCompleted = value;
                WriteSetting(_hasAnyDownloadsCompletedKey, _hasAnyDownloadsCompleted);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// CreateSubKey creates the path when LoadSettings found none, so the first changed setting
        /// creates the key. Exceptions are swallowed, and the cached field keeps its new value
        /// either way.
        /// </summary>
        private void WriteSetting(string key, object value)
        {
            try
            {
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(_pathUserSettings))
                {
                    lock (_locker)
                    {
                        reg.SetValue(key, value);
                        reg.Close();
                    }
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Fills all fields, from the registry when the path exists and from the defaults
        /// otherwise. Individual missing values fall back to their own defaults.
        /// </summary>
        private void LoadSettings()
        {
            // The user's My Music folder is the default save folder, used both when no key exists
            // and when SaveToFolder is missing.
            string defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            // Opened read-only. OpenSubKey returns null when the path does not exist, for example
            // on first run.
            RegistryKey Regedit = Registry.CurrentUser.OpenSubKey(_pathUserSettings, false);

            if (null == Regedit)
            {
                // Only fields are set here, so nothing is written and the registry stays empty
                // until a setter changes a value.
                lock (_locker)
                {
                    _saveToFolder = defaultPath;
                    _isSaveToFolderAutomatically = Convert.ToBoolean(DefaultIsSaveToFolderAutomatically);
                    _IsCreateDirectoryStructureForAlbum = Convert.ToBoolean(DefaultIsCreateDirectoryStructureForAlbum);
                    _limitOfFilesDownload = DefaultLimitOfFilesDownload;
                    _limitOfSpeedDownload = DefaultLimitOfSpeedDownload;
                    _isRepeat = DefaultIsRepeat;
                    _isShuffle = DefaultIsShuffle;
                    _volume = DefaultVolumeLevel;
                    _qualityMusicFind = DefaultQualityMusicFind;
                    _culture = DefaultCulture;
                    _hasAnyDownloadsCompleted = DefaultHasAnyDownloadsComplete;
                }

                // Returning here also skips the Close at the end, since no key was opened.
                return;
            }

            _saveToFolder = (string)Regedit.GetValue(_saveToFolderKey, defaultPath);
            // Convert.ToBoolean accepts both the stored DWORD (0 is false, anything else true) and
            // the boxed int default.
            _isSaveToFolderAutomatically = Convert.ToBoolean(Regedit.GetValue(_isSaveToFolderAutomaticallyKey, DefaultIsSaveToFolderAutomatically));
            _IsCreateDirectoryStructureForAlbum = Convert.ToBoolean(Regedit.GetValue(_isCreateDirectoryStructureForAlbumKey, DefaultIsCreateDirectoryStructureForAlbum));
            _limitOfFilesDownload = (string)Regedit.GetValue(_limitOfFilesDownloadKey, DefaultLimitOfFilesDownload);
            _limitOfSpeedDownload = Convert.ToInt32(Regedit.GetValue(_limitOfSpeedDownloadKey, DefaultLimitOfSpeedDownload));
            // Direct casts: these values must be stored as DWORDs, as the int setters write them.
            _isRepeat = (int)Regedit.GetValue(_isRepeatKey, DefaultIsRepeat);
            _isShuffle = (int)Regedit.GetValue(_isShuffleKey, DefaultIsShuffle);
            // Reads either the stored "True"/"False" text or the boxed false default.
            _hasAnyDownloadsCompleted = Convert.ToBoolean(Regedit.GetValue(_hasAnyDownloadsCompletedKey, DefaultHasAnyDownloadsComplete));

            // The default is turned into text so that stored and default values go through the
            // same parse. For example, "75" becomes 75.0.
            string volumeStr = (string)Regedit.GetValue(_volumeLevelKey, DefaultVolumeLevel.ToString());
            // On a failed parse TryParse sets _volume to 0, and the check below does not change 0.
            double.TryParse(volumeStr, out _volume);

            // Catches parsed values such as infinity from a very large number, which would be
            // unusable as a volume, and replaces them with 75.
            if (double.IsNaN(_volume) || double.IsInfinity(_volume))
            {
                _volume = DefaultVolumeLevel;
            }

            _qualityMusicFind = (string)Regedit.GetValue(_qualityMusicFindKey, DefaultQualityMusicFind);

            // Convert.ToString also turns a non-string stored value into text instead of failing a
            // cast.
            _culture = Convert.ToString(Regedit.GetValue(_cultureKey, DefaultCulture));
            
            Regedit.Close();
        }
        #endregion
    }
}
