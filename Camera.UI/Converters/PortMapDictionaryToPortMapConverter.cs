/*
 * Multi-binding converter that looks up the port map for one camera in a dictionary of cameras to
 * port maps, expecting the dictionary as the first binding and the camera as the second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Camera.Common;
using Camera.UI.PortForwarding;

namespace Camera.UI.Converters
{
    public class PortMapDictionaryToPortMapConverter : IMultiValueConverter
    {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values == null)
        {
            return DependencyProperty.UnsetValue;
        }

        // Any bindings beyond the first two are ignored.
        if (values.Length < 2)
        {
            return DependencyProperty.UnsetValue;
        }

        var dictionary = values[0] as IDictionary<ICamera, PortMap>;
        var camera = values[1] as ICamera;

        // Each failure case returns UnsetValue so the binding shows its fallback rather than
        // throwing: the dictionary or camera is missing or of the wrong type.
        if (dictionary == null)
        {
            return DependencyProperty.UnsetValue;
        }

        if (camera == null)
        {
            return DependencyProperty.UnsetValue;
        }

        // The key is matched by the dictionary's own equality for ICamera, and a camera with no
        // entry also returns UnsetValue instead of letting the indexer throw KeyNotFoundException.
        if (!dictionary.ContainsKey(camera))
        {
            return DependencyProperty.UnsetValue;
        }

        return dictionary[camera];
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
    }
}
