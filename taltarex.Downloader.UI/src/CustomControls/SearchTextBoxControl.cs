using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace taltarex.Downloader.UI.CustomControls
{
    /// <summary>
    /// The search box: an editable combo box whose drop-down lists the suggestions. Typing runs
    /// SuggestCommand with the typed text and opens the list once suggestions arrive; Enter, or
    /// picking a suggestion, runs SearchCommand.
    /// </summary>
    public class SearchTextBoxControl : ComboBox
    {
        public static readonly DependencyProperty SearchCommandProperty = DependencyProperty.Register(
            "SearchCommand", typeof (ICommand), typeof (SearchTextBoxControl));

        public static readonly DependencyProperty SuggestCommandProperty = DependencyProperty.Register(
            "SuggestCommand", typeof (ICommand), typeof (SearchTextBoxControl));

        private bool _isSuggestionPicked;

        public SearchTextBoxControl()
        {
            IsEditable = true;
            // A typed text is the query as it stands: it must not pick a suggestion by itself.
            IsTextSearchEnabled = false;
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        }

        public ICommand SearchCommand
        {
            get { return (ICommand) GetValue(SearchCommandProperty); }
            set { SetValue(SearchCommandProperty, value); }
        }

        public ICommand SuggestCommand
        {
            get { return (ICommand) GetValue(SuggestCommandProperty); }
            set { SetValue(SuggestCommandProperty, value); }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With the list open, Enter takes the highlighted suggestion and closes the list,
            // which runs the search below.
            base.OnKeyDown(e);
            if (e.Key == Key.Enter && !e.Handled)
            {
                Search();
                e.Handled = true;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            _isSuggestionPicked = SelectedItem != null;
        }

        protected override void OnDropDownClosed(System.EventArgs e)
        {
            base.OnDropDownClosed(e);
            if (_isSuggestionPicked)
            {
                _isSuggestionPicked = false;
                Search();
            }
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            IsDropDownOpen = Items.Count > 0 && IsKeyboardFocusWithin;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the user's typing asks for suggestions, not a text set by a picked suggestion
            // or by the view model.
            if (SuggestCommand != null && IsKeyboardFocusWithin && (SelectedItem == null || Text != SelectedItem.ToString()))
            {
                SuggestCommand.Execute(Text);
            }
        }

        private void Search()
        {
            if (SearchCommand != null)
            {
                SearchCommand.Execute(null);
            }
        }
    }
}
