/*
 * Describes one profile as settable state that notifies on every write: identity and naming, which
 * sources it takes and which encoder configurations it links. Name and Token are fixed at
 * construction, and the copy constructor keeps that identity while linking other encoder
 * configurations. IsStarted and RuntimeInfo are set while streaming and read by the preview and
 * restart code; they carry no DataMember, so they are never stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// One media profile of a streaming session: which sources it streams, the encoder
    /// configurations it uses and, while started, its runtime info. Serialized by data contract
    /// with the session; the started state and runtime info are not stored.
    /// </summary>
    [DataContract]
    [KnownType(typeof(MediaProfile))]
    public class MediaProfile : IMediaProfile, INotifyPropertyChanged
    {
        private bool hasVideoSource;
        private bool hasAudioSource;
        private IEncoderConfigurationForVideo videoEncoderConfiguration;
        private IEncoderConfigurationForAudio audioEncoderConfiguration;
        private bool isStarted;
        private IMediaProfileRuntimeInfo runtimeInfo;

        public MediaProfile(string name, string token)
        {
            Name = name;
            Token = token;
        }

        /// <summary>
        /// Goes through the property setters, so each flag raises PropertyChanged during
        /// construction; no handler can be attached yet, so nothing is delivered.
        /// </summary>
        public MediaProfile(string name, string token, bool hasVideoSource, bool hasAudioSource)
            : this(name, token)
        {
            HasVideoSource = hasVideoSource;
            HasAudioSource = hasAudioSource;
        }

        /// <summary>
        /// Copies the source profile's identity and settings, linked to the given encoder
        /// configurations instead of the source's own.
        /// </summary>
        public MediaProfile(IMediaProfile source, IEncoderConfigurationForVideo videoEncoderConfiguration, IEncoderConfigurationForAudio audioEncoderConfiguration)
            : this(source.Name, source.Token, source.HasVideoSource, source.HasAudioSource)
        {
            VideoEncoderConfiguration = videoEncoderConfiguration;
            AudioEncoderConfiguration = audioEncoderConfiguration;
            // IsFixed lives only on this class, so a source of another IMediaProfile type yields
            // false.
            IsFixed = (source as MediaProfile)?.IsFixed ?? false;
            RtspUrlNaming = source.RtspUrlNaming;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Private setter: written by the constructors, or by the data-contract serializer on read.
        /// </summary>
        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string Token { get; private set; }

        [DataMember]
        public bool IsFixed { get; set; }

        [DataMember]
        public RtspUrlNamingStrategy RtspUrlNaming { get; set; }

        [DataMember]
        public bool HasVideoSource
        {
            get { return hasVideoSource; }
            // Unlike VideoOverlaySettings, these setters raise PropertyChanged on every write,
            // whether the value changed or not.
            set { hasVideoSource = value; OnPropertyChanged(); }
        }

        [DataMember]
        public bool HasAudioSource
        {
            get { return hasAudioSource; }
            set { hasAudioSource = value; OnPropertyChanged(); }
        }

        [DataMember]
        public IEncoderConfigurationForVideo VideoEncoderConfiguration
        {
            get { return videoEncoderConfiguration; }
            set
            {
                videoEncoderConfiguration = value;
                OnPropertyChanged();
                // HasVideoEncoder is derived from this field, so its change is announced here;
                // without it a binding to HasVideoEncoder would keep showing the old value.
                OnPropertyChanged(nameof(HasVideoEncoder));
            }
        }

        [DataMember]
        public IEncoderConfigurationForAudio AudioEncoderConfiguration
        {
            get { return audioEncoderConfiguration; }
            set
            {
                audioEncoderConfiguration = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasAudioEncoder));
            }
        }

        /// <summary>
        /// A null configuration means no encoder of that kind; BuildAudioPipelineString reads
        /// HasVideoEncoder to choose pay1 over pay0.
        /// </summary>
        public bool HasVideoEncoder => VideoEncoderConfiguration != null;

        public bool HasAudioEncoder => AudioEncoderConfiguration != null;

        /// <summary>
        /// Not serialized: a profile read back starts stopped, and RunPreviewTest refuses it until
        /// this is true and RuntimeInfo is set.
        /// </summary>
        public bool IsStarted
        {
            get { return isStarted; }
            set { isStarted = value; OnPropertyChanged(); }
        }

        public IMediaProfileRuntimeInfo RuntimeInfo
        {
            get { return runtimeInfo; }
            set { runtimeInfo = value; OnPropertyChanged(); }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
