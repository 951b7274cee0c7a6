/*
 * Combines bound boolean values with a logical AND for WPF multi-bindings, and splits a boolean
 * back into matching values for two-way bindings.
 */
namespace Camera.UI.Converters
{
    #region

    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    #endregion

    public class AndConverter : IMultiValueConverter
    {
        #region Methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // Any null or non-boolean entry yields UnsetValue, so the binding uses its fallback
            // instead of failing on the cast below.
            if (values.Any(item => !(item is bool)))
            {
                return DependencyProperty.UnsetValue;
            }

            // Only the first two values are combined; any further values are type-checked but
            // otherwise ignored.
            return (bool)values[0] && (bool)values[1];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            if (!(value is bool))
            {
                return null;
            }

            // Both sources get the same value, so a false that came from (true, false) is written
            // back as (false, false).
            if (!(bool)value)
            {
                return new object[] { false, false };
            }

            return new object[] { true, true };
        }

        #endregion
    }
}
