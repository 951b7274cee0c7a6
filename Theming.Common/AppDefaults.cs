/*
 * Holds default settings and visibility flags for app options, deserialized by XmlSerializer from
 * the AppDefaults element of a theme. No property has an initializer, so a missing element leaves
 * a bool false, an int 0 and a string null. Many settings come as a pair: a Use, Allow or Default
 * value with a Show flag beside it.
 */
using System;
using System.Xml.Serialization;

namespace Theming.Common
{
    [Serializable]
    public class AppDefaults
    {
        [XmlElement] public bool AllowMultipleCamerasMode { get; set; }
        [XmlElement] public bool AllowMultipleChannelsMode { get; set; }

        [XmlElement] public bool AllowImportingFromLocalLicensesServer { get; set; }

        /// <summary>
        /// UseDynamicRtspPort, ShowDynamicRtspPort and DefaultRtspPort form one group; a theme
        /// lacking the DefaultRtspPort element reads as port 0.
        /// </summary>
        [XmlElement] public bool UseDynamicRtspPort { get; set; }

        [XmlElement] public bool ShowDynamicRtspPort { get; set; }

        [XmlElement] public int DefaultRtspPort { get; set; }

        /// <summary>
        /// Address strings are kept as plain text, with no format check in this class.
        /// </summary>
        [XmlElement] public string DefaultLicenseServerAddress { get; set; }

        [XmlElement] public bool AudioConnectByDevicePath { get; set; }

        [XmlElement] public bool UseCompatibilityMode { get; set; }

        [XmlElement] public bool ShowCompatibilityMode { get; set; }

        [XmlElement] public bool UseBuggyVmsTricks { get; set; }

        [XmlElement] public bool ShowBuggyVmsTricks { get; set; }

        [XmlElement] public bool UsePreventWindowsIdle { get; set; }

        [XmlElement] public bool ShowPreventWindowsIdle { get; set; }
        [XmlElement] public bool AllowMfSoftwareEncoder { get; set; }
        [XmlElement] public bool ShowAllowMfSoftwareEncoder { get; set; }
        [XmlElement] public bool UseHiddenMode { get; set; }
        [XmlElement] public bool ShowHiddenMode { get; set; }


        [XmlElement] public bool UseCtrlAltD { get; set; }

        [XmlElement] public bool ShowCtrlAltD { get; set; }


        [XmlElement] public bool AllowUsersChangeInOnvif { get; set; }
        [XmlElement] public bool HideMotionSection { get; set; }
        [XmlElement] public bool HideManageByNVRSection { get; set; }

        [XmlElement] public bool DisableH265Option { get; set; }

        [XmlElement] public bool AudioUseWasapi { get; set; }

        /// <summary>
        /// Naming modes are plain ints with no enum, so the XML must hold the number itself, e.g.
        /// &lt;RtspUrlNamingForScreens&gt;1&lt;/RtspUrlNamingForScreens&gt;; a non-numeric value
        /// makes XmlSerializer throw while loading.
        /// </summary>
        [XmlElement] public int RtspUrlNamingForScreens { get; set; }
        [XmlElement] public int RtspUrlNamingForWebcams { get; set; }

        [XmlElement] public bool ShowRtspUrlNamingForScreens { get; set; }
        [XmlElement] public bool ShowRtspUrlNamingForWebcams { get; set; }

        [XmlElement] public bool AudioNoiseSuppression { get; set; }

        [XmlElement] public string DefaultLocalSubscriptionServerAddress { get; set; }

        /// <summary>
        /// Perpetual and subscription licensing are separate flags, both false unless the theme
        /// sets them.
        /// </summary>
        [XmlElement] public bool AllowPerpetualLicense { get; set; }

        [XmlElement] public bool AllowSubscriptionLicense { get; set; }

        [XmlElement] public bool AllowImportingFromLocalSubscriptionServer { get; set; }

        [XmlElement] public bool AllowAutoUpdate { get; set; }

        [XmlElement] public string AutoUpdateXmlPath { get; set; }

        /// <summary>
        /// Like the naming modes, these two are raw int codes taken as written, 0 when absent.
        /// </summary>
        [XmlElement] public int RtpAggregationMode { get; set; }

        [XmlElement] public int VideoTimestampStrategy { get; set; }

        [XmlElement] public bool UseOpenh264 { get; set; }

        [XmlElement] public bool LimitOnvifTokenLength { get; set; }

        [XmlElement] public bool ShowRequireMediaApproval { get; set; }

        [XmlElement] public bool DefaultRequireMediaApproval { get; set; }

        [XmlElement] public bool DisableWatchdog { get; set; }

        [XmlElement] public bool ShowDisableWatchdog { get; set; }

        [XmlElement] public bool UseDynamicOnvifPort { get; set; }

        [XmlElement] public bool ShowDynamicOnvifPort { get; set; }
        [XmlElement] public bool ShowWebConfigLink { get; set; }
        [XmlElement] public bool ShowBrowserApiSetting { get; set; }

        [XmlElement] public bool DefaultBrowserApiEnabled { get; set; }
    }
}
