/*
 * Describes a capture source that has no video and streams audio only. NoVideoControllerType
 * states what such a controller offers: it accepts only the NoVideo device type, lists no video
 * encoders and two audio encoder capabilities, and denies every video adjustment.
 * NoVideoGStreamingController gets this type from GetControllerType. It adds no capture, decoder
 * or pre-encoder pipeline pieces for video. For connection tests it builds a pipeline that runs
 * only the microphone capture.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer
{
    /// <summary>
    /// Controller type for sources without video, so every video-related capability is empty or
    /// false.
    /// </summary>
    [DataContract]
    [KnownType(typeof(NoVideoControllerType))]
    internal class NoVideoControllerType : GStreamingControllerTypeBase
    {
        /// <summary>
        /// Both arrays are filled on the first read of the matching property, and later reads of
        /// that instance return the same array.
        /// </summary>
        private Camera.Common.AudioEncoderCapability[] audioEncoderCapabilities;
        private Camera.Common.VideoEncoderCapability[] videoEncoderCapabilities;

        public override Camera.Common.AudioEncoderCapability[] AudioEncoderCapabilities
        {
            get
            {
                // Built once per instance: an OTHER and an AAC capability, each with a single
                // value in each of its two lists.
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
                return "No video";
            }
        }

        public override bool IsConcurrentStreamingSupported
        {
            get
            {
                return true;
            }
        }

        public override bool IsHwAccelerated
        {
            get
            {
                return false;
            }
        }

        public override bool IsSingleInstancePerVideoDeviceNumber
        {
            get
            {
                return true;
            }
        }

        public override bool IsMediaSourceSupported(Camera.Common.IMediaSource mediaSource)
        {
            // Only the device type of the source's video part decides, so VideoSource must be set
            // even for an audio-only source.
            return IsCompatibleVideoDeviceType(mediaSource.VideoSource.DeviceType);
        }

        public override bool IsCompatibleVideoDeviceType(Camera.Common.VideoDeviceType videoDeviceType)
        {
            // NoVideo is the only device type this controller accepts.
            if (videoDeviceType == VideoDeviceType.NoVideo)
                return true;

            return false;
        }

        /// <summary>
        /// This and the other Can* checks return false for any capability and mode, since there is
        /// no video stream to resize, rotate, overlay or re-encode.
        /// </summary>
        public override bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode)
        {
            return false;
        }

        public override VideoEncoderCapability[] VideoEncoderCapabilities
        {
            get
            {
                // Empty, not null, so callers can enumerate it without a null check.
                return videoEncoderCapabilities ?? (videoEncoderCapabilities = new VideoEncoderCapability[] {});
            }
        }
    }

    /// <summary>
    /// GStreamer pipeline controller whose video-specific pieces are all empty.
    /// </summary>
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class NoVideoGStreamingController : PipelineControllerBase, IConnectionTestable
    {
        public NoVideoGStreamingController(
            string cameraName,
            IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, true)
        {
        }

        protected override HwAccelerationType HwAccelerationType
        {
            get { return HwAccelerationType.None; }
        }
        /// <summary>
        /// Contributes no video capture elements.
        /// </summary>
        protected override string GetCapturePipeline(IMediaProfile mediaProfile)
        {
            return "";
        }

        /// <summary>
        /// Returns true for every profile.
        /// </summary>
        protected override bool ShoudEncodePipeline(IMediaProfile profile)
        {
            return true;
        }

        protected override string GetDecoderPipeline(IMediaProfile profile)
        {
            return string.Empty;
        }

        protected override string GetBeforeEncoderPipelinePiece(IMediaProfile profile)
        {
            return string.Empty;
        }

        protected override bool IsAddFpsToEncoderCaps(IMediaProfile profile)
        {
            return false;
        }

        /// <summary>
        /// GStreamer's fakesink discards whatever reaches it, so the test only checks that the
        /// microphone part of the pipeline can run.
        /// </summary>
        public string GetTestPipeline()
        {
            return GPipelineUtils.GetMicPipeline(StreamingConfiguration.MediaSource, CameraLaunchingSettings) + "fakesink";
        }

        /// <summary>
        /// A new type instance is made on each call, so its cached capability arrays are not shared
        /// between calls.
        /// </summary>
        protected override IStreamingControllerType GetControllerType()
        {
            return new NoVideoControllerType();
        }
    }
}
