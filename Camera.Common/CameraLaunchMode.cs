namespace Camera.Common
{
    public enum CameraLaunchMode
    {
        /// <summary>
        /// MultipleChannels is 0, the default: one ONVIF camera (one ONVIF port) with a channel per
        /// media source.
        /// </summary>
        MultipleChannels = 0,
        /// <summary>
        /// One ONVIF camera, on its own ONVIF port, per media source.
        /// </summary>
        MultipleCameras,
    }
}
