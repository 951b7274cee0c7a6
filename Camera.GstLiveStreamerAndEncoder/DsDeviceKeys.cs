namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Key of the DirectShow moniker path in WebcamVideoSource.AdditionalDevicePaths, and the tag
    /// of the video modes enumerated through DirectShow (tags compare case-insensitively).
    /// </summary>
    internal static class DsDeviceKeys
    {
        public const string DS_DEVICE_MONIKER_STRING_KEY = "directshow";
    }
}
