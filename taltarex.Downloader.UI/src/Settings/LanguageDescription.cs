/*
 * Builds the language list from the SupportedCulture enum, using each member's description as a
 * culture name. Members whose description is empty, "Unknown" or not a known culture are left out.
 * Each language gets an icon from the resources and the culture's native name, and the list is
 * sorted by that name.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Properties;

namespace taltarex.Downloader.UI.Settings
{
    public class LanguageDescription
    {
        public LanguageDescription(string cultureName, string nativeName, Bitmap icon)
        {
            CultureName = cultureName;
            NativeName = nativeName;
            Icon = icon;
        }

        public string CultureName { get; private set; }
        public string NativeName { get; private set; }
        public Bitmap Icon { get; private set; }

        public static ObservableCollection<LanguageDescription> InitializeLanguages()
        {
            var languages = new ObservableCollection<LanguageDescription>();
            foreach (SupportedCulture languageEnum in SupportedCulture.GetValues(typeof (SupportedCulture)))
            {
                var languageName = languageEnum.GetDescription();
                Bitmap icon = null;
                CultureInfo culture = null;
                try
                {
					// An unknown culture name makes GetCultureInfo throw; the empty catch leaves
					// culture null, so the member is skipped.
					if (!string.IsNullOrEmpty(languageName) && languageName != "Unknown")
						culture = CultureInfo.GetCultureInfo(languageName);
                }
                catch
                {
                    
                }

                if (culture != null)
                {
                    try
                    {
                        // The icon is looked up first by the enum member name and then by the
                        // two-letter ISO code, and it may stay null.
                        icon = Resources.ResourceManager.GetObject(languageEnum.ToString()) as Bitmap;
                    }
                    catch (System.Exception)
                    {
                        
                    }
                    if (icon == null)
                    {
                        icon = Resources.ResourceManager.GetObject(culture.TwoLetterISOLanguageName) as Bitmap;
                    }
                    // Removes a trailing parenthesised part, so "English (United States)" becomes
                    // "English " with its trailing space kept.
                    var nativeName = Regex.Replace(culture.NativeName, @"\(.+\)$", "");
                    languages.Add(new LanguageDescription(languageName, nativeName, icon));
                }
            }

            // Returns a new sorted collection, leaving the unsorted one behind.
            return new ObservableCollection<LanguageDescription>(languages.OrderBy(language => language.NativeName));
        }
    }
}
