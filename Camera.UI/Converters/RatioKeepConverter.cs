/*
 * WPF binding converter that multiplies a double by a ratio taken from the converter parameter,
 * for example to derive one dimension from another.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(double), typeof(double))] 
    public class RatioKeepConverter : IValueConverter
    {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is accepted, so an int value returns UnsetValue even though it would
        // be numeric.
        if (!(value is double))
        {
            return DependencyProperty.UnsetValue;
        }

        double ratio;
        if (!double.TryParse(parameter as string, out ratio))
        {
            return DependencyProperty.UnsetValue;
        }

        // For example, a width of 200 with parameter "0.5" gives 100.
        return (double) value*ratio;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
    }
}
