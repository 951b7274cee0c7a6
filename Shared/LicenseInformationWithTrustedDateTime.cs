/*
 * Bundles a license with a TrustedDateTime so both serialize together in one data contract; the
 * constructor stores both as given, without checks.
 */
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public sealed class LicenseInformationWithTrustedDateTime
    {
        public LicenseInformationWithTrustedDateTime(LicenseInformation license, TrustedDateTime trustedDateTime)
        {
            License = license;
            TrustedDateTime = trustedDateTime;
        }

        [DataMember]
        public LicenseInformation License { get; private set; }

        [DataMember]
        public TrustedDateTime TrustedDateTime { get; private set; }
    }
}
