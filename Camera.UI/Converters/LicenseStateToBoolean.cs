/*
 * Reports whether a bound license state equals the license state given as the converter parameter;
 * the conversion is one-way, since converting back throws.
 */
namespace Camera.UI.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    using Shared;

    [ValueConversion(typeof(LicenseState), typeof(bool))]
    public class LicenseStateToBoolean : IValueConverter
    {
        #region Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is LicenseState))
            {
                return DependencyProperty.UnsetValue;
            }

            // The parameter must be a real LicenseState value, for example one supplied through
            // x:Static; a plain string from XAML is not converted and gives UnsetValue.
            if (!(parameter is LicenseState))
            {
                return DependencyProperty.UnsetValue;
            }

            return (LicenseState)value == (LicenseState)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
