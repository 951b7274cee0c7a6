/*
 * Signed request for a subscription seat. It sends the subscription serial and a hash of its
 * secret key, plus the PC name, device, OS, client and setup identifiers of the requesting
 * machine.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class SubscriptionSeatRequest : SignedData
    {
        /// <summary>
        /// In the parameter list osCode comes before clientCode, unlike the property order.
        /// Positional callers must therefore follow this signature, because swapping the two
        /// strings compiles without error.
        /// </summary>
        public SubscriptionSeatRequest(
            string subscriptionSerial,
            string secretKeyHash,
            string pcName,
            string deviceId,
            string osCode,
            string clientCode,
            string setupId)
        {
            SubscriptionSerial = subscriptionSerial;
            SecretKeyHash = secretKeyHash;
            PcName = pcName;
            DeviceId = deviceId;
            ClientCode = clientCode;
            SetupId = setupId;
            OsCode = osCode;
        }

        [DataMember]
        public string SubscriptionSerial { get; private set; }

        [DataMember]
        public string SecretKeyHash { get; private set; }

        [DataMember]
        public string PcName { get; private set; }

        [DataMember]
        public string DeviceId { get; private set; }

        [DataMember]
        public string OsCode { get; private set; }

        [DataMember]
        public string ClientCode { get; private set; }

        [DataMember]
        public string SetupId { get; private set; }
    }
}
