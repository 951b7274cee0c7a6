/*
 * Turns two bound values, a runtime hardware flag and an HwAccelerationType, into an EncoderMark
 * for display. A null or empty values array gives NoMark. A flag that is not true gives
 * NotStarted. A true flag with an acceleration value goes through MarkFor. MarkFor holds the
 * acceleration-to-mark mapping by itself.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Camera.Common;
using Camera.UI.ViewModel;

namespace Camera.UI.Converters
{
    public class EncoderMarkConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length >= 1)
            {
                bool runtimeHwEnabled = false;
                object value;
                
                value = values[0];
                // A first value that is not a bool, such as an unset binding, counts as false, so
                // it gives NotStarted rather than NoMark.
                if (value is bool) runtimeHwEnabled = (bool) value;
                if (!runtimeHwEnabled)
                    return EncoderMark.NotStarted;

                // If only the flag is bound, or the second value has another type, control falls
                // through to NoMark.
                if (values.Length > 1)
                {
                    value = values[1];
                    if (value is HwAccelerationType)
                    {
                        var acceleration = (HwAccelerationType) value;
                        return MarkFor(acceleration);
                    }
                }
            }
            return EncoderMark.NoMark;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        internal static EncoderMark MarkFor(HwAccelerationType acceleration)
        {
            switch (acceleration)
            {
                case HwAccelerationType.Hardware:
                    return EncoderMark.HW;
                case HwAccelerationType.Partial:
                    return EncoderMark.Partial;
                case HwAccelerationType.Software:
                    return EncoderMark.CPU;
                case HwAccelerationType.Direct:
                    return EncoderMark.Direct;
                // Acceleration values outside the four listed cases give NoMark, the same as a
                // missing second value.
                default:
                    return EncoderMark.NoMark;
            }
        }
    }
}
