/*
 * A mutable container of settings with public getters and setters and no logic of its own.
 * LegacyPortSettingsMigrator loads an instance from disk and then overwrites its four port fields
 * and LaunchMode with normalized values. The other fields pass through that migrator unchanged.
 */
using System.Security.Cryptography;
using Camera.Common;
using System;
using Theming.Common;
using log4net;

namespace Camera.UI
{
    public class DynamicSettings
    {
        public string Version { get; set; }

        public string IpAddress { get; set; }

        public CameraLaunchMode LaunchMode { get; set; }

        /// <summary>
        /// The normalizer reads this field with UseDynamicRtspPort and may replace both. The ONVIF
        /// pair below is treated the same way.
        /// </summary>
        public Int32 StaticRtspPort { get; set; }

        public bool UseDynamicRtspPort { get; set; }

        public Int32 StaticOnvifPort { get; set; }

        public bool UseDynamicOnvifPort { get; set; }

        public bool AudioConnectByDevicePath { get; set; }

        public bool IsCompatibilityMode { get; set; }

        public bool PreventWindowsIdle { get; set; }

        public bool IsBuggyVmsTricks { get; set; }

        public bool AllowMfSoftwareEncoder { get; set; }

        public bool IsHiddenMode { get; set; }

        public bool IsCtrlAltDEnabled { get; set; }

        public bool AllowUsersChangeInOnvif { get; set; }

        public bool AudioUseWasapi { get; set; }

        public RtspUrlNamingStrategy RtspUrlNamingForScreens { get; set; }

        public RtspUrlNamingStrategy RtspUrlNamingForWebcams { get; set; }

        public bool AudioNoiseSuppression { get; set; }

        public string AppPassword { get; set; }

        /// <summary>
        /// This array has no initializer, so it stays null until assigned or loaded.
        /// </summary>
        public CameraUser[] CameraUsers { get; set; }

        public bool ForbidCheckingUpdates { get; set; }

        public bool IsEnableDebugLog { get; set; }

        public RtpAggregationMode RtpAggregationMode { get; set; }

        public VideoTimestampStrategy VideoTimestampStrategy { get; set; }

        public string IpAddressMac { get; set; }

        public bool LimitOnvifTokenLength { get; set; }

        public bool RequireMediaApproval { get; set; }

        public bool DisableWatchdog { get; set; }

        /// <summary>
        /// Because this is nullable, null is a third state, separate from an explicit true or
        /// false.
        /// </summary>
        public bool? IsBrowserApiEnabled { get; set; }
    }
}
