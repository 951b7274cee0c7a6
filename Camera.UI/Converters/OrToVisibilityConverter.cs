/*
 * Multi-binding converter that shows an element when either of its first two bound booleans is
 * true and collapses it otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    public class OrToVisibilityConverter : IMultiValueConverter
    {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // With fewer than two bindings there is nothing to combine, so the element stays hidden,
        // and any values after the second are ignored.
        if (values.Length < 2)
        {
            return Visibility.Collapsed;
        }
        bool value0;
        bool value1;

        var value = values[0];
        // A value that is not a bool, such as UnsetValue while a binding is still resolving,
        // collapses the element instead of failing the conversion.
        if (value is bool)
        {
            value0 = (bool)value;
        }
        else
        {
            return Visibility.Collapsed;
        }

        value = values[1];
        if (value is bool)
        {
            value1 = (bool)value;
        }
        else
        {
            return Visibility.Collapsed;
        }
        // For example, false and true give Visible, while false and false give Collapsed.
        return value0 || value1 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
    }
}
