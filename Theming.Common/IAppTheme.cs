/*
 * Extends IResourceProvider, so a theme exposes its resource dictionary alongside a read-only app
 * name, help strings and one string group per settings tab.
 */
using System.Windows;

namespace Theming.Common
{
    public interface IAppTheme: IResourceProvider
    {
        string AppName { get; }
        string HelpText { get; }
        string HelpWebsiteLink { get; }
        CameraSettingsTab CameraSettings { get; }
        VideoAudioSettingsTab VideoAudioSettings { get; }
        AppPasswordTab AppPassword { get; }
        LicenseInformationTab LicenseInformation { get; }
        AboutTab About { get; }
        UnblockTab Unblock { get; }
    }
}
