/*
 * Builds the "+N" text for items beyond those a FirstItemsConverter with the same parameter shows.
 * values[0] is the total count, values[1] is an optional format, and the parameter is the shown
 * count (3 by default). Example: a total of 5 with no parameter gives 5 − 3 = 2, so "+2".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    public class RemainingCountTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length >= 2)
            {
                // A count that is not an int gives 0. That, or a total at or below the shown
                // count, returns the empty string.
                int remainingCount = (values[0] is int) ? ((int) values[0] - FirstItemsConverter.ShownCount(parameter)) : 0;
                string format = values[1] as string;

                if (remainingCount > 0)
                {
                    if (string.IsNullOrEmpty(format))
                        return "+" + remainingCount;
                    else
                        try
                        {
                            // The remaining count is passed to the format as {0}.
                            return string.Format(culture ?? CultureInfo.CurrentCulture, format, remainingCount);
                        }
                        catch (FormatException)
                        {
                            return "+" + remainingCount; // misconfigured
                        }
                }
            }

            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
