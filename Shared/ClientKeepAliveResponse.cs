/*
 * Signed reply to a keep-alive that reports, for one license serial, whether it is alive, together
 * with a TrustedDateTime value. All values are fixed by the constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Shared
{
    [DataContract]
    public class ClientKeepAliveResponse : SignedData
    {
        public ClientKeepAliveResponse(
            string licenseSerial,
            bool isAlive,
            TrustedDateTime dateTime)
        {
            LicenseSerial = licenseSerial;
            IsAlive = isAlive;
            DateTime = dateTime;
        }

        [DataMember]
        public string LicenseSerial { get; private set; }

        [DataMember]
        public bool IsAlive { get; private set; }

        [DataMember]
        public TrustedDateTime DateTime { get; private set; }
    }

}
