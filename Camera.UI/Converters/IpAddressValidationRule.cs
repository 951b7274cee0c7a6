/*
 * Binding validation rule that accepts input only when IPAddress.TryParse can read it as an IPv4
 * or IPv6 address.
 */
using System.Globalization;
using System.Net;
using System.Windows.Controls;
using Camera.UI.Properties;

namespace Camera.UI.Converters
{
    internal class IpAddressValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            IPAddress address;
            // Non-string input becomes null, which TryParse rejects, so the localized error
            // message from Resources is shown.
            return 
                IPAddress.TryParse(value as string, out address)
                ? new ValidationResult(true, null)
                : new ValidationResult(false, Resources.IpAddressValidationRuleConverter_Validation_Error_Message);
        }
    }
}
