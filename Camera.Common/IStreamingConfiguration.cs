/*
 * Streaming settings tied to one media source. They hold the controller type that created them, a
 * session configuration and the source's connection mode, and setters can replace the last two.
 * Each encoder update method is paired with a ChangeRequired check that takes the same arguments
 * in the same order. A caller can run the check first and skip an update that would change
 * nothing.
 */
namespace Camera.Common
{
    public interface IStreamingConfiguration
    {
        IMediaSource MediaSource { get; }
        /// <summary>A streaming configuration of a streaming controller, including list
        /// of audio and video encoder configurations</summary>
        IStreamingSessionConfiguration StreamingSessionConfiguration { get; }
		/// <summary>
		/// Replaces the object that the StreamingSessionConfiguration getter returns.
		/// </summary>
		void SetStreamingSessionConfiguration(IStreamingSessionConfiguration configuration);

        /// <summary>Type of streaming controller that was used to create the 
        /// configuration</summary>
        IStreamingControllerType ControllerType { get; }

        bool AutoGop { get; }

        bool LockNvrChanges { get; }

        void UpdateAudioEncoderConfiguration(string token, AudioEncodingType encoding, int bitrate, int sampleRate, int rtpTimeout);
        /// <summary>
        /// Takes the same arguments, in the same order, as VideoEncoderConfigurationChangeRequired.
        /// </summary>
        void UpdateVideoEncoderConfiguration(string token,  int bitrate, EncodingType encoding, int encodingInterval, int fps, int govLength, EncodingQuality quality, VideoResolution resolution, int rtpTimeout);
        bool AudioEncoderConfigurationChangeRequired(string token,  AudioEncodingType encoding, int bitrate, int sampleRate, int rtpTimeout);

        bool VideoEncoderConfigurationChangeRequired(  string token,  int bitrate, EncodingType encoding, int encodingInterval, int fps, 
                                                       int govLength, EncodingQuality quality, VideoResolution resolution, int rtpTimeout);

        VideoEncoderCapability[]  GetVideoEncoderCapabilities();
        /// <summary>
        /// This overload narrows the result to the encoder configuration named by the token.
        /// </summary>
        VideoEncoderCapability[]  GetVideoEncoderCapabilities(string encConfigToken);
        AudioEncoderCapability[]  GetAudioEncoderCapabilities(string encConfigToken);

        // Current connection parameters of the source
        VideoModeEx SourceConnectionMode { get; }
		/// <summary>
		/// Sets the value read back through SourceConnectionMode.
		/// </summary>
		void SetSourceConnectionMode(VideoModeEx videoMode);
	}
}
