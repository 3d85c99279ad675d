/*
 * Derives an enabled flag from two bound booleans: when the first (auto) is true the result
 * follows the second, otherwise it is true. Any count other than two, or any non-bool value, gives
 * false, and ConvertBack is not supported.
 */
using System;
using System.Windows.Data;

namespace Fenrinix.Products.Plcnet210lib.UI.Domain
{
    class WanLanEnableMultiValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length != 2)
                return false;

            if (!(values[0] is bool) || !(values[1] is bool))
                return false;

            var autoValue = (bool)values[0];
            var workValue = (bool)values[1];

            if (autoValue)
                return workValue;
            else
                return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
