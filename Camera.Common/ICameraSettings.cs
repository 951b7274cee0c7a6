using Camera.Common.PortForwarding;

namespace Camera.Common
{
    /// <summary>
    /// All the camera program's settings: launching, ports, media, licence and program options.
    /// </summary>
    public interface ICameraSettings : ICameraLaunchingSettings, IPortForwardingSettings
    {
        CameraLaunchMode LaunchMode { get; }
        bool UseDynamicRtspPort { get; }
        int StaticRtspPort { get; }
        bool UseDynamicOnvifPort { get; }
        int StaticOnvifPort { get; }
        /// <summary>
        /// Dynamic RTSP ports are taken from DynamicRTSPPortStart up to, not including,
        /// DynamicRTSPPortFinish.
        /// </summary>
        int DynamicRTSPPortStart { get; }
        int DynamicRTSPPortFinish { get; }
        /// <summary>
        /// The first ONVIF port tried for dynamic ONVIF ports.
        /// </summary>
        int FirstPort { get; }
        int MaxMediaSources { get; }
        string LaunchIpAddress { get; }
        bool RequireMediaApproval { get; }
        bool MediaSourcesReadOnly { get; }

        bool IsBrowserApiEnabled { get; }
        bool IsRemoteServiceInstalled { get; }
        bool IsCtrlAltDEnabled { get; }
        bool PreventPcGoingIdle { get; }
        bool IsTestingMode { get; }
        bool IsUserInManualControll();

        LicenseImportOption LicenseImportOption { get; }
        string LocalSubscriptionServerAddress { get; }
        bool IsLocalSubscriptionServer { get; }
        string SubscriptionSerial { get; }
        string SubscriptionSecretKeyHash { get; }
    }
}
