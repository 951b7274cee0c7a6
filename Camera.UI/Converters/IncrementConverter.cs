/*
 * WPF binding converter that shows an integer as one more than its bound value, one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(int), typeof(int))]
    public class IncrementConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int survives this cast, so a long, string or null yields UnsetValue
            // instead of a number.
            var number = value as int?;
            if (!number.HasValue)
            {
                return DependencyProperty.UnsetValue;
            }

            // For example, a bound value of 4 is shown as 5.
            return number.Value + 1;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
