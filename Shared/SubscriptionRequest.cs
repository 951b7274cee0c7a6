/*
 * Names a subscription by store id and supplier code for lookup calls.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class SubscriptionRequest : SignedData
    {
        [DataMember]
        public string StoreSubscriptionId { get; set; }

        [DataMember]
        public string SupplierCode { get; set; }
    }
}
