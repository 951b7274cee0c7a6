/*
 * WPF binding converter that reports whether any mixer source builder in a list is switched on, so
 * a view can enable or show something only when at least one builder is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Camera.UI.CustomInputSource;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(IList<MixerSourceBuilderBase>), typeof(bool))]
    public class HasEnabledMixerSourceBuilderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not an IList of MixerSourceBuilderBase, including null, becomes
            // null here, and returning UnsetValue then makes the binding fall back to its
            // FallbackValue.
            var source = value as IList<MixerSourceBuilderBase>;
            if (source == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Stops at the first enabled item, and an empty list gives false.
            return source.Any(item => item.IsEnabled);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
