/*
 * WPF binding converter that turns an EncodingType into true only for H264 or H265, for example to
 * switch on settings that apply just to those two encodings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Camera.Common;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(EncodingType), typeof(bool))]
    internal class IsEncodingTypeH264OrH265Converter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed EncodingType, and anything else, null included, returns
            // UnsetValue so the binding uses its fallback.
            if (!(value is EncodingType))
            {
                return DependencyProperty.UnsetValue;
            }
            var valueAsEncodingType = (EncodingType)value;
            // Every other enum member, such as a value that is neither H264 nor H265, maps to
            // false.
            return valueAsEncodingType == EncodingType.H264 || valueAsEncodingType == EncodingType.H265;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
