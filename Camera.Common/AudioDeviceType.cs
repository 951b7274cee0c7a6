namespace Camera.Common
{
    public enum AudioDeviceType
    {
        /// <summary>
        /// None is 0: no audio device.
        /// </summary>
        None = 0,
        /// <summary>
        /// A microphone (audio input device).
        /// </summary>
        Mic,
        /// <summary>
        /// The audio carried by an external (URL) video source.
        /// </summary>
        External,
    }
}
