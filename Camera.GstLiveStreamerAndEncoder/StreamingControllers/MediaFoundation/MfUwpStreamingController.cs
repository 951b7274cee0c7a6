/*
 * Streams a video profile through Media Foundation with UWP capture enabled. The stream parameters
 * come from MfUtils.CreateMfStreamingParams, which receives the trial flag. Three settings are
 * then forced on top of them: the software encoder is allowed, UWP is used for screen devices, and
 * capture borders follow the launch settings. The server's return code decides the outcome: 0 is
 * reported as hardware acceleration, 5 is accepted and reported as none, and anything else throws.
 * A profile without a video encoder and video source throws, including audio-only profiles.
 * StartStreamingInternal and StopStreamingInternal make the protected start and stop methods
 * callable from outside.
 */
using System.ComponentModel;

using log4net;

using Camera.Common;


namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{
    using GstLiveStreamerAndEncoder.MediaConfiguration;

    using GStreamer;

    using MediaFoundation.Utils;


    [LicenseProvider(typeof(AppLicenseProvider))]
    class MfUwpStreamingController : GStreamingControllerBase
    {
        #region Constructors

        public MfUwpStreamingController(
            string cameraName,
            IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings,
            bool monitorLiveConnections = true)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, monitorLiveConnections)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// A public pass-through to the protected StartStreaming, with identical arguments and
        /// result.
        /// </summary>
        public MediaProfileRuntimeInfo StartStreamingInternal(
            IMediaProfile        profile,
            string               streamName,
            IRtspInformationProvider rtspInformationProvider)
        {
            return this.StartStreaming(profile, streamName, rtspInformationProvider);
        }

        public void StopStreamingInternal(IMediaProfile profile, string streamName)
        {
            this.StopStreaming(profile, streamName);
        }

        #endregion

        protected override MediaProfileRuntimeInfo StartStreaming(
            IMediaProfile        profile,
            string               streamName,
            IRtspInformationProvider rtspInformationProvider)
        {
            if (profile.HasVideoEncoder && profile.HasVideoSource)
            {
                if (!StreamingConfiguration.MediaSource.HasVideo)
                    throw new StreamingConfigurationException("Profile has not source. Token: " + profile.Token);

                StreamSetupParams setupParams = MfUtils.CreateMfStreamingParams(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings, IsTrial);

                // These assignments come after CreateMfStreamingParams, so they replace whatever
                // values it set for these fields.
                setupParams.AllowMfSoftwareEncoder = true;
                setupParams.UseUwpForScreenDevice = true;
                setupParams.DisableUwpBorders = CameraLaunchingSettings.DisableUwpCaptureBorders;

                var errorCode = GstRtspServerWrapper.AddAppsrcStreamSafe(streamName, setupParams);
                // For example, return code 0 is reported as Hardware, 5 as None, and 3 throws
                // StreamerException.
                if (0 != errorCode && 5 != errorCode)
                    throw new StreamerException("Profile " + streamName + ": failed to start streaming");

                return new MediaProfileRuntimeInfo(
                    streamName, rtspInformationProvider, this.GetControllerType(),
                    errorCode == 0 ? HwAccelerationType.Hardware : HwAccelerationType.None);
            }

            throw new StreamingConfigurationException("Profile has not encoder. Token: " + profile.Token);
        }

        protected override IStreamingControllerType GetControllerType()
        {
            return new MfUwpStreamingControllerType();
        }
    }
}
