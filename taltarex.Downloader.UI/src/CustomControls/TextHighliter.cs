/*
 * Renders a string as a WPF inline span in which every case-insensitive match of a list of words
 * becomes its own styled Run. Changing SourceText rebuilds the inlines. Changing WordsToHighlight
 * first recomputes the shared regex pattern and then rebuilds. Changing HighlightStyle only
 * restyles the runs kept from the last rebuild, with no rebuild. A rebuild requested from another
 * thread is moved onto the element's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Documents;
namespace taltarex.Downloader.UI.CustomControls
{
    class TextHighliter : Span
    {
        public static readonly DependencyProperty SourceTextProperty =
          DependencyProperty.Register("SourceText", typeof(string),
          typeof(TextHighliter), new UIPropertyMetadata(""));

        public static readonly DependencyProperty WordsToHighlightProperty =
           DependencyProperty.Register("WordsToHighlight", typeof(IEnumerable<String>),
           typeof(TextHighliter), new UIPropertyMetadata(null));

        public static readonly DependencyProperty HighlightStyleProperty =
            DependencyProperty.Register("HighlightStyle", typeof(Style),
            typeof(TextHighliter), new UIPropertyMetadata(null));

        /// <summary>
        /// Alternation built by UpdateSearchPattern; while it is null nothing is highlighted and
        /// the text is shown as a single run.
        /// </summary>
        String searchPattern;

        /// <summary>
        /// Highlighted runs from the latest rebuild, kept so a style change can restyle them
        /// without rebuilding; cleared at the start of every rebuild.
        /// </summary>
        List<Run> _highlitedRuns;

        public TextHighliter()
        {
            _highlitedRuns = new List<Run>();
        }

        public String SourceText
        {
            get { return (String)GetValue(SourceTextProperty); }
            set { SetValue(SourceTextProperty, value); }
        }

        public IEnumerable<String> WordsToHighlight
        {
            get { return (IEnumerable<String>)GetValue(WordsToHighlightProperty); }
            set { SetValue(WordsToHighlightProperty, value); }
        }

        public Style HighlightStyle
        {
            get { return (Style)GetValue(HighlightStyleProperty); }
            set { SetValue(HighlightStyleProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == SourceTextProperty)
            {
                RebuildContent();
            }
            else if (e.Property == WordsToHighlightProperty)
            {
                // The pattern must be updated before rebuilding, because RebuildContent reads it.
                UpdateSearchPattern();
                RebuildContent();
            }
            else if (e.Property == HighlightStyleProperty)
            {
                foreach (var run in _highlitedRuns)
                {
                    run.Style = HighlightStyle;
                }
            }
        }
        private void RebuildContent()
        {
            // Inlines may only be changed on the element's own thread, so a call from another
            // thread is queued there and this call returns without doing anything.
            if (!this.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(RebuildContent));
                return;
            }
            _highlitedRuns.Clear();
            Inlines.Clear();

            if (String.IsNullOrEmpty(SourceText)) return;

            if (searchPattern != null)
            {
                String sourceText = SourceText;
                MatchCollection matches = Regex.Matches(sourceText, searchPattern, RegexOptions.IgnoreCase);

                // Offset marks the end of the text already emitted, and each gap before a match
                // becomes a plain run. Example: "Fast cat" with the word "cat" gives a plain "Fast
                // " (0 to 5) and a styled "cat" (5 to 8). Offset 8 then equals the length, so no
                // trailing run is added.
                int offset = 0;
                foreach (Match match in matches)
                {
                    if (offset != match.Index)
                    {
                        Inlines.Add(new Run(sourceText.Substring(offset, match.Index - offset)));
                    }
                    var colouredRun = new Run(sourceText.Substring(match.Index, match.Length));
                    offset = match.Index + match.Length;
                    colouredRun.Style = HighlightStyle;
                    Inlines.Add(colouredRun);
                    _highlitedRuns.Add(colouredRun);
                }
                // Adds the text after the last match, or the whole text when nothing matched.
                if (offset != sourceText.Length)
                {
                    Inlines.Add(new Run(sourceText.Substring(offset, sourceText.Length - offset)));
                }

            }
            else
            {
                Inlines.Add(new Run(SourceText));
            }
        }

        private void UpdateSearchPattern()
        {
            if (WordsToHighlight == null)
            {
                searchPattern = null;
                return;
            }
            bool first = true;
            var sb = new System.Text.StringBuilder();

            foreach (var w in WordsToHighlight)
            {
                if (!first) sb.Append("|");
                else first = false;
                // Only a leading word boundary is required, so "cat" matches the start of
                // "catalog" but not the middle of "scatter". Escaping keeps regex symbols in a
                // word literal.
                sb.Append(@"\b");
                sb.Append(Regex.Escape(w));
            }
            searchPattern = sb.ToString();
        }
    }
}
