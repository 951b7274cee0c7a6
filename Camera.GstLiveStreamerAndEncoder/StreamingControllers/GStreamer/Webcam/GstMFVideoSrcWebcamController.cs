/*
 * Builds the GStreamer capture string for a webcam read through the mfvideosrc element, and marks
 * its pipelines as hardware-accelerated and always re-encoded. The base class calls
 * GetCaptureElement while assembling the capture pipeline. That in turn calls the public
 * CreateCaptureString, which picks a device path by source name and escapes it with FixDevicePath.
 */
using System.ComponentModel;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam
{
    /// <inheritdoc />
    [LicenseProvider(typeof(AppLicenseProvider))]
    internal class GstMFVideoSrcWebcamController : WebcamControllerBase
    {
        /// <inheritdoc />
        public GstMFVideoSrcWebcamController(string cameraName, IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider, ICameraLaunchingSettings cameraLaunchingSettings)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings)
        {
        }

        /// <inheritdoc />
        protected override HwAccelerationType HwAccelerationType
        {
            // This value is fixed for every profile and source, and the base pipeline controller
            // reads it through this override.
            get { return HwAccelerationType.Hardware; }
        }

        /// <inheritdoc />
        protected override string GetCaptureElement(WebcamVideoSource webcamVideoSource)
        {
            // Delegates to the static builder so the same string can also be produced without a
            // controller instance.
            return CreateCaptureString(webcamVideoSource);
        }
        public static string CreateCaptureString(WebcamVideoSource webcamVideoSource)
        {
            // The "MF" source feeds decodebin directly; any other source name uses the "DS" device
            // path and inserts a leaky queue so a stalled decoder drops buffers downstream
            // instead of blocking capture. Throws if the chosen key is missing from
            // AdditionalDevicePaths.
            return webcamVideoSource.Name.IsEqual("MF")
                   ? "mfvideosrc device-name=" + FixDevicePath(webcamVideoSource.AdditionalDevicePaths["MF"]) + " ! decodebin"
                   : "mfvideosrc device-name=" + FixDevicePath(webcamVideoSource.AdditionalDevicePaths["DS"]) + " ! queue leaky=downstream ! decodebin";
        }

        /// <inheritdoc />
        protected override bool ShoudEncodePipeline(IMediaProfile profile)
        {
            // Returning true for every profile means the capture pipeline built in
            // WebcamControllerBase.GetCapturePipeline is always told to encode.
            return true;
        }

        /// <summary>
        /// Rewrites a raw device path so it can sit unquoted in the gst-launch style string built
        /// above.
        /// </summary>
        private static string FixDevicePath(string originalPath)
        {
            // Order matters: '#' and '?' first become two backslashes, and only then is every
            // backslash turned into %5C, so "a#{b}&c" becomes "a\\{b}&c", then "a%5C%5C{b}&c",
            // then "a%5C%5C%7Bb%7D%26c"; encoding backslashes first would leave the inserted ones
            // raw.
            return originalPath.Replace("#", "\\\\")
                               .Replace("?", "\\\\")
                               .Replace("\\", "%5C")
                               .Replace("{", "%7B")
                               .Replace("}", "%7D")
                               .Replace("&", "%26");
        }


        /// <inheritdoc />
        protected override IStreamingControllerType GetControllerType()
        {
            // A new type object is returned on each call.
            return new GstMFVideoSrcWebcamStreamingControllerType();
        }
    }
}
