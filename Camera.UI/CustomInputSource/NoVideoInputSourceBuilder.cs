/*
 * Builds an audio-only media source that pairs a chosen audio source with a NoVideoVideoSource.
 * The constructor preselects a default audio source, and IsReady depends only on that selection,
 * so BuildMediaSource refuses to run until one is set. FillWithMediaSource loads an existing
 * source back into the builder for editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Theming.Common;

namespace Camera.UI.CustomInputSource
{
    internal class NoVideoInputSourceBuilder : ExternalInputSourceBuilderBase
    {
        public NoVideoInputSourceBuilder(IList<AudioSource> allAudioSources)
        {
            AllAudioSources = allAudioSources;
            // Prefers a mic source whose name equals SELECTION_NOT_SET; if none exists, it takes
            // the first audio source, which is null for an empty list and leaves IsReady false.
            SelectedAudioSource = AllAudioSources.Where(item => item is MicAudioSource).Cast<MicAudioSource>()
                .FirstOrDefault(item => item.Name == AudioSource.SELECTION_NOT_SET) ?? AllAudioSources.FirstOrDefault();
        }

        public override VideoDeviceType DeviceType => VideoDeviceType.NoVideo;

        public override string InputSourceNamePrefix => "VoiceInput";

        public override bool IsReady => SelectedAudioSource != null;

        public override string Name => Texts?.AudioOnlyBuilderText;
        public IList<AudioSource> AllAudioSources { get; }

        public AudioSource SelectedAudioSource
        {
            get { return selectedAudioSource; }
            set
            {
                // Equals skips the notification when the same source is assigned again.
                if (Equals(value, selectedAudioSource))
                {
                    return;
                }
                selectedAudioSource = value;
                OnPropertyChanged("SelectedAudioSource");
            }
        }

        public override string UIPage => "/Camera.UI;component/View/Pages/AudioOnlyInputSourceBuilder.xaml";

        public override MediaSource BuildMediaSource()
        {
            if (!IsReady)
            {
                throw new InvalidOperationException("Source is not ready");
            }
            // The same trimmed name labels both the media source and its video source.
            var inputSourceName = InputSourceName.TrimExtraSymbols();
            var source = new MediaSource(inputSourceName);
            source.VideoSource = new NoVideoVideoSource(inputSourceName);
            source.AudioSource = SelectedAudioSource;
            return source;
        }

        public override void FillWithMediaSource(MediaSource mediaSource)
        {
            // Only the audio is copied here; everything else is left to the base implementation.
            SelectedAudioSource = mediaSource.AudioSource;
            base.FillWithMediaSource(mediaSource);
        }

        #region privates

        private AudioSource selectedAudioSource;

        #endregion privates
    }
}
