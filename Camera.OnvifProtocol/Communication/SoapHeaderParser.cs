/*
 * Returns the action parameter of a Content-Type header with its surrounding quotes removed, or
 * null when the parameter is missing or the header cannot be parsed.
 */
using System;
using System.Net.Mime;

namespace Camera.OnvifProtocol.Communication
{
    public static class SoapHeaderParser
    {
        public static string ExtractSoapAction( string contentTypeHeader )
        {
            try
            {
                var ct = new ContentType( contentTypeHeader );
                return ct.Parameters["action"]?.Trim( '"' );
            }
            catch
            {
                return null;
            }
        }
    }
}
