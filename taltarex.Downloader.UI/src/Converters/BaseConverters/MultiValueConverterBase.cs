using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace taltarex.CustomControls.Converters.BaseConverters
{
    /// <summary>
    /// The multi-binding form of ConverterBase: one shared instance of T, Convert only.
    /// </summary>
    public abstract class MultiValueConverterBase<T> : MarkupExtension, IMultiValueConverter where T : class, new()
    {
        private static T _converter;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _converter ?? (_converter = new T());
        }

        public abstract object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);

        public virtual object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
