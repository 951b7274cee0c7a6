/*
 * Builds a GStreamer pipeline description for one media profile and registers it with the RTSP
 * server under a stream name. StartStreaming starts from the subclass's capture pipeline. When
 * transcoding, it fills in a decoder piece and an audio piece, then hands the text to
 * GPipelineUtils to wrap with an encoder. Otherwise it hands the text over unchanged for
 * pass-through. A microphone audio branch may be appended to the result. Subclasses steer all of
 * this through the abstract members below.
 */
using System;
using System.Linq;
using System.Text;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer
{
    /// <summary>
    /// Subclasses supply the capture text and the transcoding decisions, while this class does the
    /// assembly and registration.
    /// </summary>
    internal abstract class PipelineControllerBase : GStreamingControllerBase
    {
        /// <summary>
        /// Taken from GPipelineUtils so the capture text and the splicing code look for the same
        /// token.
        /// </summary>
        private const string DecoderInsertionMarker = GPipelineUtils.DecoderInsertionMarker;
        private const string AudioInsertionMarker = "<audio-marker>";
        private const string UrlAudioDecodePrefix = "<url-audio-prefix>";
        private const string UrlAudioDecodeSuffix = "<url-audio-suffix>";
        private const string ProfileAudioDecodePrefix = "<profile-audio-prefix>";
        private const string ProfileAudioDecodeSuffix = "<profile-audio-suffix>";
        private const string NoAudioEncoderPipelinePiece = "<no-audio-encoder-piece>";

        protected PipelineControllerBase(
            string cameraName,
            IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings,
            bool monitorLiveConnections = true)
            : base(cameraName,
            streamingConfiguration,
            rtspInformationProvider,
            cameraLaunchingSettings,
            monitorLiveConnections)
        {
        }


        /// <summary>
        /// If the profile has neither a video source and encoder nor a microphone audio path, the
        /// registered pipeline string is empty.
        /// </summary>
        protected override MediaProfileRuntimeInfo StartStreaming(
            IMediaProfile profile,
            string streamName,
            IRtspInformationProvider rtspInformationProvider)
        {
            var capturePipeline = GetCapturePipeline(profile);
            // Edits go into this copy, while the marker checks below still test the unedited
            // capturePipeline text.
            var whenCapturedPipelineParts = new StringBuilder(capturePipeline);
            var outputPipe = new StringBuilder();

            if (profile.HasVideoSource && profile.HasVideoEncoder)
            {
                if (ShoudEncodePipeline(profile))
                {
                    // The decoder piece is spliced in at the marker, which ends the captured video
                    // chain; a pass-through pipeline drops the marker instead.
                    if (capturePipeline.Contains(DecoderInsertionMarker))
                    {
                        string decoderPipeline = GetDecoderPipeline(profile);
                        // A null or blank decoder pipeline just removes the marker.
                        string decoderPart = String.IsNullOrWhiteSpace(decoderPipeline) ? "" : $" ! {decoderPipeline} ";
                        whenCapturedPipelineParts.Replace(DecoderInsertionMarker, decoderPart);
                    }

                    // The audio piece is appended to the end of the captured text rather than
                    // replacing the marker.
                    if (capturePipeline.Contains(AudioInsertionMarker))
                    {
                        var mediaSource = StreamingConfiguration.MediaSource;
                        // Only a URL video source qualifies; any other source type, or a null
                        // media source, gives null here.
                        var urlVideoSource = (mediaSource == null ? null : mediaSource.VideoSource) as UrlVideoSource;
                        // Audio carried by the URL source takes precedence, so its own encoder
                        // picks the decoder even when the profile has an audio encoder.
                        if (urlVideoSource != null && urlVideoSource.Audio != null)
                        {
                            string audioDecodePipeline = GPipelineUtils.GetAudioDecodePipeline(urlVideoSource.Audio.Encoder);
                            whenCapturedPipelineParts.Append(UrlAudioDecodePrefix + audioDecodePipeline + UrlAudioDecodeSuffix);
                        }
                        else if (!profile.HasAudioEncoder)
                        {
                            whenCapturedPipelineParts.Append(NoAudioEncoderPipelinePiece);
                        }
                        else
                        {
                            // Reached only when HasAudioEncoder is true, so the decoder follows
                            // the profile's configured audio encoding.
                            string audioDecodePipeline = GPipelineUtils.GetAudioDecodePipeline(profile.AudioEncoderConfiguration.Encoding);
                            whenCapturedPipelineParts.Append(ProfileAudioDecodePrefix + audioDecodePipeline + ProfileAudioDecodeSuffix);
                        }
                    }

                    string beforeEncoderPipelinePiece = GetBeforeEncoderPipelinePiece(profile);
                    // Passes the trial flag, the aggregation mode and the openh264 setting through
                    // to the encoder build along with the subclass's pre-encoder piece.
                    outputPipe.Append(GPipelineUtils.BuildPipelineWithEncoder(StreamingConfiguration.MediaSource, whenCapturedPipelineParts.ToString(), profile, IsTrial,
                        beforeEncoderPipelinePiece,IsAddFpsToEncoderCaps(profile), rtspInformationProvider.AggregationMode, CameraLaunchingSettings.UseOpenh264enc ));
                }
                else
                {
                    outputPipe.Append(GPipelineUtils.BuildPipelineNoTranscoding(StreamingConfiguration.MediaSource, whenCapturedPipelineParts.ToString(), profile, rtspInformationProvider.AggregationMode));
                }
            }

            // Checked independently of the video branch, so an audio-only profile with a
            // microphone source yields just the audio pipeline.
            if (profile.HasAudioSource && profile.HasAudioEncoder
                && StreamingConfiguration?.MediaSource?.AudioSource is MicAudioSource)
            {
                if (outputPipe.Capacity > 0)
                {
                    outputPipe.Append(" ");
                }
                outputPipe.Append(GPipelineUtils.BuildAudioPipelineString(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings));
            }

            // The stream name is the key the returned runtime info carries.
            GstRtspServerWrapper.AddStreamSafe(streamName, outputPipe.ToString());
            return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, GetControllerType(), HwAccelerationType);
        }



        /// <summary>
        /// Defaults to true; subclasses override it to change the default.
        /// </summary>
        protected virtual bool IncludeVideoRateElement
        {
            get { return true; }
        }

        /// <summary>
        /// Decides between the encoder path and the no-transcoding path for a profile that has
        /// video.
        /// </summary>
        protected abstract Boolean ShoudEncodePipeline(IMediaProfile profile);

        /// <summary>
        /// Returning null or whitespace leaves no decoder between capture and encoder.
        /// </summary>
        protected abstract string GetDecoderPipeline(IMediaProfile profile);

        protected abstract string GetBeforeEncoderPipelinePiece(IMediaProfile profile);

        protected abstract Boolean IsAddFpsToEncoderCaps(IMediaProfile profile);

        protected abstract HwAccelerationType HwAccelerationType { get; }

        /// <summary>
        /// Called first for each profile; its text may hold the decoder and audio markers.
        /// </summary>
        protected abstract string GetCapturePipeline(IMediaProfile mediaProfile);
    }
}
