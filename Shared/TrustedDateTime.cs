/*
 * Signed time value tied to one license serial. Its properties are set only through the
 * constructor or by deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class TrustedDateTime : SignedData
    {
        [DataMember]
        public DateTime DateTimeUtc { get; private set; }

        [DataMember]
        public string LicenseSerial { get; private set; }

        public TrustedDateTime(DateTime dateTimeUtc, string licenseSerial)
        {
            DateTimeUtc = dateTimeUtc;
            LicenseSerial = licenseSerial;
        }
    }
}
