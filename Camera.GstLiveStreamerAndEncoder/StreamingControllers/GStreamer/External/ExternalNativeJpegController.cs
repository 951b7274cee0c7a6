/*
 * Streaming controller for external cameras that already emit JPEG: it passes that stream through
 * unencoded and reports ExternalNativeJpegControllerType, which admits only RTSP or HTTP sources
 * whose default video mode is JPEG.
 */
using System.ComponentModel;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
	[LicenseProvider(typeof (AppLicenseProvider))]
	class ExternalNativeJpegController : ExternalControllerBase
	{
		public ExternalNativeJpegController(string cameraName, IStreamingConfiguration streamingConfiguration,
			IRtspInformationProvider rtspInformationProvider, ICameraLaunchingSettings cameraLaunchingSettings)
			: base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings) {}

		protected override HwAccelerationType HwAccelerationType
		{
			get { return HwAccelerationType.Direct; }
		}

		/// <summary>
		/// False for every profile, because the camera already supplies the encoded stream.
		/// </summary>
		protected override bool ShoudEncodePipeline(IMediaProfile profile)
		{
			return false;
		}

		protected override IStreamingControllerType GetControllerType()
		{
			// Each call returns a new type object, so its lazily built capability arrays are
			// cached per instance only.
			return new ExternalNativeJpegControllerType();
		}
	}
}
