/*
 * Declares enums for the legacy seeding policy, RTP aggregation, RTSP URL naming and streaming
 * transport. UrlProbeInfo is a plain struct holding what a probed URL reported about its video and
 * audio streams.
 */
namespace Camera.Common
{
    public enum LegacySeedPolicy
    {
        SeedThenStrip,
        StripWithoutSeed,
    }

    public enum RtpAggregationMode
    {
        None = 0,
        HikvisionZeroLatency = 1,
        MaxStap = 2,
    }

    public enum RtspUrlNamingStrategy
    {
        Default,
        DevicePath,
        Numeric,
    }

    public enum StreamingTransport
    {
        Udp,
        Tcp,
        Http,
    }

    public struct UrlProbeInfo
    {
        public bool HasVideo;
        public bool HasAudio;
        public EncodingType      VideoEncoder;
        public AudioEncodingType AudioEncoder;
        public int Width;
        public int Height;
        public int Fps;
        public int AudioSampleRate;
        public int AudioChannels;
    }
}
