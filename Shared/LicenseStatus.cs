/*
 * Signed pairing of the current license with its LicenseState; both are fixed by the constructor.
 */
namespace Shared
{
    public class LicenseStatus : SignedData
    {
        public LicenseStatus(LicenseInformation currentLicense, LicenseState state)
        {
            CurrentLicense = currentLicense;
            State = state;
        }

        public LicenseInformation CurrentLicense { get; private set; }

        public LicenseState State { get; private set; }
    }
}
