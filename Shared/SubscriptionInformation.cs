/*
 * Signed, serializable subscription record of an id, email, secret key and friendly name. The
 * constructor stores all four as given, without checks, and private setters keep callers from
 * changing them afterwards.
 */
using System.Runtime.Serialization;

namespace Shared
{
    #region Using Directives

    #endregion

    [DataContract]
    public sealed class SubscriptionInformation : SignedData
    {
        public SubscriptionInformation(string id, string email, string secretKey, string friendlyName)
        {
            Id = id;
            Email = email;
            SecretKey = secretKey;
            FriendlyName = friendlyName;
        }

        [DataMember]
        public string Id { get; private set; }

        [DataMember]
        public string Email { get; private set; }

        [DataMember]
        public string SecretKey { get; private set; }

        [DataMember]
        public string FriendlyName { get; private set; }
    }
}
