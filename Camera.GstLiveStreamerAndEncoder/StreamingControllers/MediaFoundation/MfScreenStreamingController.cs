/*
 * Starts and stops screen streams through Media Foundation and tracks which screens are currently
 * in use. StartStreaming checks that the source is a screen, registers an appsrc stream, and
 * records the screen number in a static set. It maps the returned code to a software or hardware
 * runtime result. StopStreaming and Flush remove entries from that set, and IsMfInstanceFree reads
 * it. Every access to the set goes through a lock on the set itself.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation {
	[LicenseProvider(typeof(AppLicenseProvider))]
	class MfScreenStreamingController : GStreamingControllerBase {
		/// <summary>
		/// The set is static, so all instances share it; it holds the SourceNumber of each screen
		/// with a started MF stream.
		/// </summary>
		private static readonly HashSet<int> CurrentHwAcceleratedScreensNums;

		static MfScreenStreamingController() {
			CurrentHwAcceleratedScreensNums = new HashSet<int>();
		}

		/// <summary>
		/// The answer reflects the set only at the moment of the check, because the lock is
		/// released once it returns.
		/// </summary>
		public static bool IsMfInstanceFree(int screenNum) {
			lock (CurrentHwAcceleratedScreensNums) {
				return !CurrentHwAcceleratedScreensNums.Contains(screenNum);
			}
		}

		public MfScreenStreamingController(string cameraName, IStreamingConfiguration streamingConfiguration,
			IRtspInformationProvider rtspInformationProvider, ICameraLaunchingSettings cameraLaunchingSettings,
			bool monitorLiveConnections = true)
			: base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, monitorLiveConnections) {
		}

		/// <summary>
		/// A public wrapper that lets outside code call the protected StartStreaming.
		/// </summary>
		public MediaProfileRuntimeInfo StartStreamingInternal(IMediaProfile profile, string streamName,
			IRtspInformationProvider rtspInformationProvider) {
			return StartStreaming(profile, streamName, rtspInformationProvider);
		}

		protected override MediaProfileRuntimeInfo StartStreaming(IMediaProfile profile, string streamName,
			IRtspInformationProvider rtspInformationProvider) {
			int codecNumber;
			if (!profile.HasVideoEncoder || !profile.HasVideoSource)
				throw new StreamingConfigurationException("Media " + profile.Token + " has no video encoder or no video source");

			// The as cast gives null for any other source type, so a missing video and a
			// non-screen source both reach the same exception.
			var screenSource = StreamingConfiguration.MediaSource.HasVideo
				? StreamingConfiguration.MediaSource.VideoSource as ScreenVideoSource
				: null;
			if (screenSource == null)
				throw new StreamingConfigurationException("Media source must be of type ScreenVideoSource to do MF screen capture: " + profile.Token);
			
			//start stream
			var setupParams = MfUtils.CreateMfStreamingParams(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings, IsTrial);
			// Return code 0 maps to Software and 5 to Hardware below; any other code throws before
			// the screen is recorded.
			codecNumber = GstRtspServerWrapper.AddAppsrcStreamSafe(streamName, setupParams);
			if (codecNumber != 0 && codecNumber != 5)
				throw new StreamerException("No media for " + streamName + ": no video and no screen specified");

			// The screen is recorded only after the stream was added. The set keeps one entry per
			// number, so a second start on the same screen adds nothing.
			lock (CurrentHwAcceleratedScreensNums) {
				int screenNum = StreamingConfiguration.MediaSource.VideoSource.SourceNumber;
				CurrentHwAcceleratedScreensNums.Add(screenNum);
			}

			return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, GetControllerType(), codecNumber == 0 ? HwAccelerationType.Software : HwAccelerationType.Hardware);
		}

		protected override IStreamingControllerType GetControllerType() {
			return new MfScreenFallbackStreamingControllerType();
		}

		public void StopStreamingInternal(IMediaProfile profile, string streamName) {
			StopStreaming(profile, streamName);
		}

		protected override void StopStreaming(IMediaProfile profile, string streamName) {
			// The lock is held through base.StopStreaming, so the set update and the teardown
			// happen together relative to other code that locks the set.
			lock (CurrentHwAcceleratedScreensNums) {
				int screenNum = StreamingConfiguration.MediaSource.VideoSource.SourceNumber;
				var accelerationType = profile.RuntimeInfo.AccelerationType;
				// Only profiles whose runtime info reports Software or Hardware drop their screen
				// from the set; every profile's mount is removed by the base stop.
				if (accelerationType == HwAccelerationType.Software || accelerationType == HwAccelerationType.Hardware)
					CurrentHwAcceleratedScreensNums.Remove(screenNum);
				base.StopStreaming(profile, streamName);
			}
		}

		/// <summary>
		/// The set is static, so this clears the screens of every instance, not only this
		/// controller's, before the base flush runs.
		/// </summary>
		public override void Flush() {
			lock (CurrentHwAcceleratedScreensNums) {
				CurrentHwAcceleratedScreensNums.Clear();
			}

			base.Flush();
		}
	}
}
