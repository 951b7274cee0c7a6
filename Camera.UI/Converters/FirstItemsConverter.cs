using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    /// <summary>
    /// A converter for ItemsControl.ItemsSource:
    /// An IEnumerable of view models for all items becomes a list of up to n first view models.
    /// </summary>
    public class FirstItemsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
                return null;

            IEnumerable items = values[0] as IEnumerable;

            // A new list is built on each call, so the result is a snapshot and later changes to
            // the source are not seen until the binding updates.
            return (items == null) ? null : items.Cast<object>().Take(ShownCount(parameter)).ToList();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Shared with RemainingCountTextConverter, so the shown and remaining counts agree for the
        /// same parameter.
        /// </summary>
        internal static int ShownCount(object parameter)
        {
            int n;

            // A missing, non-numeric or negative parameter falls back to 3; 0 is allowed and shows
            // nothing.
            if (int.TryParse(parameter as string, out n) && n >= 0)
            {
                return n;
            }

            return 3;
        }
    }
}
