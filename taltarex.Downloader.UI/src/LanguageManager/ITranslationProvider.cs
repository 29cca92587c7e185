namespace taltarex.Downloader.UI.LanguageManager
{
    /// <summary>
    /// Looks a key up in the current UI language; null when it has no entry.
    /// </summary>
    public interface ITranslationProvider
    {
        object Translate(string key);
    }
}
