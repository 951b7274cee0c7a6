/*
 * Describes one device seat of a subscription, as returned by GetSubscriptionSeats. It does not
 * derive from SignedData, so it carries no signature and no GetHash.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class WebSubscriptionSeat
    {
        [DataMember]
        public string StoreSubscriptionId { get; set; }

        [DataMember]
        public string PcName { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string OsCode { get; set; }

        [DataMember]
        public string ClientCode { get; set; }

        [DataMember]
        public DateTime CreateDateUtc { get; set; }
    }
}
