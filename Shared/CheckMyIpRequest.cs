/*
 * Signed, serializable request that identifies a client, device and supplier and carries no other
 * payload.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class CheckMyIpRequest : SignedData
    {
        [DataMember]
        public string ClientCode { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string SupplierCode { get; set; }
    }

}
