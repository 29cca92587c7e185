using System;
using Microsoft.Win32;
using taltarex.Downloader.UI.Settings;
using taltarex.Downloader.UI.ViewModels;
using Xunit;

namespace taltarex.Downloader.Tests
{
    // After the stub's fixture has moved the application data folder: Mono keeps its DPAPI key
    // there, so a test that straddles the move cannot read back the licence values it wrote.
    [Collection("stub")]
    public class SettingsTests : IDisposable
    {
        // Own keys under HKCU for each test, as the registry is shared with other runs.
        private readonly string _root = @"SOFTWARE\taltarexTests\" + Guid.NewGuid();

        /// <summary>
        /// Three separate subkeys under the test's own root, so that Dispose removes all of them.
        /// </summary>
        private string UserPath { get { return _root + @"\UserSettings"; } }
        private string SystemPath { get { return _root + @"\SystemSettings"; } }
        private string LicensePath { get { return _root + @"\License"; } }

        public void Dispose()
        {
            // Removes the whole tree, and does not throw when a test never created it.
            Registry.CurrentUser.DeleteSubKeyTree(_root, false);
        }

        [Fact]
        public void SettingsWrittenAreReadBackByNewInstances()
        {
            var user = new UserSettings(UserPath);
            user.SaveToFolder = "/music/saved";
            user.IsSaveToFolderAutomatically = false;
            user.LimitOfSpeedDownload = 250;
            user.IsRepeat = 1;
            user.VolumeLevel = 42.5;
            user.Culture = "ru-RU";
            user.HasAnyDownloadsCompleted = true;

            var system = new SystemSettings(SystemPath, LicensePath);
            system.IsVkContentEnabled = false;
            system.IsYtFirstTrackSelectorEnabled = true;
            system.DownloadAlbumLicenseKey = "ABCD-EFGH";
            system.FreeAlbumsCount = 3;
            system.MainViewWidth = 800;
            // System settings are stored by WriteAllSettings; the user settings above are read
            // back with no such call.
            system.WriteAllSettings();

            user = new UserSettings(UserPath);
            Assert.Equal("/music/saved", user.SaveToFolder);
            Assert.False(user.IsSaveToFolderAutomatically);
            Assert.Equal(250, user.LimitOfSpeedDownload);
            Assert.Equal(1, user.IsRepeat);
            Assert.Equal(42.5, user.VolumeLevel);
            Assert.Equal("ru-RU", user.Culture);
            Assert.True(user.HasAnyDownloadsCompleted);

            system = new SystemSettings(SystemPath, LicensePath);
            Assert.False(system.IsVkContentEnabled);
            // A value never written reads as its default: YouTube content on, the sort selector
            // null, a height of 630.
            Assert.True(system.IsYoutubeContentEnabled);
            Assert.True(system.IsYtFirstTrackSelectorEnabled);
            Assert.Null(system.IsYtSortTrackSelectorEnabled);
            Assert.Equal("ABCD-EFGH", system.DownloadAlbumLicenseKey);
            Assert.Equal(3, system.FreeAlbumsCount);
            Assert.Equal(800, system.MainViewWidth);
            Assert.Equal(630, system.MainViewHeight);
        }

        [Fact]
        public void LicenceValuesAreStoredProtectedAndAnUnreadableCountGrantsNoFreeAlbum()
        {
            var system = new SystemSettings(SystemPath, LicensePath);
            // A first start grants one free album and stores it.
            Assert.Equal(1, system.FreeAlbumsCount);
            system.DownloadAlbumLicenseKey = "ABCD-EFGH";

            // Opened writable so that the test can overwrite the stored licence values.
            using (var license = Registry.CurrentUser.OpenSubKey(LicensePath, true))
            {
                foreach (var name in license.GetSubKeyNames())
                {
                    using (var key = license.OpenSubKey(name, true))
                    {
                        foreach (var valueName in key.GetValueNames())
                        {
                            var stored = (string)key.GetValue(valueName);
                            // Neither the key nor the count of one is kept as plain text.
                            Assert.DoesNotContain("ABCD", stored);
                            Assert.NotEqual("1", stored);
                            // Overwritten with text that cannot be read back as a protected value.
                            key.SetValue(valueName, "written by hand");
                        }
                    }
                }
            }

            system = new SystemSettings(SystemPath, LicensePath);
            // An unreadable count grants no free album, and an unreadable key reads as empty.
            Assert.Equal(0, system.FreeAlbumsCount);
            Assert.Equal("", system.DownloadAlbumLicenseKey);
        }

        [Fact]
        public void TheSettingsWindowKeepsTheStoredChoicesStoresItsOwnAndChecksForUpdatesInALanguageWithNoTranslation()
        {
            using (var program = new ProgramThread())
            {
                var user = program.GlobalContext.UserSettings;
                // These are the program's own settings, so the old values are kept and put back in
                // finally.
                bool structure = user.IsCreateDirectoryStructureForAlbum;
                int limit = user.LimitOfSpeedDownload;
                string culture = user.Culture;
                try
                {
                    user.IsCreateDirectoryStructureForAlbum = false;
                    user.LimitOfSpeedDownload = 250;
                    // "ru-RU" is a language with no translation, in which the update check must
                    // still work.
                    user.Culture = "ru-RU";

                    var settings = program.Invoke(() => new SettingsViewModel(program));
                    // Opening the settings window leaves the stored choice as it was.
                    Assert.False(user.IsCreateDirectoryStructureForAlbum);
                    program.Invoke(() => settings.LimitOfSpeedDownload = 0);
                    // A change in the window is stored at once.
                    Assert.Equal(0, user.LimitOfSpeedDownload);

                    // The program is 1.0.0.0; the stub's newest release is 1.1.0.0.
                    program.Invoke(() => settings.CheckForUpdateCommand.Execute(null));
                    program.WaitUntil(() => settings.HasUpdate);
                }
                finally
                {
                    user.IsCreateDirectoryStructureForAlbum = structure;
                    user.LimitOfSpeedDownload = limit;
                    user.Culture = culture;
                }
            }
        }
    }
}
