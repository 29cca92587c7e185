/*
 * Keeps application-wide settings for the current Windows user under two HKEY_CURRENT_USER
 * registry paths. One path holds the window geometry and the content switches. The other holds the
 * license data. The constructor reads every value once into fields and properties, and the getters
 * then return those cached values. Each persisted setter writes back only a changed value, right
 * away. Window geometry stays in memory until WriteAllSettings saves it, and the license values
 * are stored encoded through DataProtection. Registry value reads and writes run inside a lock on
 * the shared _locker object.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using taltarex.Tools;

namespace taltarex.Downloader.UI.Settings
{
    public class SystemSettings
    {
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER that holds the window geometry and the four
        /// content switches. WriteSetting and WriteAllSettings reopen it on every call.
        /// </summary>
        private string _pathSystemSettings;
        /// <summary>
        /// Registry path under HKEY_CURRENT_USER whose subkeys hold the encoded license key and
        /// free-album count. The two license setters pass it to WriteSettingAdvanced.
        /// </summary>
        private readonly string _pathSystemSettingsLicense;

        /// <summary>
        /// The defaults are stored as text, so a missing value loads as "True" and a fresh profile
        /// starts with the content enabled.
        /// </summary>
        private static readonly bool? DefaultIsYoutubeContentEnabled = true;
        private static readonly bool? DefaultIsVkContentEnabled = true;
        /// <summary>
        /// A null default makes a missing value load as null, so these two switches start unset,
        /// unlike the YouTube and VK switches.
        /// </summary>
        private static readonly bool? DefaultIsYtFirstTrackSelectorEnabled = null;
        private static readonly bool? DefaultIsYtSortTrackSelectorEnabled = null;
        private static readonly string DefaultDownloadAlbumLicenseKey = null;
        /// <summary>
        /// Used only when a stored free-album count exists but does not parse as an int after
        /// decoding.
        /// </summary>
        private static readonly int DefaultFreeAlbumsCount = 0;
        /// <summary>
        /// Used only when no free-album count is stored at all. The constructor then also writes it
        /// back.
        /// </summary>
        private static readonly int InitialFreeAlbumsCount = 1;

        /// <summary>
        /// Subkey of the license path holding the encoded license key value.
        /// </summary>
        private const string LicenseKeySubkey = @"{A730F6F3-255C-417C-8986-2C578500547E}";
        /// <summary>
        /// The same text as LicenseKeySubkey followed by an embedded null character and more text,
        /// so it names a different subkey. It is always opened through CreateSubKeyAdvanced, never
        /// plain CreateSubKey.
        /// </summary>
        private const string LicenseFreeAlbumsCountSubkey = "{A730F6F3-255C-417C-8986-2C578500547E}\0Hidden";
        private const string _isYoutubeContentEnabledKey = "IsYoutubeContentEnabled";
        private const string _isVkContentEnabledKey = "IsVkContentEnabled";
        private const string _isYtFirstTrackSelectorKey = "IsYtFirstTrackSelectorEnabled";
        private const string _isYtSortTrackSelectorKey = "IsYtSortTrackSelectorEnabled";
        /// <summary>
        /// Value name of the encoded license key inside LicenseKeySubkey.
        /// </summary>
        private const string _downloadAlbumLicenseKeyKey = @"{EF4E593A-948E-4A52-B393-24FBB2A7A7E6}";
        /// <summary>
        /// Value name of the encoded free-album count inside LicenseFreeAlbumsCountSubkey.
        /// </summary>
        private const string _freeAlbumsCountKey = @"{6D31FCD2-64F7-4E43-8E18-5A2BBA7D13C9}";
        private const string _mainViewHeightKey = "MainViewHeight";
        private const string _mainViewLeftKey = "MainViewLeft";
        private const string _mainViewTopKey = "MainViewTop";
        private const string _mainViewWidthKey = "MainViewWidth";

        /// <summary>
        /// Cached switch values. Null means unset and is persisted as an empty string.
        /// </summary>
        private bool? _isYoutubeContentEnabled;
        private bool? _isVkContentEnabled;
        private bool? _isYtFirstTrackSelectorEnabled;
        private bool? _isYtSortTrackSelectorEnabled;
        private string _downloadAlbumLicenseKey;
        private int _freeAlbumsCount;

        /// <summary>
        /// Shared lock object taken around registry value access by the constructor and all three
        /// write methods.
        /// </summary>
        private object _locker = new object();

        public SystemSettings(string pathSystemSettings, string pathSystemSettingsLicense)
        {
            _pathSystemSettings = pathSystemSettings;
            _pathSystemSettingsLicense = pathSystemSettingsLicense;

            // CreateSubKey opens the key or creates it when absent, so on first run both keys
            // exist and GetValue returns the supplied defaults.
            using (RegistryKey regSystemSettings = Registry.CurrentUser.CreateSubKey(pathSystemSettings))
            using (RegistryKey regSystemSettingsLicense = Registry.CurrentUser.CreateSubKey(pathSystemSettingsLicense))
            {
                lock (_locker)
                {
                    // A stored DWORD comes back as a boxed int. The fallbacks are 630, 239, 285
                    // and 1102. These auto-properties are not written back until WriteAllSettings
                    // runs.
                    MainViewHeight = (int)regSystemSettings.GetValue(_mainViewHeightKey, 630);
                    MainViewLeft = (int)regSystemSettings.GetValue(_mainViewLeftKey, 239);
                    MainViewTop = (int)regSystemSettings.GetValue(_mainViewTopKey, 285);
                    MainViewWidth = (int)regSystemSettings.GetValue(_mainViewWidthKey, 1102);

                    using (var key = regSystemSettingsLicense.CreateSubKey(LicenseKeySubkey))
                    {
                        // The stored text goes through DataProtection.DecodeString, the
                        // counterpart of the EncodeString call in the DownloadAlbumLicenseKey
                        // setter. When nothing is stored, the null default is passed in instead.
                        _downloadAlbumLicenseKey = DataProtection.DecodeString((string)key.GetValue(_downloadAlbumLicenseKeyKey, DefaultDownloadAlbumLicenseKey));
                    }

                    using (var key = regSystemSettingsLicense.CreateSubKeyAdvanced(LicenseFreeAlbumsCountSubkey))
                    {
                        // A null fallback lets "never stored" be told apart from "stored but
                        // unreadable".
                        var freeAlbumsCount = key.GetValue(_freeAlbumsCountKey, null);
                        if (freeAlbumsCount == null)
                        {
                            // Assigning through the property, not the field, matters here. The
                            // field is still 0, so the setter sees 1 != 0 and persists the encoded
                            // "1" at once, and the next start reads 1 back instead of taking this
                            // branch again.
                            FreeAlbumsCount = InitialFreeAlbumsCount;
                        }
                        else if (!Int32.TryParse(DataProtection.DecodeString((string)freeAlbumsCount), out _freeAlbumsCount))
                        {
                            // TryParse already leaves 0 on failure. The field is set directly, so
                            // nothing is written and the unreadable stored value stays as it was.
                            // A readable value such as a decoded "3" loads as 3.
                            _freeAlbumsCount = DefaultFreeAlbumsCount;
                        }
                    }

                    {
                        // WriteSetting stores a bool? as its text "True" or "False".
                        // Convert.ToBoolean parses that text without regard to case.
                        var s = (string)regSystemSettings.GetValue(_isYoutubeContentEnabledKey, DefaultIsYoutubeContentEnabled.ToString());
                        if (!String.IsNullOrEmpty(s))
                        {
                            _isYoutubeContentEnabled = Convert.ToBoolean(s);
                        }
                        else
                        {
                            // The empty string written for a null switch maps back to null here.
                            _isYoutubeContentEnabled = null;
                        }
                    }

                    {
                        // Same pattern as the YouTube switch: a missing value falls back to
                        // "True", text is parsed, and an empty string means unset.
                        var s = (string)regSystemSettings.GetValue(_isVkContentEnabledKey, DefaultIsVkContentEnabled.ToString());
                        if (!String.IsNullOrEmpty(s))
                        {
                            _isVkContentEnabled = Convert.ToBoolean(s);
                        }
                        else
                        {
                            _isVkContentEnabled = null;
                        }
                    }

                    {
                        // With the null default, a missing value yields null, which IsNullOrEmpty
                        // treats the same as a stored empty string.
                        var s = (string)regSystemSettings.GetValue(_isYtFirstTrackSelectorKey, DefaultIsYtFirstTrackSelectorEnabled);
                        if (!String.IsNullOrEmpty(s))
                        {
                            _isYtFirstTrackSelectorEnabled = Convert.ToBoolean(s);
                        }
                        else
                        {
                            _isYtFirstTrackSelectorEnabled = null;
                        }
                    }

                    {
                        // Same null-default pattern as the first-track selector switch.
                        var s = (string)regSystemSettings.GetValue(_isYtSortTrackSelectorKey, DefaultIsYtSortTrackSelectorEnabled);
                        if (!String.IsNullOrEmpty(s))
                        {
                            _isYtSortTrackSelectorEnabled = Convert.ToBoolean(s);
                        }
                        else
                        {
                            _isYtSortTrackSelectorEnabled = null;
                        }
                    }
                }
            }
        }

        #region Properties

        /// <summary>
        /// The four geometry properties are plain auto-properties. Assigning them never touches the
        /// registry, so changes persist only through WriteAllSettings.
        /// </summary>
        public int MainViewHeight { get; set; }

        public int MainViewLeft { get; set; }

        public int MainViewTop { get; set; }

        public int MainViewWidth { get; set; }

        /// <summary>
        /// The four switch setters share one pattern: cache first, then write through WriteSetting
        /// only when the value changed.
        /// </summary>
        public bool? IsYoutubeContentEnabled
        {
            get { return _isYoutubeContentEnabled; }
            set
            {
                // Equality on bool? also compares null with null, so setting null twice writes
                // only once.
                if (_isYoutubeContentEnabled == value) return;
                _isYoutubeContentEnabled = value;
                WriteSetting(_isYoutubeContentEnabledKey, _isYoutubeContentEnabled);
            }
        }

        public bool? IsVkContentEnabled
        {
            get { return _isVkContentEnabled; }
            set
            {
                if (_isVkContentEnabled == value) return;
                _isVkContentEnabled = value;
                WriteSetting(_isVkContentEnabledKey, _isVkContentEnabled);
            }
        }

        public bool? IsYtFirstTrackSelectorEnabled
        {
            get { return _isYtFirstTrackSelectorEnabled; }
            set
            {
                if (_isYtFirstTrackSelectorEnabled == value) return;
                _isYtFirstTrackSelectorEnabled = value;
                WriteSetting(_isYtFirstTrackSelectorKey, _isYtFirstTrackSelectorEnabled);
            }
        }

        public bool? IsYtSortTrackSelectorEnabled
        {
            get { return _isYtSortTrackSelectorEnabled; }
            set
            {
                if (_isYtSortTrackSelectorEnabled == value) return;
                _isYtSortTrackSelectorEnabled = value;
                WriteSetting(_isYtSortTrackSelectorKey, _isYtSortTrackSelectorEnabled);
            }
        }

        /// <summary>
        /// Setting a new key stores it encoded under LicenseKeySubkey of the license path, and the
        /// constructor decodes it on the next start.
        /// </summary>
        public string DownloadAlbumLicenseKey
        {
            get { return _downloadAlbumLicenseKey; }
            set
            {
                if (_downloadAlbumLicenseKey == value) return;
                _downloadAlbumLicenseKey = value;
                WriteSettingAdvanced(_pathSystemSettingsLicense, LicenseKeySubkey, _downloadAlbumLicenseKeyKey, DataProtection.EncodeString(_downloadAlbumLicenseKey));
            }
        }

        /// <summary>
        /// The count is stored as its decimal text, encoded, under the hidden-name subkey, and the
        /// constructor parses it back. For example, setting 2 stores EncodeString("2").
        /// </summary>
        public int FreeAlbumsCount
        {
            get { return _freeAlbumsCount; }
            set
            {
                if (_freeAlbumsCount == value) return;
                _freeAlbumsCount = value;
                WriteSettingAdvanced(_pathSystemSettingsLicense, LicenseFreeAlbumsCountSubkey, _freeAlbumsCountKey, DataProtection.EncodeString(_freeAlbumsCount.ToString()));
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reopens the settings path on each call and stores one value. Any exception is swallowed,
        /// so the cached field keeps the new value even when the registry write fails.
        /// </summary>
        private void WriteSetting(string key, object value)
        {
            try
            {
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(_pathSystemSettings))
                {
                    lock (_locker)
                    {
                        // A null switch is stored as an empty string, which loads back as null.
                        reg.SetValue(key, value ?? string.Empty);
                        reg.Close();
                    }
                }
            }
            catch (Exception) { }

        }


        /// <summary>
        /// The first parameter is a registry path, not a value name. When subkey is empty the value
        /// is written on that path's key itself; otherwise the subkey is opened through
        /// CreateSubKeyAdvanced and written with SetValueAdvanced. Exceptions are swallowed as in
        /// WriteSetting.
        /// </summary>
        private void WriteSettingAdvanced(string key, string subkey, string valueName, object value)
        {
            try
            {
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(key))
                using (RegistryKey regSubKey = string.IsNullOrEmpty(subkey) ? reg : reg.CreateSubKeyAdvanced(subkey))
                {
                    lock (_locker)
                    {
                        regSubKey.SetValueAdvanced(valueName, value);
                        regSubKey.Close();
                        reg.Close();
                    }
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Use this method if main window was closed.
        /// Writes all settings to registry.
        /// </summary>
        public void WriteAllSettings()
        {
            // Unlike the other writes this one has no try/catch, so registry errors reach the
            // caller. The ints are stored as DWORDs, which the constructor's (int) casts read
            // back.
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(_pathSystemSettings))
            {
                lock (_locker)
                {
                    reg.SetValue(_mainViewHeightKey, MainViewHeight);
                    reg.SetValue(_mainViewLeftKey, MainViewLeft);
                    reg.SetValue(_mainViewTopKey, MainViewTop);
                    reg.SetValue(_mainViewWidthKey, MainViewWidth);
                }
            }
        }

        #endregion
    }
}
