using System.ComponentModel;

namespace taltarex.Downloader.UI.Settings
{
    /// <summary>
    /// The interface languages; each description is the culture name the translations are read
    /// in.
    /// </summary>
    public enum SupportedCulture
    {
        [Description("en-US")]
        English
    }
}
