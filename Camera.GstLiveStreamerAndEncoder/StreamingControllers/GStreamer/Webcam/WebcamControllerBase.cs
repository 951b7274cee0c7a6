/*
 * Shared pipeline pieces for webcam controllers. The capture pipeline is built from the configured
 * webcam source and connection mode, plus two hooks that subclasses supply: the capture element
 * and whether to encode. Decoding follows the connection mode's encoding type, and nothing is
 * inserted before the encoder.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    /// <inheritdoc />
    internal abstract class WebcamControllerBase : PipelineControllerBase
    {
        /// <summary>
        /// Returns the scapture element for the given <see cref="webcamVideoSource"/>
        /// </summary>
        /// <param name="webcamVideoSource">The <see cref="WebcamVideoSource"/> the returned icapture element should be compatible with</param>
        /// <returns>The capture element for the given <see cref="webcamVideoSource"/></returns>
        protected abstract string GetCaptureElement(WebcamVideoSource webcamVideoSource);

        /// <inheritdoc />
        protected WebcamControllerBase(string cameraName, IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider, ICameraLaunchingSettings cameraLaunchingSettings, bool monitorLiveConnections = true)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, monitorLiveConnections)
        {

        }

        /// <inheritdoc />
        protected override string GetCapturePipeline(IMediaProfile mediaProfile)
        {
            // The cast throws InvalidCastException if the configured video source is not a
            // WebcamVideoSource.
            WebcamVideoSource webcamVideoSource = (WebcamVideoSource) (StreamingConfiguration.MediaSource.VideoSource);
            // Both subclass hooks run here, on each call, with the same source and profile.
            return GPipelineUtils.GetWebcamCapturePipeline(webcamVideoSource, StreamingConfiguration.SourceConnectionMode, true, GetCaptureElement(webcamVideoSource), ShoudEncodePipeline(mediaProfile), true);

        }

        /// <inheritdoc />
        protected override string GetDecoderPipeline(IMediaProfile profile)
        {
            // The profile is ignored, so every profile gets the decoder chosen from the connection
            // mode's encoding type.
            return GPipelineUtils.GetVideoDecodePipeline(StreamingConfiguration.SourceConnectionMode.EncodingType);
        }

        /// <inheritdoc />
        protected override string GetBeforeEncoderPipelinePiece(IMediaProfile profile)
        {
            // The empty string means no element is inserted ahead of the encoder.
            return "";
        }

        /// <inheritdoc />
        protected override bool IsAddFpsToEncoderCaps(IMediaProfile profile)
        {
            // Requests a framerate in the encoder caps for every profile.
            return true;
        }
    }
}
