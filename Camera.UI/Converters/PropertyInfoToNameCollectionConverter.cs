/*
 * WPF binding converter that turns a list of reflected properties into their names, for example to
 * fill a list control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    internal class PropertyInfoToNameCollectionConverter : IValueConverter
    {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A PropertyInfo array, such as the one Type.GetProperties returns, also passes this cast
        // because arrays implement IList of T.
        var properties = value as IList<PropertyInfo>;
        if (properties == null)
        {
            return DependencyProperty.UnsetValue;
        }
        // The result is a lazy sequence, so the names are read from the list each time the binding
        // target enumerates it.
        return properties.Select(item => item.Name);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
    }
}
