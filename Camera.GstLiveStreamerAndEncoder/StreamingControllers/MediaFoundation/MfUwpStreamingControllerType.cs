/*
 * Describes a hardware-accelerated MediaFoundation streaming option: which media sources and video
 * device types it accepts, which edits it allows, and which audio and video encoder capabilities
 * it offers. The capability arrays and the resolution list are built on first read and kept in
 * private fields, so later reads return the same arrays. The video capability list depends on
 * GLiveStreamer.ServerInitializationResult, which must be available before
 * VideoEncoderCapabilities is first read.
 */
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{
    [KnownType(typeof(MfUwpStreamingControllerType))]
    [DataContract]
    internal class MfUwpStreamingControllerType : GStreamingControllerTypeBase
    {
        /// <summary>
        /// Lazy caches that stay null until the matching property is first read.
        /// </summary>
        private AudioEncoderCapability[] audioEncoderCapabilities;
        private VideoEncoderCapability[] videoEncoderCapabilities;

        public override AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                // The ??= pattern builds the array once, so every later call returns that same
                // instance.
                return audioEncoderCapabilities ?? (audioEncoderCapabilities = new AudioEncoderCapability[]
                {
                    new AudioEncoderCapability(AudioEncodingType.AAC, new[] {64}, new[] {8}),
                    new AudioEncoderCapability(AudioEncodingType.OTHER, new[] {64}, new[] {48})
                });
            }
        }

        public override bool IsConcurrentStreamingSupported => false;
        public override string Name => "MediaFoundation (Uwp)";
        public override bool IsHwAccelerated => true;
        public override bool IsSingleInstancePerVideoDeviceNumber => false;
        public override bool IsFallbackSupported => false;
        public override int Ranking => 2;

        /// <summary>
        /// A source passes only if it has video from a compatible device type, its default mode is
        /// at least 320 wide and 200 high, and any audio comes from a mic. For example, 640x480
        /// with no audio passes, while 320x180 fails the height check.
        /// </summary>
        public override bool IsMediaSourceSupported(IMediaSource mediaSource)
        {
            // AudioSource is read only when HasAudio is true, so sources without audio skip this
            // test.
            if (mediaSource.HasAudio && mediaSource.AudioSource.DeviceType != AudioDeviceType.Mic)
                return false;

            // This must run before the VideoSource reads below, which assume video is present.
            if (!mediaSource.HasVideo)
                return false;

            if (IsCompatibleVideoDeviceType(mediaSource.VideoSource.DeviceType) == false)
                return false;

            VideoResolution videoResolution = mediaSource.VideoSource.DefaultVideoMode.Resolution;

            if (videoResolution.Width < 320)
                return false;

            if (videoResolution.Height < 200)
                return false;

            return true;
        }

        public override bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType)
        {
            // Any other VideoDeviceType value is treated as compatible.
            if (videoDeviceType == VideoDeviceType.ScreenArea || videoDeviceType == VideoDeviceType.Rtsp)
                return false;

            return true;
        }

        /// <summary>
        /// Takes the common resolution list plus two named dynamic entries, each sized 10000 by
        /// 10000 in landscape. Union drops entries that VideoResolution equality treats as
        /// duplicates, and the result is cached in appAllVideoResolutions.
        /// </summary>
        protected VideoResolution[] AppAllVideoResolutions
        {
            get
            {
                return appAllVideoResolutions ?? (appAllVideoResolutions = Constants.AllVideoResolutions
                    .Union(new[]
                    {
                        new VideoResolution(MfUwpDynamicResolutionNames.AppDynamicAll, 10000, 10000, VideoSourceOrientation.Landscape),
                        new VideoResolution(MfUwpDynamicResolutionNames.AppDynamicMulOf4, 10000, 10000, VideoSourceOrientation.Landscape)
                    }).ToArray());
            }
        }
        private VideoResolution[] appAllVideoResolutions;

        /// <summary>
        /// Resolution changes are refused for every capability and mode, while rotation, overlay,
        /// fps, bitrate and GOP changes are always allowed.
        /// </summary>
        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode) => false;
        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode) => true;
        public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode) => true;

        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // HasH265 is read only on the first access. The chosen array is cached, so a later
                // change in the server result does not alter it. H.264 is always the first entry.
                return videoEncoderCapabilities ?? (videoEncoderCapabilities = GLiveStreamer.ServerInitializationResult.HasH265 ? new[] {H264Capability, H265Capability} : new[] { H264Capability });
            }
        }
        
        /// <summary>
        /// Builds a new object on each read, but its only caller is the cached
        /// VideoEncoderCapabilities getter, so in practice it is built once.
        /// </summary>
        private VideoEncoderCapability H264Capability
        {
            get
            {
                return new VideoEncoderCapability(
                    EncodingType.H264, 
                    new MaxMinRange(3, 60),
                    new MaxMinRange(512, 10240),
                    new MaxMinRange(1, 240),
                    new MaxMinRange(0, 10),
                    new MaxMinRange(2, 2),
                    AppAllVideoResolutions);
            }
        }

        /// <summary>
        /// Same ranges and resolution list as H264Capability; only the encoding type differs.
        /// </summary>
        private VideoEncoderCapability H265Capability
        {
            get
            {
                return new VideoEncoderCapability
                (
                    EncodingType.H265,
                    new MaxMinRange(3, 60),
                    new MaxMinRange(512, 10240),
                    new MaxMinRange(1, 240),
                    new MaxMinRange(0, 10),
                    new MaxMinRange(2, 2),
                    AppAllVideoResolutions
                );
            }
        }
    }
}
