/*
 * WPF binding converter that maps an integer to whether it is odd, for example to alternate
 * styling.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(int), typeof(bool))]
    public class IsOddConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int passes this cast, and anything else yields UnsetValue.
            int? number = value as int?;
            if (!number.HasValue)
            {
                return DependencyProperty.UnsetValue;
            }

            // For example, 3 % 2 is 1, giving true, while 4 % 2 is 0, giving false.
            return number.Value % 2 == 1;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
