/*
 * Describes the AutoScreen controller type to the rest of the system. It reports no hardware
 * acceleration, support for fallback, and no limit of a single instance per video device number,
 * with a fixed ranking. It also offers an audio encoder capability list that is built on the first
 * read.
 */
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers
{
    [KnownType(typeof(AutoScreenStreamingControllerType))]
    [DataContractAttribute]
    internal class AutoScreenStreamingControllerType : GStreamer.Screen.ScreenStreamingControllerTypeBase
    {
        public override string Name
        {
            get { return "AutoScreen"; }
        }

        public override bool IsHwAccelerated
        {
            get { return false; }
        }

        public override bool IsFallbackSupported
        {
            get { return true; }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get { return false; }
        }

        public override int Ranking
        {
            get { return 101; }
        }

        private Camera.Common.AudioEncoderCapability[] audioEncoderCapabilities;
        public override Camera.Common.AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                // The array is created on the first get and cached in the field, so later reads
                // return the same G711 and AAC entries, each listing one value per array.
                return audioEncoderCapabilities ?? (audioEncoderCapabilities = new AudioEncoderCapability[]
                {
                    new AudioEncoderCapability(AudioEncodingType.G711, new int[]{64}, new int[]{8}),
                    new AudioEncoderCapability(AudioEncodingType.AAC, new int[]{64}, new int[]{48}),
                });
            }
        }
    }
}
