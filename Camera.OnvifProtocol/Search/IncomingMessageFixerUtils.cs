/*
 * Classifies raw incoming SOAP message text with ordinal, case-sensitive substring tests on the
 * envelope namespace, the method name, fixed marker strings and, for IsExacq, the content type.
 * Every classifier returns false unless the method name occurs somewhere in the text.
 * CreateMissingHeaders separately builds MessageID, Action and To header elements as one
 * concatenated fragment with no enclosing element.
 */
using System;

namespace Camera.OnvifProtocol.Search
{
    internal static class IncomingMessageFixerUtils
    {
        private const string AvigilonText = "avigilon";

        /// <summary>
        /// True only for non-SOAP-1.2 text with no exacq.com strings and a non-blank content type
        /// containing "/Exacq/".
        /// </summary>
        public static bool IsExacq(string method, string messageText, string contentType)
        {
            if (messageText.Contains("www.w3.org/2003/05/soap-envelope") || !messageText.Contains(method))
                return false;

            if (messageText.Contains("www.exacq.com") ||
                messageText.Contains("exacq.com/namespace"))
                return false;

            return !string.IsNullOrWhiteSpace(contentType) && contentType.Contains("/Exacq/");
        }

        public static bool IsAvigilon(string method, string messageText)
        {
            // Requires the SOAP 1.2 namespace declared on a Header element.
            if (!messageText.Contains("Header xmlns=\"http://www.w3.org/2003/05/soap-envelope\"") || !messageText.Contains(method))
                return false;

            // Any occurrence of AvigilonText rejects, so lowercase text matching it fails this
            // test.
            return !messageText.Contains("<avigilon-excluded-marker>") &&
                   !messageText.Contains(AvigilonText);
        }

        public static bool IsDahua(string method, string messageText)
        {
            // Requires the reverse of IsAvigilon: the text must not declare that Header namespace.
            if (messageText.Contains("Header xmlns=\"http://www.w3.org/2003/05/soap-envelope\"") || !messageText.Contains(method))
                return false;

            if (!messageText.Contains("http://schemas.xmlsoap.org/ws/2004/08/addressing/WsaHeader") ||
                messageText.Contains("<dahua-excluded-marker-1>") ||
                messageText.Contains("<dahua-excluded-marker-2>"))
                return false;

            // Text reporting "Invalid SOAP Action" is rejected here and in IsHikvision.
            return !messageText.Contains("Invalid SOAP Action");
        }

        public static bool IsHikvision(string method, string messageText)
        {
            if (messageText.Contains("www.w3.org/2003/05/soap-envelope") || !messageText.Contains(method))
                return false;

            // Both required markers must be present.
            if (!messageText.Contains("<hikvision-required-marker-1>") ||
                !messageText.Contains("<hikvision-required-marker-2>") ||
                messageText.Contains(AvigilonText))
                return false;

            return !messageText.Contains("Invalid SOAP Action");
        }

        /// <summary>
        /// Each call embeds a new GUID, and Action is always the GetDeviceInformationResponse URI
        /// whatever the method. The prefix also serves as the namespace value bound to "some", e.g.
        /// prefix "wsa" yields &lt;wsa:To xmlns:some="wsa" some:mustUnderstand="true"&gt;.
        /// </summary>
        public static string CreateMissingHeaders(string prefix, string serviceUrl)
        {
            return string.Concat(new[]
            {
                "<", prefix, ":MessageID>", Guid.NewGuid().ToString(), "</", prefix, ":MessageID><",
                prefix, ":Action xmlns:some=\"", prefix, "\" some:mustUnderstand=\"true\">http://www.onvif.org/ver10/device/wsdl/GetDeviceInformationResponse</",
                prefix, ":Action><", prefix, ":To xmlns:some=\"", prefix, "\" some:mustUnderstand=\"true\">", serviceUrl, "</", prefix, ":To>"
            });
        }
    }
}
