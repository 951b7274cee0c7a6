/*
 * Describes a signed request for a license whose fields callers fill in before signing. Each new
 * instance gets a random RequestCode, which outsiders cannot set. Clone yields a shallow copy that
 * must be signed again and carries its own RequestCode.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    #region Using Directives

    #endregion

    [DataContract]
    public class LicenseRequest : SignedData
    {
        public LicenseRequest()
        {
            RequestCode = Guid.NewGuid();
        }

        [DataMember]
        public Guid RequestCode { get; private set; }

        #region Exposed Data

        [DataMember]
        public string Email
        {
            get;
            set;
        }

        [DataMember] public LicenseFeatures Features { get; set; }

        [DataMember]
        public bool IsTrial { get; set; }

        [DataMember]
        public string SupplierCode
        {
            get;
            set;
        }

        /// <summary>
        /// Declared as short, so a request can ask for at most 32767 days, while LicenseInformation
        /// stores UsageDays as int.
        /// </summary>
        [DataMember] public short UsageDays { get; set; }

        [DataMember]
        public string Version { get; set; }

        #endregion

        public LicenseRequest Clone()
        {
            var result = (LicenseRequest)MemberwiseClone();
            // The copy starts with no signature rather than the original's.
            result.SetSignature(null);
            result.RequestCode = Guid.NewGuid();
            return result;
        }
    }
}
