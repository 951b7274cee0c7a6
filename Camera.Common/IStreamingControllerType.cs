/*
 * Describes one kind of streaming controller. It gives the controller's encoder capabilities,
 * ranking and feature flags, and which media sources and connection modes it handles. It also says
 * what each video encoder capability allows in a given connection mode.
 * CreateStreamingConfiguration builds the configuration for a media source, using the launch
 * settings.
 */
namespace Camera.Common
{
    public interface IStreamingControllerType
    {
        AudioEncoderCapability [] AudioEncoderCapabilities { get; }
        VideoEncoderCapability [] VideoEncoderCapabilities { get; }
        bool IsConcurrentStreamingSupported { get; }
        string Name { get; }
        bool IsHwAccelerated { get; }
        int Ranking { get; }
        bool IsSingleInstancePerVideoDeviceNumber { get; }
        bool IsFallbackSupported { get; }

		bool IsMediaSourceSupported(IMediaSource mediaSource);
		VideoModeEx[] GetSupportedConnectionModes(IMediaSource mediaSource);
		VideoModeEx PickDefaultConnectionMode(IMediaSource mediaSource);

        /// <summary>
        /// Each Can check takes both the capability and the connection mode, so one capability may
        /// allow a change in one mode and not in another.
        /// </summary>
        bool CanChangeResolution(VideoEncoderCapability capability, VideoModeEx videoMode);
        bool CanRotate(VideoEncoderCapability capability, VideoModeEx videoMode);
        bool CanOverlay(VideoEncoderCapability capability, VideoModeEx videoMode);
        bool CanChangeFps(VideoEncoderCapability capability, VideoModeEx videoMode);
        bool CanChangeBitrate(VideoEncoderCapability capability, VideoModeEx videoMode);
        bool CanChangeGop(VideoEncoderCapability capability, VideoModeEx videoMode);
        bool IsCompatibleVideoDeviceType(VideoDeviceType videoDeviceType);
        /// <summary>
        /// Decided per media source, not per encoder capability.
        /// </summary>
        bool CanChangeAudioEncoder(IMediaSource mediaSource);

        // Creates the streaming configuration passed to StreamingController.
        IStreamingConfiguration CreateStreamingConfiguration(IMediaSource mediaSource, ICameraLaunchingSettings cameraLaunchingSettings);
    }
}
