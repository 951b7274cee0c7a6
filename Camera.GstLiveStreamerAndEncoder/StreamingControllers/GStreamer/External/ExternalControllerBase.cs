/*
 * Builds GStreamer launch strings for cameras whose video comes from an external source: a file,
 * an image, HTTP or RTSP. It does this by overriding hooks of PipelineControllerBase.
 * StartStreaming has its own path for RTSP sources under Direct hardware acceleration, where it
 * registers a pass-through launch string with GstRtspServerWrapper itself. Every other case is
 * left to the base class, and the overrides here supply the capture, decode and encoder-side
 * pieces for that path. GetTestPipeline reuses the capture string with a null profile and attaches
 * local video and audio sinks so a source can be checked.
 */
using System;
using System.Text;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;
using log4net;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
    internal abstract class ExternalControllerBase : PipelineControllerBase, IConnectionTestable
    {
        /// <summary>
        /// Decoder ({0}) followed by a rate change to the profile's frame rate ({1}).
        /// </summary>
        private const string DecoderPipeline = "{0} ! videorate ! video/x-raw,framerate={1}/1";

        protected ExternalControllerBase(string cameraName,
            Common.IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, true)
        {
        }

        /// <summary>
        /// The rate change is already part of GetDecoderPipeline's output whenever the profile has
        /// a video encoder configuration.
        /// </summary>
        protected override bool IncludeVideoRateElement => false;

        protected override MediaProfileRuntimeInfo StartStreaming(
            IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            // Only an RtspVideoSource under Direct acceleration takes the pass-through path; any
            // other source type, or any other acceleration type, goes to the base implementation
            // at the end.
            if (HwAccelerationType == HwAccelerationType.Direct)
            {
                Common.RtspVideoSource rtspSource = StreamingConfiguration.MediaSource.VideoSource as Common.RtspVideoSource;

                if (rtspSource != null)
                {
                    StringBuilder pipelineBuilder = new StringBuilder(
                        GPipelineUtils.GetRtspPassThroughPipeline(rtspSource,
                        profile,
                        ShouldCaptureSourceAudio(profile)));

                    if (pipelineBuilder.Capacity > 0)
                    {
                        // Microphone audio is appended only when the profile has both an audio
                        // source and an audio encoder. An ExternalAudioSource is instead requested
                        // from the pass-through builder through ShouldCaptureSourceAudio.
                        if (profile.HasAudioSource &&
                            profile.HasAudioEncoder &&
                            StreamingConfiguration?.MediaSource?.AudioSource is MicAudioSource)
                        {
                            pipelineBuilder.Append(GPipelineUtils.BuildAudioPipelineString(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings));
                        }
                    }

                    pipelineBuilder.Append(" ");

                    GstRtspServerWrapper.AddStreamSafe(streamName, pipelineBuilder.ToString());

                    // The runtime info here is built directly, carrying this controller's type and
                    // acceleration type, because the base StartStreaming is not called on this
                    // path.
                    return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, GetControllerType(), HwAccelerationType);
                }
            }

            return base.StartStreaming(profile, streamName, rtspInformationProvider);
        }

        /// <summary>
        /// A null profile makes ShouldCaptureSourceAudio return true and leaves the image fps and
        /// size arguments null. The returned string still holds the {1}, {3} and {4} placeholders
        /// unformatted.
        /// </summary>
        public virtual string GetTestPipeline()
        {
            string capturePipeline = GetCapturePipeline(null);

            StringBuilder pipelineBuilder = new StringBuilder(capturePipeline);

            // When the capture string exposes {3}, the video is teed as "source", passed through a
            // decoder if one exists for the encoding type, and shown in an xvimagesink window.
            if (capturePipeline.Contains("{3}"))
            {
                pipelineBuilder.Append("{3} ! tee name=source");

                string videoDecode = GPipelineUtils.GetVideoDecodePipeline(StreamingConfiguration.SourceConnectionMode.EncodingType);

                if (!string.IsNullOrWhiteSpace(videoDecode))
                {
                    pipelineBuilder.Append(" {1}" + videoDecode); //video decode
                }

                pipelineBuilder.Append(" ! xvimagesink");
            }

            if (capturePipeline.Contains("{4}"))
            {
                // The audio branch is added only when the video source is a UrlVideoSource with
                // Audio set; otherwise nothing is appended for {4}.
                Common.UrlVideoSource source = StreamingConfiguration.MediaSource?.VideoSource as Common.UrlVideoSource;

                if (source?.Audio != null)
                {
                    pipelineBuilder.Append(" {4} ! tee name=audiosource");

                    string audioDecode = GPipelineUtils.GetAudioDecodePipeline(source.Audio.Encoder);

                    if (!string.IsNullOrWhiteSpace(audioDecode))
                    {
                        pipelineBuilder.Append(" {1}" + audioDecode); //audio decode
                    }

                    pipelineBuilder.Append(" ! alsasink");
                }
            }

            return pipelineBuilder.ToString();
        }

        /// <summary>
        /// Returns empty when no decoder is known for the encoding type, and returns the bare
        /// decoder when there is no profile or encoder configuration. Otherwise it adds a rate
        /// change: decoder D at 15 fps gives "D ! videorate ! video/x-raw,framerate=15/1".
        /// </summary>
        protected override string GetDecoderPipeline(IMediaProfile profile)
        {
            string videoDecodePipeline = GPipelineUtils.GetVideoDecodePipeline(StreamingConfiguration.SourceConnectionMode.EncodingType);

            if (string.IsNullOrWhiteSpace(videoDecodePipeline))
            {
                return string.Empty;
            }

            if (profile == null || profile.VideoEncoderConfiguration == null)
            {
                return videoDecodePipeline;
            }

            return String.Format(DecoderPipeline, videoDecodePipeline, profile.VideoEncoderConfiguration.Fps);
        }

        /// <summary>
        /// The base class adds nothing before the encoder, and no frame rate goes into the encoder
        /// caps, because the frame rate is fixed in the decoder piece.
        /// </summary>
        protected override string GetBeforeEncoderPipelinePiece(IMediaProfile profile)
        {
            return string.Empty;
        }

        protected override bool IsAddFpsToEncoderCaps(IMediaProfile profile)
        {
            return false;
        }

        /// <summary>
        /// Picks the capture builder from the source's DeviceType, and each builder is passed true
        /// as its final flag. The hard casts throw InvalidCastException if the source object's
        /// class does not match its DeviceType, and any other device type throws
        /// NotImplementedException.
        /// </summary>
        protected override string GetCapturePipeline(IMediaProfile mediaProfile)
        {
            VideoDeviceType sourceType = StreamingConfiguration.MediaSource.VideoSource.DeviceType;

            switch (sourceType)
            {
                case VideoDeviceType.File:
                    Common.UrlVideoSource urlVideoSource = (Common.UrlVideoSource)StreamingConfiguration.MediaSource.VideoSource;

                    return GPipelineUtils.GetFileCapturePipeline(
                        urlVideoSource,
                        true);
                case VideoDeviceType.Image:
                    // A null override path keeps the configured URL; subclasses can return a
                    // different file to read. The fps and size come from the profile and are null
                    // when the profile is null, as in GetTestPipeline.
                    string streamPath = GetImageOverridePath();

                    return GPipelineUtils.GetImageCapturePipeline(
                        (Common.UrlVideoSource)StreamingConfiguration.MediaSource.VideoSource,
                        true,
                        mediaProfile?.VideoEncoderConfiguration?.Fps,
                        mediaProfile?.VideoEncoderConfiguration?.Resolution?.Width,
                        mediaProfile?.VideoEncoderConfiguration?.Resolution?.Height,
                        streamPath);
                case VideoDeviceType.Http:
                    Common.HttpVideoSource httpVideoSource = (Common.HttpVideoSource)StreamingConfiguration.MediaSource.VideoSource;
                    return GPipelineUtils.GetHttpCapturePipeline(
                        httpVideoSource,
                        httpVideoSource.DefaultVideoMode,
                        ShouldCaptureSourceAudio(mediaProfile),
                        true);
                case VideoDeviceType.Rtsp:
                    Common.RtspVideoSource rtspVideoSource = (Common.RtspVideoSource)StreamingConfiguration.MediaSource.VideoSource;
                    return GPipelineUtils.GetRtspCapturePipeline(
                        rtspVideoSource,
                        rtspVideoSource.DefaultVideoMode,
                        ShouldCaptureSourceAudio(mediaProfile), true);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A null profile, which is the test-pipeline case, always captures source audio. With a
        /// profile, source audio is captured only when it wants audio and the configured audio
        /// source is an ExternalAudioSource.
        /// </summary>
        private bool ShouldCaptureSourceAudio(IMediaProfile mediaProfile)
        {
            if (mediaProfile != null)
            {
                return mediaProfile.HasAudioSource &&
                       StreamingConfiguration.MediaSource.AudioSource is ExternalAudioSource;
            }

            return true;
        }

        /// <summary>
        /// Path the capture pipeline should use for image-source profiles.
        /// <c>null</c> means "use the camera's configured URL".
        /// </summary>
        protected virtual string GetImageOverridePath()
        {
            return null;
        }
    }
}
