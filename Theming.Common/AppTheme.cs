/*
 * Root object of a theme. XmlSerializer fills its strings, the AppDefaults block and one nested
 * object per tab from same-named child elements. None of the nested properties has an initializer,
 * so a theme that omits a tab's element leaves that property null, and callers reading its strings
 * must expect that. SnapshotStream and ResourceManager are marked XmlIgnore and are never read
 * from or written to the XML, so they only hold what code assigns after loading.
 */
using System;
using System.IO;
using System.Resources;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AppTheme : ResourceProvider, IAppTheme
    {
        [XmlElement] public string AppClosingText { get; set; }
        [XmlIgnore] public Stream SnapshotStream { get; set; }
        [XmlIgnore] public ResourceManager ResourceManager { get; set; }
        [XmlElement] public AppDefaults AppDefaults { get; set; }
        [XmlElement] public string Title { get; set; }
        [XmlElement] public string AppName { get; set; }
        [XmlElement] public string WorkingFolder { get; set; }
        [XmlElement] public string HelpText { get; set; }
        [XmlElement] public string HelpWebsiteLink { get; set; }
        [XmlElement] public string OfflineActivationReadmeFileText { get; set; }
        /// <summary>
        /// The underscore carries into the element names, e.g. &lt;LicenseDialog_FileFilter&gt;.
        /// </summary>
        [XmlElement] public string LicenseDialog_OfflineActivationFolderPath { get; set; }
        [XmlElement] public string LicenseDialog_FileFilter { get; set; }
        [XmlElement] public string LicenseDialog_OpenFileFilter { get; set; }
        [XmlElement] public CameraSettingsTab CameraSettings { get; set; }
        [XmlElement] public VideoAudioSettingsTab VideoAudioSettings { get; set; }
        [XmlElement] public AppPasswordTab AppPassword { get; set; }
        [XmlElement] public LicenseInformationTab LicenseInformation { get; set; }
        [XmlElement] public AboutTab About { get; set; }
        [XmlElement] public UnblockTab Unblock { get; set; }
        [XmlElement] public AppMessages Messages { get; set; }
        [XmlElement] public OptionsTab Options { get; set; }
        [XmlElement] public AddCustomInputSourceTab AddCustomInputSource { get; set; }
        [XmlElement] public StartedCameraInfoTab  StartedCameraInfo { get; set; }
        [XmlElement] public ConfigureControllerTab ConfigureController { get; set; }
        [XmlElement] public ConfigureOverlayTab ConfigureOverlay { get; set; }
        [XmlElement] public ConfigureMotionTab ConfigureMotion { get; set; }
        [XmlElement] public PortForwardingTab PortForwarding { get; set; }
        [XmlElement] public AppUpdatingTab AppUpdating { get; set; }
    }
}
