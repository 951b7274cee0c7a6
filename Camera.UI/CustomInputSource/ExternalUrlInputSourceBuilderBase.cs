/*
 * Holds the URL and audio settings of an external input source and reports each change through
 * OnPropertyChanged so that bound views update. Every setter except Encoder also raises a change
 * for IsReady. IsReady needs a non-blank InputSourceName, a positive Width, Height and Fps, and a
 * Url that parses as an absolute URI. FillWithMediaSource copies audio settings from a
 * UrlVideoSource before the base class fills in the shared fields.
 */
using System;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.CustomInputSource
{
    internal abstract class ExternalUrlInputSourceBuilderBase : ExternalInputSourceBuilderBase
    {
        private string url;
        private EncodingType encoder;
        private AudioEncodingType audioEncoder;
        private int audioSampleRate;
        private int audioChannels;
        private bool hasAudio;

        /// <summary>
        /// Assigns the field directly, so building an instance raises no change notifications.
        /// </summary>
        protected ExternalUrlInputSourceBuilderBase(string url) => this.url = url;

        public bool HasAudio
        {
            get => hasAudio;
            set
            {
                // The equality check keeps a repeated value from raising notifications for
                // HasAudio and IsReady again.
                if (value == hasAudio) return;
                hasAudio = value;
                OnPropertyChanged(nameof(HasAudio));
                OnPropertyChanged(nameof(IsReady));
            }
        }

        public int AudioChannels
        {
            get => audioChannels;
            set
            {
                if (value == audioChannels) return;
                audioChannels = value;
                OnPropertyChanged(nameof(AudioChannels));
                OnPropertyChanged(nameof(IsReady));
            }
        }

        public int AudioSampleRate
        {
            get => audioSampleRate;
            set
            {
                if (value == audioSampleRate) return;
                audioSampleRate = value;
                OnPropertyChanged(nameof(AudioSampleRate));
                OnPropertyChanged(nameof(IsReady));
            }
        }

        public AudioEncodingType AudioEncoder
        {
            get => audioEncoder;
            set
            {
                if (value == audioEncoder) return;
                audioEncoder = value;
                OnPropertyChanged(nameof(AudioEncoder));
                OnPropertyChanged(nameof(IsReady));
            }
        }

        public string Url
        {
            get => url;
            set
            {
                if (url == value) return;
                url = value;
                OnPropertyChanged(nameof(Url));
                OnPropertyChanged(nameof(IsReady));
            }
        }

        public EncodingType Encoder
        {
            get => encoder;
            set
            {
                if (value == encoder) return;
                encoder = value;
                OnPropertyChanged(nameof(Encoder));
            }
        }

        /// <summary>
        /// A relative value such as a bare file name fails Uri.TryCreate with UriKind.Absolute, so
        /// IsReady stays false until a full URI is entered, even when name, size and fps are valid.
        /// </summary>
        public override bool IsReady =>
            !string.IsNullOrWhiteSpace(InputSourceName) &&
            Width > 0 &&
            Height > 0 &&
            Fps > 0 &&
            Uri.TryCreate(Url, UriKind.Absolute, out _);

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            // Audio is copied only when the source is a UrlVideoSource with a non-null Audio.
            // Otherwise the audio properties keep their current values, and HasAudio is not set
            // back to false.
            if (mediaSource.VideoSource is UrlVideoSource urlVideoSource && urlVideoSource.Audio is { } audio)
            {
                AudioEncoder = audio.Encoder;
                AudioSampleRate = audio.SampleRate;
                AudioChannels = audio.Channels;
                HasAudio = true;
            }

            base.FillWithMediaSource(mediaSource);
        }
    }
}
