/*
 * Combines bound boolean values with a logical OR for WPF multi-bindings; the conversion is
 * one-way, since converting back throws.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows;

namespace Camera.UI.Converters
{
    public class OrConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Null or non-boolean entries give UnsetValue instead of a guessed result.
            if (values.Any(item => !(item is bool)))
            {
                return DependencyProperty.UnsetValue;
            }

            // Every value is considered, not just the first two; an empty array gives false, and a
            // single true among any number of values gives true.
            return  values.Select(item => (bool)item).Any(item => item);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
