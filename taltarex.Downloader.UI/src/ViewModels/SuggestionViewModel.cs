/*
 * Holds a suggestion's display text, taken once from the source object's ToString when it is
 * built, and passes the highlight words through unchanged; ToString returns that text, so a list
 * can show the suggestion directly.
 */
using System.Collections.Generic;

using taltarex.Interface;
using System.Windows;

namespace taltarex.Downloader.UI.ViewModels
{
    public class SuggestionViewModel
    {
        public string Text
        {
            get;
            private set;
        }

        public IEnumerable<string> Highlights
        {
            get;
            private set;
        }

        public SuggestionViewModel(taltarex.Interface.Common obj, IEnumerable<string> highlights)
        {
            Highlights = highlights;

            Text = obj.ToString();
        }

        public override string ToString()
        {
            return Text;
        }
    }

}
