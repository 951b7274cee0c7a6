/*
 * Shows a bound audio source as itself when one is present and as the text "n/a" otherwise, and
 * converts back by keeping only real audio sources.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using Camera.Common;

namespace Camera.UI.Converters
{
    public class AudioSourceToNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            AudioSource audioSource = value as AudioSource;
            if (audioSource != null)
                return audioSource;
            else
                return "n/a";
        }

        /// <summary>
        /// The "n/a" placeholder, or any other value that is not an AudioSource, comes back as
        /// null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value as AudioSource;
        }
    }
}
