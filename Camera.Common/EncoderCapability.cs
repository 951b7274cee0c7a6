namespace Camera.Common
{
    /// <summary>
    /// What a video encoder accepts: the ranges of its settings and the resolutions it encodes.
    /// </summary>
    public class VideoEncoderCapability
    {
        public VideoEncoderCapability(EncodingType encodingType, MaxMinRange fpsRange, MaxMinRange bitrateRange,
            MaxMinRange govRange, MaxMinRange qualityRange, MaxMinRange encIntervalRange, VideoResolution[] resolutions)
        {
            EncodingType = encodingType;
            FpsRange = fpsRange;
            BitrateRange = bitrateRange;
            GovRange = govRange;
            QualityRange = qualityRange;
            EncIntervalRange = encIntervalRange;
            Resolutions = resolutions;
        }

        public EncodingType EncodingType { get; }

        public MaxMinRange FpsRange { get; }

        public MaxMinRange BitrateRange { get; }

        public MaxMinRange GovRange { get; }

        public MaxMinRange QualityRange { get; }

        public MaxMinRange EncIntervalRange { get; }

        public VideoResolution[] Resolutions { get; }
    }

    /// <summary>
    /// What an audio encoder accepts: its bitrates (kbps) and sample rates (kHz).
    /// </summary>
    public class AudioEncoderCapability
    {
        public AudioEncoderCapability(AudioEncodingType encodingType, int[] bitrateOptions, int[] sampleRateOptions)
        {
            EncodingType = encodingType;
            BitrateOptions = bitrateOptions;
            SampleRateOptions = sampleRateOptions;
        }

        public AudioEncodingType EncodingType { get; }

        public int[] BitrateOptions { get; }

        public int[] SampleRateOptions { get; }
    }
}
