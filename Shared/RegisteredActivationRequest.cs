/*
 * Pairs a registration id with the ProxyLicenseRequest it names. It is the element type that
 * GetUnassignedRequests returns. Both values are set only by the constructor or by
 * deserialization.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class RegisteredActivationRequest
    {
        [DataMember]
        public string RegistrationId { get; private set; }

        [DataMember]
        public ProxyLicenseRequest Request { get; private set; }

        public RegisteredActivationRequest(string registrationId, ProxyLicenseRequest request)
        {
            RegistrationId = registrationId;
            Request = request;
        }
    }
}
