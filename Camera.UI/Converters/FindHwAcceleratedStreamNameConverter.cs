/*
 * Finds the name of the media profile that is currently streaming through a hardware-accelerated
 * controller of the bound streaming controller; the conversion is one-way, since converting back
 * throws.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    using Camera.Common;

    public class FindHwAcceleratedStreamNameConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var streamingController = value as IStreamingController;

            if (streamingController == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Takes the first profile, in the configuration's order, that is both started and
            // whose actual runtime controller type reports hardware acceleration; started
            // software-only profiles are skipped.
            var currentMediaProfile =
                streamingController.StreamingConfiguration.StreamingSessionConfiguration.Profiles.FirstOrDefault(
                    item => item.IsStarted && item.RuntimeInfo.ActualStreamingControllerType.IsHwAccelerated);

            // With no such profile, for example when nothing is started or only software encoding
            // runs, UnsetValue is returned so the bound text falls back.
            if (currentMediaProfile == null)
            {
                return DependencyProperty.UnsetValue;
            }

            return currentMediaProfile.Name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
