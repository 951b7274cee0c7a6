/*
 * Serializable activation request that sends the license serial, supplier, device, setup, client,
 * OS and PC name details. It inherits from SignedData, and every property is a data member.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class ActivateLicenseRequest : SignedData
    {
        [DataMember]
        public string SupplierCode { get; set; }

        [DataMember]
        public string LicenseSerial { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string SetupId { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public string OsCode { get; set; }

        [DataMember]
        public string LicenseSign { get; set; }

        [DataMember]
        public string PcName { get; set; }
    }

}
