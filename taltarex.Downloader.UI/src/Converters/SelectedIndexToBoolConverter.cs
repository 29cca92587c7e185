/*
 * Compares a bound integer index with the converter parameter, which must be a string holding an
 * integer; for example, index 2 with parameter "2" gives true. A null value gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using taltarex.CustomControls.Converters.BaseConverters;

namespace taltarex.Downloader.UI.Converters
{
    [ValueConversion(typeof(int), typeof(bool))]
    internal class SelectedIndexToBoolConverter : ConverterBase<SelectedIndexToBoolConverter>
    {
        public SelectedIndexToBoolConverter()
        {
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }

            var selectedIndex = (int)value;
            int param = Int32.Parse((string)parameter);

            return selectedIndex == param;
        }
    }
}
