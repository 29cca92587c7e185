using System;
using System.Globalization;
using System.Threading;

namespace taltarex.Downloader.UI.LanguageManager
{
    /// <summary>
    /// The one place the interface reads its texts from. CurrentLanguage is the UI culture of the
    /// thread that sets it (the UI thread), and changing it raises LanguageChanged so that bound
    /// texts read themselves again.
    /// </summary>
    public class TranslationManager
    {
        private static readonly TranslationManager _instance = new TranslationManager();

        private TranslationManager()
        {
        }

        public event EventHandler LanguageChanged;

        public static TranslationManager Instance
        {
            get { return _instance; }
        }

        public ITranslationProvider TranslationProvider { get; set; }

        public CultureInfo CurrentLanguage
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                if (Equals(value, Thread.CurrentThread.CurrentUICulture))
                    return;

                Thread.CurrentThread.CurrentUICulture = value;
                var handler = LanguageChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A key without a translation comes back as "!key!", so a missing text shows in the
        /// interface instead of an empty space.
        /// </summary>
        public object Translate(string key)
        {
            if (TranslationProvider != null)
            {
                object translatedValue = TranslationProvider.Translate(key);
                if (translatedValue != null)
                    return translatedValue;
            }
            return string.Format("!{0}!", key);
        }
    }
}
