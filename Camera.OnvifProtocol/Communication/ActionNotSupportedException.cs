/*
 * Represents the ONVIF action-not-supported fault, coded wsan:ActionNotSupported in the ONVIF
 * action fault namespace.
 */
namespace Camera.OnvifProtocol.Communication
{
    internal class ActionNotSupportedException : OnvifFaultException
    {
        public ActionNotSupportedException() : base("The requested action is not supported", "wsan:ActionNotSupported")
        {
        }
    }
}
