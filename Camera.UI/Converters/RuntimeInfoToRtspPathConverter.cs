/*
 * Turns a media profile's runtime information into its stream address by asking it for the UDP
 * transport URI; the conversion is one-way, since converting back throws.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using Camera.Common;

    class RuntimeInfoToRtspPathConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var mediaProfileRuntimeInfo = value as IMediaProfileRuntimeInfo;

            // Values that are not runtime information, including null, give UnsetValue so the
            // bound text falls back.
            if (mediaProfileRuntimeInfo == null)
            {
                return DependencyProperty.UnsetValue;
            }

            return mediaProfileRuntimeInfo.GetStreamUri(StreamingTransport.Udp);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
