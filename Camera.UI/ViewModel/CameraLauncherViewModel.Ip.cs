/*
 * Declares five IP resolution cases as a private enum nested in the launcher view model.
 */
namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel
    {
        private enum IpResolutionCase
        {
            BaselinePersist,
            RepairMac,
            SavedIp,
            RuntimeOverride,
            Block
        }
    }
}
