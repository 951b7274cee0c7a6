/*
 * Configures a streaming controller for external sources that always uses software encoding,
 * re-encodes every profile, adds frame rate to the encoder caps, and passes all constructor
 * arguments to the base unchanged.
 */
using System.ComponentModel;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External
{
	[LicenseProvider(typeof(AppLicenseProvider))]
	class ExternalController : ExternalControllerBase
	{
		public ExternalController(string cameraName, IStreamingConfiguration streamingConfiguration, IRtspInformationProvider rtspInformationProvider, ICameraLaunchingSettings cameraLaunchingSettings)
			: base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings) {}

		protected override HwAccelerationType HwAccelerationType
		{
			get { return HwAccelerationType.Software; }
		}

		protected override bool ShoudEncodePipeline(IMediaProfile profile)
		{
			return true;
		}

		protected override bool IsAddFpsToEncoderCaps(IMediaProfile profile)
		{
			return true;
		}

		/// <summary>
		/// Each call returns a new type object, so its lazily cached capability arrays are not
		/// shared between calls.
		/// </summary>
		protected override IStreamingControllerType GetControllerType()
		{
			return new ExternalSourceStreamingControllerType();
		}
	}
}
