/*
 * Tests whether a bound integer is strictly greater than a threshold given as the converter
 * parameter; the conversion is one-way only.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(int), typeof(bool))]
    public class GreaterThanConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int paramNumer;

            // The parameter must be a string holding an integer, as written in XAML; a boxed int
            // parameter is not a string, so it also yields UnsetValue.
            if (!int.TryParse(parameter as string, out paramNumer))
            {
                return DependencyProperty.UnsetValue;
            }

            if (!(value is int))
            {
                return DependencyProperty.UnsetValue;
            }

            // Strict comparison: value 3 with parameter "2" gives true, while value 2 with "2"
            // gives false.
            return (int)value > paramNumer;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
