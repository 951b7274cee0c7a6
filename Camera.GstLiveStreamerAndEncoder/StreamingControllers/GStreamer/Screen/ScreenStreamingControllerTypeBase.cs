/*
 * Holds the capabilities shared by the screen controller types. A source is accepted only if it
 * has screen or screen-area video and no active audio. Streaming is reported as concurrent and
 * software-only, and every Can* check allows the change for any capability and mode. The audio and
 * video encoder capability tables are built lazily on first read and cached in per-instance
 * fields. The screen controllers here create a new type object on every GetControllerType call.
 */
using Camera.Common;
using System.Linq;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen
{
    [DataContract]
    [KnownType(typeof(ScreenStreamingControllerTypeBase))]
    internal abstract class ScreenStreamingControllerTypeBase : GStreamingControllerTypeBase
    {
        /// <summary>
        /// Stays null until AudioEncoderCapabilities is first read; the ?? assignment then stores
        /// the array, so later reads on the same instance return the same array.
        /// </summary>
        private AudioEncoderCapability[] audioEncoderCapabilities;
        private VideoEncoderCapability[] videoEncoderCapabilities;

        public override AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                return audioEncoderCapabilities
                    ?? (audioEncoderCapabilities = new[]
                       {
                           new AudioEncoderCapability(AudioEncodingType.OTHER, new[] {64}, new[] {8}),
                           new AudioEncoderCapability(AudioEncodingType.MP3, new[] {64}, new[] { 48 })
                       });
            }
        }

        public override bool IsConcurrentStreamingSupported
        {
            get { return true; }
        }

        public override bool IsHwAccelerated
        {
            get { return false; }
        }

        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            // Audio counts as absent when HasAudio is false or the audio device type is None. The
            // || short-circuits, so AudioSource is not read when HasAudio is false. Example:
            // HasAudio true with any device type other than None rejects the source, even if its
            // video is a Screen.
            var noAudio = !mediaSource.HasAudio || mediaSource.AudioSource.DeviceType == AudioDeviceType.None;
            var hasVideo = mediaSource.HasVideo && IsCompatibleVideoDeviceType(mediaSource.VideoSource.DeviceType);

            return noAudio && hasVideo;
        }

        public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
        {
            // Exactly two device types are accepted, Screen and ScreenArea; any other type makes
            // IsMediaSourceSupported return false.
            return videoDeviceType == VideoDeviceType.Screen || videoDeviceType == VideoDeviceType.ScreenArea;
        }

        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // H264 gets every resolution. Jpeg keeps only resolutions whose width plus height
                // is at most 2000: 1280x720 sums to 2000 and stays, while 1920x1080 sums to 3000
                // and is dropped.
                return videoEncoderCapabilities
                       ?? (videoEncoderCapabilities = new[]
                       {
                           new VideoEncoderCapability(
                               EncodingType.H264,
                               new MaxMinRange(3, 30),
                               new MaxMinRange(512, 10240),
                               new MaxMinRange(1, 240),
                               new MaxMinRange(0, 10),
                               new MaxMinRange(2, 2),
                               Constants.AllVideoResolutions),
                           new VideoEncoderCapability(
                               EncodingType.Jpeg,
                               new MaxMinRange(3, 5),
                               new MaxMinRange(0, 0),
                               new MaxMinRange(1, 1),
                               new MaxMinRange(0, 10),
                               new MaxMinRange(0, 2),
                               Constants.AllVideoResolutions.Where(item => (item.Width + item.Height) <= 2000).ToArray())
                       });
            }
        }

        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            // All six Can* overrides return true whatever capability and mode they are given, so
            // this type blocks no change for either encoding.
            return true;
        }

        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }

        public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return true;
        }
    }
}
