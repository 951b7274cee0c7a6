namespace Camera.Common
{
    /// <summary>
    /// The settings the streaming controllers and ONVIF cameras read while they run.
    /// </summary>
    public interface ICameraLaunchingSettings
    {
        string CameraName { get; }
        CameraInstanceMode CameraInstanceMode { get; }
        /// <summary>
        /// Shortens ONVIF tokens to 30 characters, as many ONVIF clients expect.
        /// </summary>
        bool LimitOnvifTokenLength { get; }
        bool AllowUsersChangeInOnvif { get; }
        bool IsCompatibilityMode { get; }
        bool IsBuggyVmsTricks { get; }
        bool AllowMfSoftwareEncoder { get; }
        bool DisableUwpCaptureBorders { get; }
        bool UseOpenh264enc { get; }
        RtpAggregationMode RtpAggregationMode { get; }
        VideoTimestampStrategy VideoTimestampStrategy { get; }
    }
}
