using System;
using System.Globalization;
using System.Threading;
using taltarex.Downloader.UI.Contexts.Default;
using Xunit;

namespace taltarex.Downloader.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void TranslationManagerReadsTheResxAndAnnouncesALanguageChange()
        {
            // The thread's UI culture is put back in finally, since setting CurrentLanguage can
            // change it.
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                var translations = new DefaultGlobalContext().TranslationManager;
                // The language is set before subscribing, so the change count starts at zero.
                translations.CurrentLanguage = new CultureInfo("en-US");
                int changes = 0;
                EventHandler counter = (sender, args) => changes++;
                translations.LanguageChanged += counter;

                Assert.Equal("Search track", translations.Translate("btnSearchTooltip"));
                Assert.Equal("again! Don't worry about your money, we take care about it and keep it safe",
                    translations.Translate("lblBuyAlbumAfterPurchaseYouWillGetMessageSuffix"));

                // Setting an equal culture raises no LanguageChanged.
                translations.CurrentLanguage = new CultureInfo("en-US");
                Assert.Equal(0, changes);
                translations.CurrentLanguage = new CultureInfo("ru-RU");
                // Unsubscribing keeps later changes out of the count.
                translations.LanguageChanged -= counter;

                Assert.Equal(1, changes);
                Assert.Equal("ru-RU", translations.CurrentLanguage.Name);
                // Only English is shipped, so other languages read it.
                Assert.Equal("Search track", translations.Translate("btnSearchTooltip"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
