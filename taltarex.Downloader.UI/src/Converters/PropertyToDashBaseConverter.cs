/*
 * Returns " — " for any non-null value other than an empty string, and an empty string otherwise;
 * the value is not used beyond this check.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using taltarex.CustomControls.Converters.BaseConverters;

namespace taltarex.Downloader.UI.Converters
{
    [ValueConversion(typeof (int), typeof (int))]
    public class PropertyToDashBaseConverter : ConverterBase<PropertyToDashBaseConverter>
    {
        public PropertyToDashBaseConverter()
        {
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is string && string.IsNullOrEmpty((string) value))
            {
                return string.Empty;
            }

            return " — ";
        }
    }
}
