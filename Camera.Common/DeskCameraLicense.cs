/*
 * Adapts a LicenseInformation to the License base type, using its Signature as the license key.
 */
using System.Runtime.Serialization;
using Shared;
using System.ComponentModel;

namespace Camera.Common
{
    [DataContract]
    public sealed class DeskCameraLicense : License
    {
        public LicenseInformation LicenseInformation { get; private set; }

        public DeskCameraLicense(LicenseInformation licenseInformation)
        {
            LicenseInformation = licenseInformation;
        }

        public override void Dispose()
        {
            LicenseInformation = null;
        }

        public override string LicenseKey
        {
            get
            {
                // After Dispose clears the information, or when null was passed in, the key falls
                // back to an empty string.
                return LicenseInformation == null ? "" : LicenseInformation.Signature;
            }
        }
    }
}
