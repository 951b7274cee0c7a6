/*
 * Describes the controller type for video-mixer sources: it accepts a media source only when its
 * video comes from a VideoMixer device and it has no real audio device, reports fixed flags, and
 * exposes encoder capability arrays that are built once and cached in fields.
 * IsMediaSourceSupported relies on IsCompatibleVideoDeviceType for the video check.
 */
using Camera.Common;
using log4net;
using System.Runtime.Serialization;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer
{
    /// <summary>
    /// Controller type for combined video sources; audio is not allowed alongside them.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CombinedVideoSourceControllerType))]
    internal class CombinedVideoSourceControllerType : GStreamingControllerTypeBase
    {
        /// <summary>
        /// Both arrays start null and are filled on first read of their property. They carry no
        /// DataMember attribute, so a deserialized instance also rebuilds them on demand.
        /// </summary>
        private Camera.Common.AudioEncoderCapability[] audioEncoderCapabilities;
        private Camera.Common.VideoEncoderCapability[] videoEncoderCapabilities;

        public override Camera.Common.AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                // The ?? assignment runs whenever the field is null, so the first call builds the
                // two entries and later calls return that same array.
                return audioEncoderCapabilities ?? (audioEncoderCapabilities = new[]
                {
                    new AudioEncoderCapability(AudioEncodingType.OTHER, new[] {64}, new[] {8}),
                    new AudioEncoderCapability(AudioEncodingType.AAC, new[] {64}, new[] {48}),
                });
            }
        }

        
        public override string Name
        {
            get
            {
                return "Combined video sources";
            }
        }

        /// <summary>
        /// Concurrent streaming is not supported for combined sources.
        /// </summary>
        public override bool IsConcurrentStreamingSupported
        {
            get { return false; }
        }

        public override bool IsHwAccelerated
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// False here, so several instances may share one video device number, unlike
        /// NoVideoControllerType, which returns true.
        /// </summary>
        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// For example, a VideoMixer source whose audio device type is None passes, while the same
        /// source with a microphone attached, or a source with no video, fails.
        /// </summary>
        public override bool IsMediaSourceSupported(Camera.Common.IMediaSource mediaSource)
        {
            // The non-short-circuit & evaluates both sides. The right side checks HasVideo before
            // touching VideoSource, so a source without video is rejected without dereferencing
            // VideoSource.
            return
                (!mediaSource.HasAudio || mediaSource.AudioSource.DeviceType == AudioDeviceType.None) &
                (mediaSource.HasVideo && IsCompatibleVideoDeviceType(mediaSource.VideoSource.DeviceType));
        }

        public override bool IsCompatibleVideoDeviceType(Camera.Common.VideoDeviceType videoDeviceType)
        {
            // Only VideoMixer qualifies; every other device type, NoVideo included, returns false.
            if (videoDeviceType == VideoDeviceType.VideoMixer)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This and the other Can* queries below return true without reading their arguments, so
        /// they give the same answer for any capability or video mode, including null ones.
        /// </summary>
        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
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

        /// <summary>
        /// The array holds one capability, so a caller asking for any encoding other than H264
        /// finds no match here.
        /// </summary>
        public override Camera.Common.VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // A single H264 capability. Judging by the constructor order, the ranges cover fps
                // 3-30, bitrate 512-10240 and a GOP range of 1-240, followed by two further
                // ranges, 0-10 and a fixed 2, and then all resolutions.
                return videoEncoderCapabilities ?? (videoEncoderCapabilities =
                new[]
                {
                    new VideoEncoderCapability(
                        EncodingType.H264,
                        new MaxMinRange(3, 30),
                        new MaxMinRange(512, 10240),
                        new MaxMinRange(1, 240),
                        new MaxMinRange(0, 10),
                        new MaxMinRange(2, 2),
                        Constants.AllVideoResolutions)
                });
            }
        }
    }
}
