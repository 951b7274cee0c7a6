/*
 * Streams a webcam through GStreamer's kernel streaming source with software encoding.
 * CreateCaptureString builds a ksvideosrc element named vidsrc whose device-path is the source's
 * KernelStreamingDevicePath entry rewritten by FixDevicePath. EmbededJpegController reuses the
 * same public static method.
 */
using System.ComponentModel;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class KernelWebcamController : WebcamControllerBase
    {
        public KernelWebcamController(string cameraName,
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
            return string.Format("ksvideosrc name=vidsrc device-path={0} ",
                                FixDevicePath(webcamVideoSource.AdditionalDevicePaths[WebcamStreamingControllerTypeBase.KernelStreamingDevicePath]));
        }

        protected override bool ShoudEncodePipeline(IMediaProfile profile)
        {
            return true;
        }

        private static string FixDevicePath(string originalPath)
        {
            // The Replace calls run in order, each on the previous result. Backslashes are removed
            // first, so only the ones inserted later survive, and '}' is rewritten before '{' gets
            // its suffix. Example: "Device#usb#{ab}" becomes \\\\?\\device#usb#\13\{\7bab\7d. The
            // "Device#" match is case-sensitive.
            return originalPath.Replace("\\", "")
                               .Replace(@"Device#", @"\\\\?\\device#")
                               .Replace(@"#{", "#\\13\\{")
                               .Replace(@"}", @"\7d")
                               .Replace(@"{", "{\\7b")
                               .Replace(@"/", @"#");
        }

        protected override IStreamingControllerType GetControllerType()
        {
            return new KernelWebcamStreamingControllerType();
        }
    }
}
