/*
 * Multi-value converter that sets an element's visibility from the total item count, the visible
 * item count and two manual-expanding flags, which arrive in the order named in the comment below.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using taltarex.CustomControls.Converters.BaseConverters;

namespace taltarex.Downloader.UI.Converters
{
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class ItemsCountToVisibilityBaseConverter : MultiValueConverterBase<ItemsCountToVisibilityBaseConverter>
    {
        public ItemsCountToVisibilityBaseConverter()
        {
        }

        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If any of the four values is missing or not yet resolved, the element collapses.
            if (!(values[0] is int) || !(values[1] is int) || !(values[2] is bool) || 
                !(values[3] is bool))
            {
                return Visibility.Collapsed;
            }

            //SearchResultItemsCount, SearchResultVisibleItemsCount, IsManualExpandingEnabled, ManualExpanding 
            var searchResultItemsCount = (int) values[0];
            var searchResultVisibleItemsCount = (int) values[1];
            bool isManualExpandingEnabled = (bool)values[2];
            bool manualExpanding = (bool)values[3];

            // While manual expanding is on, having fewer items than the visible count collapses
            // the element, for example 3 items with 5 visible.
            if (manualExpanding && searchResultItemsCount < searchResultVisibleItemsCount)
            {
                return Visibility.Collapsed;
            }

            // When manual expanding is not enabled and the first test has passed, the element is
            // always shown.
            if (!isManualExpandingEnabled)
            {
                return Visibility.Visible;
            }

            // Otherwise it is shown only when the items exceed the visible count: 12 items with 10
            // visible gives Visible, while 10 with 10 gives Collapsed.
            return searchResultItemsCount > searchResultVisibleItemsCount ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
