/*
 * Multi-binding converter that packs its bound values into a string array, for example to pass
 * several bound strings together as one command parameter.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    internal class ValuesToArrayConverter : IMultiValueConverter
    {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null)
        {
            return DependencyProperty.UnsetValue;
        }

        // Each value that is not a string becomes a null entry, so the array keeps the same length
        // and order as the bindings.
        return values.Select(item => item as string).ToArray();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
    }
}
