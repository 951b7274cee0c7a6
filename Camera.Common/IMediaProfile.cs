namespace Camera.Common
{
    /// <summary>
    /// A media profile: the encoder configurations a stream uses and, while it streams, its
    /// runtime information.
    /// </summary>
    public interface IMediaProfile
    {
        string Name { get; }
        string Token { get; }
        bool HasVideoSource { get; }
        bool HasAudioSource { get; }
        bool HasVideoEncoder { get; }
        bool HasAudioEncoder { get; }
        IEncoderConfigurationForVideo VideoEncoderConfiguration { get; }
        IEncoderConfigurationForAudio AudioEncoderConfiguration { get; }
        RtspUrlNamingStrategy RtspUrlNaming { get; }
        /// <summary>
        /// A fixed profile cannot be deleted by an ONVIF client.
        /// </summary>
        bool IsFixed { get; }
        /// <summary>
        /// Set by the streaming controller when it starts or stops the profile.
        /// </summary>
        bool IsStarted { get; set; }
        /// <summary>
        /// Null while the profile is not streaming.
        /// </summary>
        IMediaProfileRuntimeInfo RuntimeInfo { get; set; }
    }

    /// <summary>
    /// What a streaming profile runs on: its stream name, the controller type and the encoding
    /// acceleration used.
    /// </summary>
    public interface IMediaProfileRuntimeInfo
    {
        string StreamName { get; }
        IStreamingControllerType ActualStreamingControllerType { get; }
        HwAccelerationType AccelerationType { get; }
        string GetStreamUri(StreamingTransport transport);
    }
}
