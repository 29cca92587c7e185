using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace taltarex.CustomControls.Converters.BaseConverters
{
    /// <summary>
    /// A converter that XAML can name as a markup extension; every use shares one instance of T.
    /// Only Convert is required; converting back is not supported.
    /// </summary>
    public abstract class ConverterBase<T> : MarkupExtension, IValueConverter where T : class, new()
    {
        private static T _converter;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _converter ?? (_converter = new T());
        }

        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
