/*
 * Maps a boolean to a two-item selector index, false to 0 and true to 1, and maps the selected
 * index back to a boolean.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    [ValueConversion(typeof(bool), typeof(int))]
    public class BooleanToSelectedIndexConverter : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-boolean values, including null, give UnsetValue so the binding uses its
            // fallback.
            if (!(value is bool))
            {
                return DependencyProperty.UnsetValue;
            }

            return (bool)value == false ? 0 : 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is int))
            {
                return DependencyProperty.UnsetValue;
            }

            // Only index 1 maps to true; 0, -1 for no selection, or any other index all map to
            // false.
            return (int)value == 1 ? true : false;
        }

        #endregion
    }
}
