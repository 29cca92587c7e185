using System.Resources;

namespace taltarex.Downloader.UI.LanguageManager
{
    /// <summary>
    /// Reads translations from a resource set; a language without its own entry falls back to the
    /// neutral (English) one.
    /// </summary>
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        public object Translate(string key)
        {
            return _resourceManager.GetString(key);
        }
    }
}
