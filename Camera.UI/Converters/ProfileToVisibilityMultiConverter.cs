/*
 * Decides which media profile of a streaming session is shown: the session configuration and the
 * profile to test arrive as the two multi-binding values, and the result is Visible only when that
 * profile is the one picked from the session. Every profile in a list is compared against the same
 * pick, so at most one is visible at a time. The pick is a started profile first, by acceleration
 * type, and then the first profile that is not started.
 */
namespace Camera.UI.Converters
{
    #region

    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    using Camera.Common;
    using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;

    #endregion

    public class ProfileToVisibilityMultiConverter : IMultiValueConverter
    {
        #region Methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The multi-binding must supply exactly two values, the session configuration first
            // and the profile second; any other shape gives UnsetValue.
            if (values == null || values.Length != 2)
            {
                return DependencyProperty.UnsetValue;
            }

            var streamingSessionConfiguration = values[0] as StreamingSessionConfiguration;
            var currentMediaProfile = values[1] as IMediaProfile;

            if (streamingSessionConfiguration == null || currentMediaProfile == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Started profiles are collected into a list once, so each search below scans the same
            // snapshot in configuration order.
            var startedMediaProfiles =
                streamingSessionConfiguration.Profiles.Where(item => item.IsStarted).ToList();

            var profile1 =
                startedMediaProfiles.FirstOrDefault(
                    item => item.RuntimeInfo.AccelerationType == HwAccelerationType.Hardware);

            var profile2 =
               startedMediaProfiles.FirstOrDefault(
                   item => item.RuntimeInfo.AccelerationType == HwAccelerationType.Hardware);

            var profile3 =
                startedMediaProfiles.FirstOrDefault(
                    item => item.RuntimeInfo.AccelerationType == HwAccelerationType.Hardware);

            var profile4 =
                startedMediaProfiles.FirstOrDefault(
                    item => item.RuntimeInfo.AccelerationType == HwAccelerationType.Software);

            var profile5 =
                startedMediaProfiles.FirstOrDefault(
                    item => item.RuntimeInfo.AccelerationType == HwAccelerationType.Hardware);

            // Used when no started profile matches, so before any streaming starts the first
            // unstarted profile is the one shown.
            var notStartedMediaProfile =
                streamingSessionConfiguration.Profiles.FirstOrDefault(item => !item.IsStarted);

            // The order of these checks is the ranking: hardware, then software-only. If several
            // types are started, only the first match here is visible.
            if (profile1 != null)
            {
                // Profiles are compared by reference, so the bound profile must be the same
                // instance the configuration holds. For example, with A unstarted, B started in
                // software and C started in hardware, only C is Visible.
                return currentMediaProfile == profile1 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (profile2 != null)
            {
                return currentMediaProfile == profile2 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (profile3 != null)
            {
                return currentMediaProfile == profile3 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (profile4 != null)
            {
                return currentMediaProfile == profile4 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (profile5 != null)
            {
                return currentMediaProfile == profile5 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (notStartedMediaProfile != null)
            {
                return currentMediaProfile == notStartedMediaProfile ? Visibility.Visible : Visibility.Collapsed;
            }

            // Reached only when the session has no profiles, or when every profile is started and
            // none uses hardware or software acceleration.
            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
