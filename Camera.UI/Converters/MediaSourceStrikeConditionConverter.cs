/*
 * Decides from bound booleans whether the media source link is shown struck out: has-video,
 * has-audio and an optional third flag for allowed audio recording. The link is struck out when
 * video is missing, or when audio is missing while audio recording is allowed.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    /// <summary>
    /// Value converter to control striked out state of media source link.
    /// </summary>
    public class MediaSourceStrikeConditionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                object value;
                // If the first or second value is not a bool, the check ends with false.
                value = values[0]; if (!(value is bool)) return false;
                bool hasVideo = (bool)value;

                value = values[1]; if (!(value is bool)) return false;
                bool hasAudio = (bool)value;

                bool isRecordingAudioAllowed = false;

                if (values.Length >= 3)
                {
                    value = values[2];
                    if (value is bool)
                    {
                        isRecordingAudioAllowed = (bool)value;
                    }
                }

                // && binds tighter than ||. With hasVideo true and hasAudio false, allowed true
                // gives true and allowed false gives false.
                return !hasAudio && isRecordingAudioAllowed || !hasVideo;
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
