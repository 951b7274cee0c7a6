/*
 * The states a license can be in, from none present to Ok.
 */
namespace Shared
{
    public enum LicenseState
    {
        NoLicense,
        NoActivation,
        CorruptedActivation,
        Expired,
        Ok
    }
}
