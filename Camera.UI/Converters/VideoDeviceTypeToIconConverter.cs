/*
 * Maps a VideoDeviceType to a Geometry looked up by key in the application resources. The
 * converter parameter can name an icon set, which replaces the key's "Device" prefix. A value of
 * another type, no current application, an unknown key, or a resource that is not a Geometry each
 * give null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Camera.Common;

namespace Camera.UI.Converters
{
    public class VideoDeviceTypeToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is VideoDeviceType)) return null;
            VideoDeviceType deviceType = (VideoDeviceType) value;
            var key = IconKeyFor(deviceType, parameter as string);
            // TryFindResource returns null for an unknown key, and the as cast turns a resource
            // that is not a Geometry into null.
            return Application.Current?.TryFindResource(key) as Geometry;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        internal static string IconKeyFor(VideoDeviceType type, string iconSet)
        {
            string key = IconKeyFor(type);
            // With an icon set, the "Device" prefix is replaced, e.g. set "Small" and Screen
            // give "SmallDesktop". Every key from the method below must keep that prefix.
            return string.IsNullOrEmpty(iconSet) ? key : iconSet + key.Substring("Device".Length);
        }

        internal static string IconKeyFor(VideoDeviceType type)
        {
            switch (type)
            {
                case VideoDeviceType.Screen:
                    return @"DeviceDesktop";
                case VideoDeviceType.Http:
                    return @"DeviceCloud";
                case VideoDeviceType.Rtsp:
                    return @"DeviceNetwork";
                case VideoDeviceType.Webcam:
                    return @"DeviceWebcam";
                case VideoDeviceType.File:
                    return @"DeviceFilm";
                case VideoDeviceType.Image:
                    return @"DeviceImage";
            }

            // Any enum value not listed in the switch falls back to DeviceUndefined, which still
            // carries the Device prefix that the overload above strips.
            return @"DeviceUndefined";
        }
    }
}
