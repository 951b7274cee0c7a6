using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.MediaConfiguration
{
    /// <summary>
    /// The streaming setup of one media source for the controller type that created it: the
    /// session (encoder configurations and profiles), the source connection mode and the
    /// session-wide flags. The media source itself is not serialized; it is set again when the
    /// configuration is recreated for a loaded source.
    /// </summary>
    [DataContract]
    [KnownType(typeof(StreamingConfiguration))]
    [KnownType(typeof(StreamingSessionConfiguration))]
    [KnownType(typeof(MediaProfile))]
    [KnownType(typeof(EncoderConfigurationForVideo))]
    [KnownType(typeof(EncoderConfigurationForAudio))]
    public class StreamingConfiguration : IStreamingConfiguration
    {
        /// <summary>
        /// The main profile of the default session.
        /// </summary>
        private const string DefaultProfileName = "Default Stream 1";

        /// <summary>
        /// RTP session timeout of the default encoder configurations, in seconds.
        /// </summary>
        private const int DefaultRtpTimeout = 60;

        [DataMember(Name = "StreamingSessionConfiguration")]
        private StreamingSessionConfiguration sessionConfiguration;

        public StreamingConfiguration(IMediaSource mediaSource, ICameraLaunchingSettings cameraLaunchingSettings, IStreamingControllerType controllerType)
        {
            MediaSource = mediaSource;
            CameraLaunchingSettings = cameraLaunchingSettings;
            ControllerType = controllerType;
            SetStreamingSessionConfiguration(CreateDefaultSession(mediaSource != null && mediaSource.HasVideo ? controllerType.PickDefaultConnectionMode(mediaSource) : null));
        }

        public IMediaSource MediaSource { get; private set; }

        internal ICameraLaunchingSettings CameraLaunchingSettings { get; private set; }

        [DataMember]
        public IStreamingControllerType ControllerType { get; private set; }

        public IStreamingSessionConfiguration StreamingSessionConfiguration => sessionConfiguration;

        [DataMember]
        public bool AutoGop { get; set; }

        /// <summary>
        /// While set, the session refuses to add or remove profiles (an NVR is streaming them).
        /// </summary>
        [DataMember]
        public bool LockNvrChanges { get; set; }

        [DataMember]
        public string FfmpegArgs { get; set; }

        [DataMember]
        public string ParentArgs { get; set; }

        public VideoModeEx SourceConnectionMode => sessionConfiguration?.SourceConnectionMode;

        /// <summary>
        /// Takes the given session (copied when it is another implementation) and lets it read
        /// this configuration's LockNvrChanges.
        /// </summary>
        public void SetStreamingSessionConfiguration(IStreamingSessionConfiguration configuration)
        {
            var session = configuration as StreamingSessionConfiguration
                          ?? new StreamingSessionConfiguration(configuration.VideoEncoderConfigurations, configuration.AudioEncoderConfigurations, configuration.Profiles, SourceConnectionMode);
            session.LockNvrChanges = () => LockNvrChanges;
            sessionConfiguration = session;
        }

        public void SetSourceConnectionMode(VideoModeEx videoMode)
        {
            sessionConfiguration.SourceConnectionMode = videoMode;
        }

        public void UpdateAudioEncoderConfiguration(string token, AudioEncodingType encoding, int bitrate, int sampleRate, int rtpTimeout)
        {
            FindAudio(token).Update(new EncoderConfigurationForAudio(null, token, encoding, bitrate, sampleRate, rtpTimeout));
        }

        public void UpdateVideoEncoderConfiguration(string token, int bitrate, EncodingType encoding, int encodingInterval, int fps, int govLength, EncodingQuality quality, VideoResolution resolution, int rtpTimeout)
        {
            FindVideo(token).Update(new EncoderConfigurationForVideo(null, token, encoding, rtpTimeout, bitrate, encodingInterval, fps, govLength, quality, resolution));
        }

        public bool AudioEncoderConfigurationChangeRequired(string token, AudioEncodingType encoding, int bitrate, int sampleRate, int rtpTimeout)
        {
            return !FindAudio(token).EffectivelyEquals(new EncoderConfigurationForAudio(null, token, encoding, bitrate, sampleRate, rtpTimeout));
        }

        public bool VideoEncoderConfigurationChangeRequired(string token, int bitrate, EncodingType encoding, int encodingInterval, int fps, int govLength, EncodingQuality quality, VideoResolution resolution, int rtpTimeout)
        {
            return !FindVideo(token).EffectivelyEquals(new EncoderConfigurationForVideo(null, token, encoding, rtpTimeout, bitrate, encodingInterval, fps, govLength, quality, resolution));
        }

        public VideoEncoderCapability[] GetVideoEncoderCapabilities()
        {
            return ControllerType.VideoEncoderCapabilities;
        }

        public VideoEncoderCapability[] GetVideoEncoderCapabilities(string encConfigToken)
        {
            FindVideo(encConfigToken);
            return ControllerType.VideoEncoderCapabilities;
        }

        public AudioEncoderCapability[] GetAudioEncoderCapabilities(string encConfigToken)
        {
            FindAudio(encConfigToken);
            return ControllerType.AudioEncoderCapabilities;
        }

        /// <summary>
        /// Fits the profile's video encoder configuration to what the controller type can do
        /// with the source connection mode: a resolution or frame rate it cannot change is taken
        /// from the mode, and with AutoGop the GOP is one second of frames.
        /// </summary>
        internal void NormalizeConfiguration(IMediaProfile profile)
        {
            var video = profile.VideoEncoderConfiguration as EncoderConfigurationForVideo;
            var mode = SourceConnectionMode;
            if (video == null)
            {
                return;
            }

            var capability = ControllerType.VideoEncoderCapabilities?.FirstOrDefault(item => item.EncodingType == video.Encoding);
            if (capability != null && mode != null)
            {
                if (!ControllerType.CanChangeResolution(capability, mode))
                {
                    video.Resolution = mode.Resolution;
                }

                if (!ControllerType.CanChangeFps(capability, mode) && mode.Fps > 0)
                {
                    video.Fps = mode.Fps;
                }
            }

            if (AutoGop && video.Fps > 0)
            {
                video.GovLength = video.Fps;
            }
        }

        /// <summary>
        /// The default session: for a source with video a video encoder configuration named
        /// "Camera_" + the screen's GDI name (or the source's name) from the type's H264 (or first)
        /// capability at the connection mode, for a source with audio an audio encoder
        /// configuration from the type's first audio capability, and the main profile bound to
        /// them. Tokens are cut to 30 characters when the launching settings ask for it.
        /// </summary>
        private StreamingSessionConfiguration CreateDefaultSession(VideoModeEx mode)
        {
            var videos = new List<IEncoderConfigurationForVideo>();
            var audios = new List<IEncoderConfigurationForAudio>();
            if (MediaSource?.VideoSource == null)
            {
                return new StreamingSessionConfiguration(videos, audios, new IMediaProfile[0], mode);
            }

            var name = ((MediaSource.VideoSource as ScreenVideoSource)?.GdiName ?? MediaSource.VideoSource.Name).Trim();
            var profile = new MediaProfile(DefaultProfileName, LimitToken(name + "_" + DefaultProfileName + "Camera_Preview"), MediaSource.HasVideo, MediaSource.HasAudio);
            var capabilities = ControllerType.VideoEncoderCapabilities ?? new VideoEncoderCapability[0];
            var video = capabilities.FirstOrDefault(item => item.EncodingType == EncodingType.H264) ?? capabilities.FirstOrDefault();
            if (mode != null && video != null)
            {
                var fps = video.FpsRange.AdjustValue(mode.Fps);
                profile.VideoEncoderConfiguration = new EncoderConfigurationForVideo("Camera_" + name, LimitToken("Camera_" + name + "Camera_Preview"), video.EncodingType,
                    DefaultRtpTimeout, video.BitrateRange.Max, video.EncIntervalRange.Min, fps, video.GovRange.AdjustValue(fps), (EncodingQuality)video.QualityRange.Max, mode.Resolution);
                videos.Add(profile.VideoEncoderConfiguration);
            }

            var audio = ControllerType.AudioEncoderCapabilities?.FirstOrDefault();
            if (MediaSource.HasAudio && audio != null)
            {
                profile.AudioEncoderConfiguration = new EncoderConfigurationForAudio("Audio_" + name, LimitToken("Audio_" + name + "Camera_Preview"), audio.EncodingType,
                    audio.BitrateOptions.First(), audio.SampleRateOptions.First(), DefaultRtpTimeout);
                audios.Add(profile.AudioEncoderConfiguration);
            }

            return new StreamingSessionConfiguration(videos, audios, new IMediaProfile[] { profile }, mode);
        }

        private string LimitToken(string token)
        {
            return CameraLaunchingSettings != null && CameraLaunchingSettings.LimitOnvifTokenLength ? token.EnsureLen(30) : token;
        }

        private EncoderConfigurationForVideo FindVideo(string token)
        {
            var found = sessionConfiguration.VideoEncoderConfigurations?.FirstOrDefault(item => item.Token.IsEqual(token)) as EncoderConfigurationForVideo;
            if (found == null)
            {
                throw new StreamingConfigurationException("Video encoder configuration not found in StreamingConfiguration. Token: " + token);
            }

            return found;
        }

        private EncoderConfigurationForAudio FindAudio(string token)
        {
            var found = sessionConfiguration.AudioEncoderConfigurations?.FirstOrDefault(item => item.Token.IsEqual(token)) as EncoderConfigurationForAudio;
            if (found == null)
            {
                throw new StreamingConfigurationException("Audio encoder configuration not found in StreamingConfiguration. Token: " + token);
            }

            return found;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (sessionConfiguration != null)
            {
                SetStreamingSessionConfiguration(sessionConfiguration);
            }
        }
    }
}
