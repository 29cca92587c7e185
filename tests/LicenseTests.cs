using System;
using Microsoft.Win32;
using taltarex.Downloader.UI.Contexts.Default;
using taltarex.Downloader.UI.Licensing;
using Xunit;

namespace taltarex.Downloader.Tests
{
    // With the album download tests, which start from the same licence key.
    [Collection("stub")]
    public class LicenseTests
    {
        // The key and IV as DefaultPaidFeaturesContext holds them in this source.
        private static readonly byte[] AppKey = new byte[32];
        private static readonly byte[] AppIv = new byte[16];

        [Fact]
        public void TheFreeAlbumCountStopsAtNone()
        {
            // The program's own licence key, so this run starts as a first start.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Classes\CLSID\{130F8154-E804-4BD5-A07B-35BE69039715}", false);
            var globalContext = new DefaultGlobalContext();
            var checker = new LicenseChecker(AppKey, AppIv, globalContext);

            checker.DecreaseFreeAlbumsCount();
            checker.DecreaseFreeAlbumsCount();

            Assert.True(checker.IsFreeAlbumDownloadExpired);
            Assert.Equal(0, globalContext.SystemSettings.FreeAlbumsCount);
        }

        [Theory]
        [InlineData("  ")]
        [InlineData("not base64!")]
        public void CheckKeyRefusesWhatThisKeyAndIvDidNotEncrypt(string key)
        {
            var checker = new LicenseChecker(AppKey, AppIv, new DefaultGlobalContext());

            Assert.False(checker.CheckKey(key));
        }
    }
}
