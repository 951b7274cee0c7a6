/*
 * Starts webcam streams through Media Foundation and falls back to a GStreamer audio pipeline when
 * the profile has no video. The audio-only path needs both an audio source and an audio encoder.
 * It reports NoVideoControllerType with no acceleration. The video path needs a WebcamVideoSource
 * and registers an appsrc stream with the MF software encoder allowed. The return code then
 * decides whether the stream counts as software or hardware.
 */
using System.ComponentModel;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation {
	[LicenseProvider(typeof(AppLicenseProvider))]
	class MfWebcamStreamingController : GStreamingControllerBase {
		public MfWebcamStreamingController(string cameraName, IStreamingConfiguration streamingConfiguration,
			IRtspInformationProvider rtspInformationProvider, ICameraLaunchingSettings cameraLaunchingSettings,
			bool monitorLiveConnections = true)
			: base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, monitorLiveConnections) {
		}

		protected override MediaProfileRuntimeInfo StartStreaming(IMediaProfile profile, string streamName,
			IRtspInformationProvider rtspInformationProvider) {
			int codecNumber;
			// A profile missing either video part goes down the audio-only path; if audio is also
			// incomplete, nothing can be streamed and it throws.
			if (!profile.HasVideoEncoder || !profile.HasVideoSource) {
				if (!profile.HasAudioSource || !profile.HasAudioEncoder)
					throw new StreamingConfigurationException("Media " + profile.Token + " has neither video nor audio to stream");
				// The audio path uses a plain GStreamer pipeline string through AddStreamSafe, not
				// the appsrc route used for video.
				GstRtspServerWrapper.AddStreamSafe(streamName, GPipelineUtils.BuildAudioPipelineString(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings));
				return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, new NoVideoControllerType(), HwAccelerationType.None);
			}

			// The as cast gives null for non-webcam sources, so a wrong source type and a missing
			// video fail alike.
			var videoSource = StreamingConfiguration.MediaSource.HasVideo
				? StreamingConfiguration.MediaSource.VideoSource as WebcamVideoSource
				: null;
			if (videoSource == null)
				throw new StreamingConfigurationException("Media source must be of type WebcamVideoSource: " + profile.Token);

			//start stream
			StreamSetupParams setupParams;
			setupParams = MfUtils.CreateMfStreamingParams(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings, IsTrial);
			// The flag is set after the params are built, so it overrides whatever MfUtils chose;
			// the screen controller leaves it untouched.
			setupParams.AllowMfSoftwareEncoder = true;
			codecNumber = GstRtspServerWrapper.AddAppsrcStreamSafe(streamName, setupParams);
			// Return code 0 means Software and 5 means Hardware; any other code throws.
			if (codecNumber != 0 && codecNumber != 5)
				throw new StreamerException("No media for " + streamName + ": no video and no screen specified");

			// No device number is recorded here, and the class has no StopStreaming override, so
			// stopping is left to the base class.
			return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, GetControllerType(), codecNumber == 0 ? HwAccelerationType.Software : HwAccelerationType.Hardware);
		}

		protected override IStreamingControllerType GetControllerType() {
			return new MfWebcamStreamingControllerType();
		}
	}
}
