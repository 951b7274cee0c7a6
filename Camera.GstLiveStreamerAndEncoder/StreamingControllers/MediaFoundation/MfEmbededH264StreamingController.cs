/*
 * Starts RTSP streams for one media profile from a webcam that supplies H264 through Media
 * Foundation. A profile with a video source and encoder becomes an appsrc stream, set up from the
 * webcam's DirectShow moniker path and from the pin, index and media type of the selected webcam
 * mode. Audio is added when the profile also has an audio source and encoder, and the stream is
 * reported as partially hardware-accelerated. A profile with audio only is registered as a plain
 * pipeline string under NoVideoControllerType. Any other profile throws
 * StreamingConfigurationException.
 */
using System.ComponentModel;

using log4net;

using Camera.Common;


namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation
{
    using GstLiveStreamerAndEncoder.MediaConfiguration;

    using GStreamer;

    using GStreamer.Utils;


    [LicenseProvider(typeof(AppLicenseProvider))]
    class MfEmbededH264StreamingController : GStreamingControllerBase
    {
        #region Constructors

        public MfEmbededH264StreamingController(
            string cameraName,
            IStreamingConfiguration streamingConfiguration,
            IRtspInformationProvider rtspInformationProvider,
            ICameraLaunchingSettings cameraLaunchingSettings,
            bool monitorLiveConnections = true)
            : base(cameraName, streamingConfiguration, rtspInformationProvider, cameraLaunchingSettings, monitorLiveConnections)
        {
        }

        #endregion
        #region [Public] Methods

        protected override MediaProfileRuntimeInfo StartStreaming(
            IMediaProfile        profile,
            string               streamName,
            IRtspInformationProvider rtspInformationProvider)
        {
            if (profile.HasVideoEncoder && profile.HasVideoSource)
            {
                // The video source must be a WebcamVideoSource; any other kind, or no video at
                // all, leaves null and throws below.
                var webcamVideoSource = StreamingConfiguration.MediaSource.HasVideo ? StreamingConfiguration.MediaSource.VideoSource as WebcamVideoSource : null;
                if (null == webcamVideoSource)
                    throw new StreamingConfigurationException("Profile: " + profile.Token);
                var streamSetupParams = new StreamSetupParams();
                // The direct cast throws InvalidCastException if the configured connection mode is
                // not a VideoModeWebcam.
                var videoMode         = (VideoModeWebcam)StreamingConfiguration.SourceConnectionMode;

                streamSetupParams.DeviceType           = VideoDeviceType.Webcam;
                // The indexer expects the moniker key to be present.
                // MfEmbededH264StreamingControllerType.IsMediaSourceSupported only accepts sources
                // that contain this key.
                streamSetupParams.WebcamDevicePath     = webcamVideoSource.AdditionalDevicePaths[DsDeviceKeys.DS_DEVICE_MONIKER_STRING_KEY];
                streamSetupParams.RtpAggregateMode     = (int)rtspInformationProvider.AggregationMode;
                streamSetupParams.WebcamPin            = videoMode.Pin;
                streamSetupParams.WebcamPinIndex       = videoMode.Index;
                // The encoder flag is off. The connection modes this controller type offers are
                // already filtered to H264 modes.
                streamSetupParams.IsWebcamUseEncoder   = false;
                streamSetupParams.WebCamMediaType      = videoMode.MediaType;

                if (profile.HasAudioSource && profile.HasAudioEncoder)
                {
                    streamSetupParams.IsAudio       = true;
                    streamSetupParams.AudioPipeline = GPipelineUtils.BuildAudioPipelineString(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings);
                }

                // Any nonzero return code counts as failure.
                if (0 != GstRtspServerWrapper.AddAppsrcStreamSafe(streamName, streamSetupParams))
                    throw new StreamerException("Profile " + streamName + ": failed to start streaming");

                return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, GetControllerType(), HwAccelerationType.Partial);
            }

            if (profile.HasAudioSource && profile.HasAudioEncoder)
            {
                // The return value of AddStreamSafe is not checked, unlike the appsrc path above.
                GstRtspServerWrapper.AddStreamSafe(
                    streamName,
                    GPipelineUtils.BuildAudioPipelineString(StreamingConfiguration.MediaSource, profile, CameraLaunchingSettings));
                // The audio-only stream reports NoVideoControllerType instead of this controller's
                // own type.
                return new MediaProfileRuntimeInfo(streamName, rtspInformationProvider, new NoVideoControllerType(), HwAccelerationType.None);
            }

            throw new StreamingConfigurationException("Profile has not encoder. Token: " + profile.Token);
        }

        #endregion

        /// <summary>
        /// A new instance is returned on every call; this is harmless because the base class
        /// compares controller types by runtime type only.
        /// </summary>
        protected override IStreamingControllerType GetControllerType()
        {
            return new MfEmbededH264StreamingControllerType();
        }
    }
}
