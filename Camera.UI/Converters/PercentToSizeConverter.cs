/*
 * WPF binding converter that scales an integer size by a percentage given as the converter
 * parameter, for example to size an element relative to its container.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(int), typeof(double))] 
    public class PercentToSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is int))
            {
                return DependencyProperty.UnsetValue;
            }

            double percent;
            // The parameter must be a string that double.TryParse can read, and a missing or
            // non-numeric parameter returns UnsetValue.
            if (!double.TryParse(parameter as string, out percent))
            {
                return DependencyProperty.UnsetValue;
            }

            int size = (int)value;

            // The multiplication runs in double, so a fraction is kept: a parameter of "50" with
            // size 300 gives 150.0, and "25" with size 3 gives 0.75.
            return percent*size/100;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
