/*
 * Multi-binding converter that passes all bound values on as one new object[] copy; ConvertBack
 * throws, so it only works one way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace CyroTo.UI.Wpf.Converters
{
    public class ValuesToOneConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.ToArray();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
