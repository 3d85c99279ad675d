/*
 * One-way binding converter that gives true only for a non-empty string. Null, "" and any
 * non-string value, such as the number 5, give false. ConvertBack throws, so TwoWay bindings
 * cannot use it.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CyroTo.UI.Wpf.Converters
{
    [ValueConversion(typeof(object), typeof(bool))]
    public class ValueNotNullOrEmptyConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }
            if (value is string val)
            {
                return !string.IsNullOrEmpty(val);
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
