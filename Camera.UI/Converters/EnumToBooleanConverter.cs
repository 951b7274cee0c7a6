/*
 * Turns an enum value into true when it equals the converter parameter, and turns true back into
 * that parameter, so several controls can each bind to one enum property.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumToBooleanConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }

            // Boxed enum equality also checks the type, so the parameter must be the same enum
            // value, not its name as a string.
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A false from the target leaves the source untouched instead of writing a value.
            if (!value.Equals(true))
            {
                return Binding.DoNothing;
            }

            return parameter;
        }

        #endregion
    }
}
