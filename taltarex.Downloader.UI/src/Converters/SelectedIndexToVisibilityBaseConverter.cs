/*
 * Shows an element only when the bound integer index equals the integer in the converter parameter
 * string; for example, parameter "1" makes index 1 Visible and any other index Collapsed. A null
 * value also collapses it, and the parameter is parsed again on every call.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using taltarex.CustomControls.Converters.BaseConverters;

namespace taltarex.Downloader.UI.Converters
{
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class SelectedIndexToVisibilityBaseConverter : ConverterBase<SelectedIndexToVisibilityBaseConverter>
    {
        public SelectedIndexToVisibilityBaseConverter()
        {
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Visibility.Collapsed;
            }

            var selectedIndex = (int)value;
            int param = Int32.Parse((string)parameter);

            return selectedIndex == param ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
