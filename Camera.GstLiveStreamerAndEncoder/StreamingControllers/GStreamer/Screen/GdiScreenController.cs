/*
 * Streams the screen through GStreamer using the gdiscreencapsrc element.
 * GPipelineUtils.GetSoftwareScreenCapturePipeline builds the capture pipeline, and every profile
 * is marked for software encoding with no decoder or pre-encoder text. Unlike the DirectX
 * controller, callers can choose monitorLiveConnections. It also exposes public pass-throughs to
 * StartStreaming and StopStreaming, so code holding the concrete class can start and stop one
 * named stream for a profile.
 */
using System.ComponentModel;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen
{
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class GdiScreenController : PipelineControllerBase
    {
        /// <summary>
        /// monitorLiveConnections defaults to true, the same value Dx9ScreenController always
        /// passes to the base.
        /// </summary>
        public GdiScreenController(string cameraName,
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

        protected override HwAccelerationType HwAccelerationType
        {
            get { return HwAccelerationType.Software; }
        }

        protected override string GetCapturePipeline(IMediaProfile mediaProfile)
        {
            // The element name is a literal here, with the same trailing space as the other
            // capture strings in these controllers.
            return GPipelineUtils.GetSoftwareScreenCapturePipeline(StreamingConfiguration.MediaSource,
                                                                    mediaProfile,
                                                                    "gdiscreencapsrc ",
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

        public MediaProfileRuntimeInfo StartStreamingInternal(IMediaProfile profile, string streamName, IRtspInformationProvider rtspInformationProvider)
        {
            // Takes an rtspInformationProvider on each call, separate from the one given to the
            // constructor, and returns the base runtime info unchanged.
            return StartStreaming(profile, streamName, rtspInformationProvider);
        }

        public void StopStreamingInternal(IMediaProfile profile, string streamName)
        {
            // Pairs with StartStreamingInternal: stopping a stream needs the same profile and
            // streamName that were used to start it.
            StopStreaming(profile, streamName);
        }

        protected override IStreamingControllerType GetControllerType()
        {
            return new GdiScreenStreamingControllerType();
        }
    }
}
