/*
 * Adds an update payload to SubscriptionRequest: a random string, the store order id, and a
 * dictionary of named property values.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public sealed class SubscriptionUpdateRequest : SubscriptionRequest
    {
        [DataMember]
        public string RandomString { get; set; }

        [DataMember]
        public IDictionary<string, object> PropertiesToUpdate { get; set; }

        [DataMember]
        public string StoreOrderId { get; set; }
    }
}
