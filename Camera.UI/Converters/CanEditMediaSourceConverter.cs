/*
 * Decides whether a media source may be edited from its video source's device type: file and image
 * sources cannot be edited, every other device type can. The binding is one-way, since converting
 * back throws.
 */
namespace Camera.UI.Converters
{
    #region

    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using Camera.GstLiveStreamerAndEncoder;

    #endregion

    [ValueConversion(typeof(MediaSource), typeof(bool))]
    public class CanEditMediaSourceConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var mediaSource = value as MediaSource;
            // A missing media source or missing video source gives UnsetValue rather than false,
            // so the bound property takes its fallback value.
            if (mediaSource == null)
            {
                return DependencyProperty.UnsetValue;
            }

            var videoSource = mediaSource.VideoSource;
            if (videoSource == null)
            {
                return DependencyProperty.UnsetValue;
            }

            if (videoSource.DeviceType == Common.VideoDeviceType.File)
            {
                return false;
            }

            // Reached only for non-file types, so this is false just for Image and true for any
            // other device type.
            return videoSource.DeviceType != Common.VideoDeviceType.Image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
