/*
 * Streams the screen through GStreamer with software encoding.
 * GPipelineUtils.GetSoftwareScreenCapturePipeline builds the capture pipeline from the configured
 * media source, the profile and the d3d11screencapturesrc element. Every profile is marked for
 * encoding, with no decoder or pre-encoder text. GetControllerType links the controller to
 * Dx9ScreenStreamingControllerType, which describes its capabilities.
 */
using System.ComponentModel;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen
{
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class Dx9ScreenController : PipelineControllerBase
    {
        /// <summary>
        /// Passes true in the fifth base slot, which GdiScreenController exposes as
        /// monitorLiveConnections, so this controller offers no way to turn it off.
        /// </summary>
        public Dx9ScreenController(string cameraName,
                                    IStreamingConfiguration streamingConfiguration,
                                    IRtspInformationProvider rtspInformationProvider,
                                    ICameraLaunchingSettings cameraLaunchingSettings)
            : base(cameraName,
                    streamingConfiguration,
                    rtspInformationProvider,
                    cameraLaunchingSettings,
                    true)
        {
        }

        protected override string GetCapturePipeline(IMediaProfile mediaProfile)
        {
            // The element text comes from CreateCaptureString, so the pipeline and that public
            // static string cannot drift apart.
            return GPipelineUtils.GetSoftwareScreenCapturePipeline(StreamingConfiguration.MediaSource,
                                                                    mediaProfile,
                                                                    CreateCaptureString(),
                                                                    true);
        }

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

        protected override HwAccelerationType HwAccelerationType
        {
            get { return HwAccelerationType.Software; }
        }

        public static string CreateCaptureString()
        {
            // In a GStreamer launch description tokens are separated by spaces, so the trailing
            // space stops any appended text from merging into the element name.
            return "d3d11screencapturesrc ";
        }

        protected override IStreamingControllerType GetControllerType()
        {
            // Returns a new type object on each call, so the lazily built capability arrays are
            // cached per instance and not shared between calls.
            return new Dx9ScreenStreamingControllerType();
        }
    }
}
