/*
 * Signed keep-alive message that identifies the issuer, license, subscription, client and device.
 * ClientKeepAliveResponse carries the matching reply.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class ClientKeepAliveRequest : SignedData
    {
        /// <summary>
        /// All five values are set here and exposed only through private setters, so a request
        /// cannot change after creation except through deserialization.
        /// </summary>
        public ClientKeepAliveRequest(
            string issuerCode,
            string licenseSerial,
            string subscriptionSerial,
            string clientCode,
            string deviceId)
        {
            IssuerCode = issuerCode;
            LicenseSerial = licenseSerial;
            SubscriptionSerial = subscriptionSerial;
            ClientCode = clientCode;
            DeviceId = deviceId;
        }

        [DataMember]
        public string IssuerCode { get; private set; }

        [DataMember]
        public string LicenseSerial { get; private set; }

        [DataMember]
        public string SubscriptionSerial { get; private set; }

        [DataMember]
        public string ClientCode { get; private set; }

        [DataMember]
        public string DeviceId { get; private set; }
    }
}
