/*
 * Activation request used by the proxy service, holding device, setup, client, OS and PC details
 * plus an optional comment and a UTC timestamp. The constructor is internal, so only code in this
 * assembly builds one; elsewhere it is filled by data-contract deserialization. The private
 * setters still count as writable for SignedData.GetHash, so these properties can feed the hash if
 * their types are supported.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class ProxyLicenseRequest : SignedData
    {
        [DataMember]
        public string SetupId { get; private set; }

        [DataMember]
        public string PcName { get; private set; }

        [DataMember]
        public string DeviceId { get; private set; }

        [DataMember]
        public string ClientId { get; private set; }

        [DataMember]
        public string OsCode { get; private set; }

        [DataMember]
        public string Comment { get; private set; }

        [DataMember]
        public DateTime RequestDateTime { get; private set; }

        /// <summary>
        /// comment defaults to null when omitted.
        /// </summary>
        internal ProxyLicenseRequest(string deviceId, string setupId, string pcName, string clientId, string osCode, string comment = null)
        {
            DeviceId = deviceId;
            SetupId = setupId;
            OsCode = osCode;
            ClientId = clientId;
            PcName = pcName;
            Comment = comment;
            // The time is taken at construction, so it records when the request object was built,
            // in UTC.
            RequestDateTime = DateTime.Now.ToUniversalTime();
        }
    }
}
