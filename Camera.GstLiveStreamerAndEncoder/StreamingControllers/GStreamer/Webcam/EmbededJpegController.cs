/*
 * Streams a webcam's JPEG frames through GStreamer with no encoding step: ShoudEncodePipeline is
 * false for every profile, unlike the other webcam controllers here. The capture element is taken
 * from KernelWebcamController. The matching EmbededJpegStreamingControllerType limits sources to
 * Jpeg modes tagged MJpegTag and blocks every adjustment.
 */
using System.ComponentModel;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class EmbededJpegController : WebcamControllerBase
    {
        public EmbededJpegController(string cameraName,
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

        protected override bool ShoudEncodePipeline(IMediaProfile profile)
        {
            return false;
        }

        protected override HwAccelerationType HwAccelerationType
        {
            // Combines the Software and Hardware flags, where every other controller in these
            // files reports Software alone.
            get { return HwAccelerationType.Software | HwAccelerationType.Hardware; }
        }

        protected override string GetCaptureElement(WebcamVideoSource webcamVideoSource)
        {
            // Uses the kernel streaming capture string, so it reads the KernelStreamingDevicePath
            // entry of AdditionalDevicePaths and rewrites it with KernelWebcamController's path
            // rules.
            return KernelWebcamController.CreateCaptureString(webcamVideoSource);
        }

        protected override IStreamingControllerType GetControllerType()
        {
            return new EmbededJpegStreamingControllerType();
        }
    }
}
