/*
 * Backs the dialog that picks the streaming controller, the connection mode, and one video
 * encoder's frame rate, bitrate and GOP length for a media source. The constructor fills the
 * choices from the live streamer and the source's current StreamingConfiguration. The source is
 * left untouched until Apply writes the edits back. VideoModes is derived from ControllerType, and
 * VideoEncoder copies its values into Fps, Bitrate and GovLength, so those setters raise the
 * notifications that the derived values need.
 */
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The streaming controller of one media source and the mode its device is connected in.
    /// </summary>
    internal class ConfigureControllerDialogViewModel : ViewModelBase
    {
        private IStreamingControllerType controllerType;
        private VideoModeEx videoMode;
        private IEncoderConfigurationForVideo videoEncoder;
        private int fps;
        private int bitrate;
        private int govLength;

        public ConfigureControllerDialogViewModel(IFactory factory, MediaSource mediaSource, ILiveStreamer liveStreamer)
            : base(factory)
        {
            MediaSource = mediaSource;
            // Only controller types that accept this source are offered.
            ControllerTypes = liveStreamer.AssignableControllerTypes.Where(item => item.IsMediaSourceSupported(mediaSource)).ToArray();
            var configuration = mediaSource.StreamingConfiguration;
            // An existing configuration is matched by name to an instance in ControllerTypes, so
            // the selection equals one offered item; if none matches, the configuration's own type
            // is kept even though it is not in the list.
            ControllerType = configuration == null
                ? liveStreamer.GetDefaultControllerType(mediaSource)
                : ControllerTypes.FirstOrDefault(item => item.Name == configuration.ControllerType.Name) ?? configuration.ControllerType;
            // With no configuration the chosen controller proposes a mode; otherwise the stored
            // mode is kept.
            VideoMode = configuration == null ? ControllerType?.PickDefaultConnectionMode(mediaSource) : configuration.SourceConnectionMode;
            // Selecting the first encoder through the property fills Fps, Bitrate and GovLength
            // from it; with no encoders all three stay 0.
            VideoEncoder = VideoEncoders?.FirstOrDefault();
        }

        public MediaSource MediaSource { get; }

        public IStreamingControllerType[] ControllerTypes { get; }

        public IStreamingControllerType ControllerType
        {
            get { return controllerType; }
            set
            {
                if (Equals(value, controllerType))
                    return;
                controllerType = value;
                OnPropertyChanged(nameof(ControllerType));
                // VideoModes depends on the controller, so its binding is told to read it again;
                // VideoMode itself is left as it was.
                OnPropertyChanged(nameof(VideoModes));
            }
        }

        /// <summary>
        /// The connection modes the chosen controller offers for the source.
        /// </summary>
        public VideoModeEx[] VideoModes
        {
            // Asked of the controller on every read; with no controller it is an empty array.
            get { return ControllerType == null ? new VideoModeEx[0] : ControllerType.GetSupportedConnectionModes(MediaSource); }
        }

        public VideoModeEx VideoMode
        {
            get { return videoMode; }
            set
            {
                if (Equals(value, videoMode))
                    return;
                videoMode = value;
                OnPropertyChanged(nameof(VideoMode));
            }
        }

        /// <summary>
        /// The video encoders of the source's configuration.
        /// </summary>
        public IEncoderConfigurationForVideo[] VideoEncoders
        {
            get { return MediaSource.StreamingConfiguration?.StreamingSessionConfiguration?.VideoEncoderConfigurations; }
        }

        /// <summary>
        /// The encoder being edited; choosing one reads its frame rate, bitrate and GOP length.
        /// </summary>
        public IEncoderConfigurationForVideo VideoEncoder
        {
            get { return videoEncoder; }
            set
            {
                if (Equals(value, videoEncoder))
                    return;
                videoEncoder = value;
                // Clearing the encoder keeps the last values in the three fields.
                if (value != null)
                {
                    Fps = value.Fps;
                    Bitrate = value.Bitrate;
                    GovLength = value.GovLength;
                }

                OnPropertyChanged(nameof(VideoEncoder));
            }
        }

        public int Fps
        {
            get { return fps; }
            set
            {
                fps = value;
                OnPropertyChanged(nameof(Fps));
            }
        }

        public int Bitrate
        {
            get { return bitrate; }
            set
            {
                bitrate = value;
                OnPropertyChanged(nameof(Bitrate));
            }
        }

        public int GovLength
        {
            get { return govLength; }
            set
            {
                govLength = value;
                OnPropertyChanged(nameof(GovLength));
            }
        }

        /// <summary>
        /// The edited encoder is updated in the source's configuration. Another controller gets a
        /// new streaming configuration of its own; the connection mode is
        /// then set on the source's configuration.
        /// </summary>
        public void Apply()
        {
            var configuration = MediaSource.StreamingConfiguration;
            var encoder = VideoEncoder;
            // Only Bitrate, Fps and GovLength come from the dialog; the encoder's token, encoding,
            // interval, quality, resolution and RTP timeout are passed back unchanged.
            if (configuration != null && encoder != null)
            {
                configuration.UpdateVideoEncoderConfiguration(encoder.Token, Bitrate, encoder.Encoding, encoder.EncodingInterval, Fps, GovLength, encoder.Quality, encoder.Resolution, encoder.RtpTimeout);
            }

            // Controllers are compared by name, so keeping the same controller keeps the existing
            // configuration and its encoders.
            if (ControllerType != null && (configuration == null || configuration.ControllerType.Name != ControllerType.Name))
            {
                MediaSource.StreamingConfiguration = ControllerType.CreateStreamingConfiguration(MediaSource, Settings);
            }

            // This runs after any replacement, so the mode is set on whichever configuration the
            // source now holds.
            if (VideoMode != null && MediaSource.StreamingConfiguration != null)
            {
                MediaSource.StreamingConfiguration.SetSourceConnectionMode(VideoMode);
            }
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
