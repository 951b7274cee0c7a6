/*
 * Body of a CreateSubscription call, carrying the account, quantity, supplier and store details
 * for a new subscription. All of its properties are public and settable, so GetHash covers each
 * one whose type is supported. Status is a plain int, not an enum.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public sealed class SubscriptionCreateRequest : SignedData
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string SecretKey { get; set; }
        [DataMember]
        public string FriendlyName { get; set; }
        [DataMember]
        public int Quantity { get; set; }
        [DataMember]
        public string SupplierCode { get; set; }
        [DataMember]
        public string Tag { get; set; }

        [DataMember]
        public string StoreSubscriptionId { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string StoreOrderId { get; set; }

        [DataMember]
        public string StorePeriodString { get; set; }
    }
}
