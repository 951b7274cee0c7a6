/*
 * WPF binding converter that tells whether a bound string parses as an IPv6 address, one way only.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Windows.Data;

namespace Camera.UI.Converters
{
    [ValueConversion(typeof(string), typeof(bool))]
    public class IsIPv6AddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IPAddress ipAddress;
           
            // Unlike the other converters, bad input gives false rather than UnsetValue: a
            // non-string becomes null and fails TryParse, and a valid IPv4 address parses with the
            // InterNetwork family, so it also returns false.
            return
                IPAddress.TryParse(value as string, out ipAddress)
                && ipAddress.AddressFamily == AddressFamily.InterNetworkV6;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
