namespace Camera.Common
{
    /// <summary>
    /// An item of a media configuration (source or encoder configuration), known by its token.
    /// </summary>
    public interface IMediaConfiguration
    {
        string Name { get; }
        string Token { get; }
    }

    public interface IEncoderConfigurationForVideo : IMediaConfiguration
    {
        EncodingType Encoding { get; }
        VideoResolution Resolution { get; }
        int Fps { get; }
        int Bitrate { get; }
        int EncodingInterval { get; }
        int GovLength { get; }
        EncodingQuality Quality { get; }
        int RtpTimeout { get; }
    }

    public interface IEncoderConfigurationForAudio : IMediaConfiguration
    {
        AudioEncodingType Encoding { get; }
        int Bitrate { get; }
        int SampleRate { get; }
        int RtpTimeout { get; }
    }
}
