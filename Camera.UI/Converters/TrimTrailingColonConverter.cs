/*
 * Strips trailing colons (ASCII or fullwidth) and trailing whitespace, including the no-break
 * space, from a bound string. Values that are not strings are returned unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    public class TrimTrailingColonConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            return text == null ? value : Trim(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        internal static string Trim(string text)
        {
            int to = text.Length;
            // Steps back over any mix of colons and spaces. "Name : " becomes "Name", and a string
            // made only of these characters becomes empty.
            while (to > 0)
            {
                if (text[to-1] == ':' || text[to-1] == '\uFF1A') to--; else
                if (IsSpace(text[to-1])) to--; else
                break;
            }
            return text.Substring(0, to);
        }

        private static bool IsSpace(char c)
        {
            return char.IsWhiteSpace(c) || c == '\u00a0';
        }
    }
}
