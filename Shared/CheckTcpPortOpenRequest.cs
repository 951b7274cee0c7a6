/*
 * Signed, serializable request that names an IP address and TCP port, along with the client,
 * device and supplier codes identifying the caller.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class CheckTcpPortOpenRequest : SignedData
    {
        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string ClientCode { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string SupplierCode { get; set; }
    }

}
