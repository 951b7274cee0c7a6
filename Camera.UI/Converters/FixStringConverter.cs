/*
 * Cleans a bound string for display by passing it through the TrimExtraSymbols extension; the
 * conversion is one-way, since converting back throws.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    using Camera.Common;

    [ValueConversion(typeof(string), typeof(string))]
    public class FixStringConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valueStr = value as string;

            // Null, empty and whitespace-only strings skip trimming and are returned as they are;
            // a non-string value becomes null through the as cast.
            if (!string.IsNullOrWhiteSpace(valueStr))
            {
                return valueStr.TrimExtraSymbols();
            }

            return valueStr;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
