/*
 * Streams a webcam through GStreamer's DirectShow source with software encoding. GetCaptureElement
 * builds a dshowvideosrc element named vidsrc from the source's DirectShowDevicePathCleaned entry,
 * with each backslash turned into '#'. Every profile is marked for encoding.
 */
using System.ComponentModel;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class DshowWebcamController : WebcamControllerBase
    {
        public DshowWebcamController(string cameraName,
                                    IStreamingConfiguration streamingConfiguration,
                                    IRtspInformationProvider rtspInformationProvider,
                                    ICameraLaunchingSettings cameraLaunchingSettings)
            : base(cameraName,
                    streamingConfiguration,
                    rtspInformationProvider,
                    cameraLaunchingSettings)
        {
        }

        protected override HwAccelerationType HwAccelerationType
        {
            get { return HwAccelerationType.Software; }
        }

        protected override string GetCaptureElement(WebcamVideoSource webcamVideoSource)
        {
            return CreateCaptureString(webcamVideoSource);
        }

        public static string CreateCaptureString(WebcamVideoSource webcamVideoSource)
        {
            // Reads the same AdditionalDevicePaths key that
            // DshowWebcamStreamingControllerType.IsMediaSourceSupported requires. Being public and
            // static, it can build the string without a controller instance.
            return string.Format("dshowvideosrc name=vidsrc device-path={0} ",
                                FixDevicePath(webcamVideoSource.AdditionalDevicePaths[WebcamStreamingControllerTypeBase.DirectShowDevicePathCleaned]));
        }

        protected override bool ShoudEncodePipeline(IMediaProfile profile)
        {
            return true;
        }

        private static string FixDevicePath(string originalPath)
        {
            // Each backslash becomes '#', so a path "a\b\c" becomes "a#b#c" and no backslash
            // reaches the launch string.
            return originalPath.Replace("\\", "#");
        }

        protected override IStreamingControllerType GetControllerType()
        {
            return new DshowWebcamStreamingControllerType();
        }
    }
}
