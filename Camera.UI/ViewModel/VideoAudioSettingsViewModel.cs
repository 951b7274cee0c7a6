using System;
using System.Collections.Generic;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.View;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The video and audio settings of the media source chosen on the page: whether it is used,
    /// its rotation, its streaming controller and connection mode, its encoders (per profile),
    /// the overlay and the motion events. Edits are written to the source by Apply.
    /// </summary>
    internal class VideoAudioSettingsViewModel : ViewModelBase
    {
        private readonly IMediaSourcesCombiner mediaSourcesCombiner;
        private MediaSource selectedMediaSource;
        private bool isEnabled;
        private VideoRotation rotation;
        private ConfigureControllerDialogViewModel controller;
        private ConfigureOverlayDialogViewModel overlay;
        private ConfigureMotionDialogViewModel motion;

        public VideoAudioSettingsViewModel(IFactory factory, IMediaSourcesCombiner mediaSourcesCombiner)
            : base(factory)
        {
            this.mediaSourcesCombiner = mediaSourcesCombiner;
            ApplyCommand = new DelegateCommand(_ => WrapWithBusyAndExecute(Apply), _ => SelectedMediaSource != null);
            TestMediaSourceCommand = new DelegateCommand(_ => TestMediaSource(), _ => SelectedMediaSource != null);
        }

        /// <summary>
        /// The media sources the page's list shows (MediaSourcesView); the list follows the
        /// combiner when it loads its sources again.
        /// </summary>
        public IMediaSourcesCombiner MediaSourcesCombiner
        {
            get { return mediaSourcesCombiner; }
        }

        /// <summary>
        /// The source the page edits; choosing one reads its settings into the page.
        /// </summary>
        public MediaSource SelectedMediaSource
        {
            get { return selectedMediaSource; }
            set
            {
                if (Equals(value, selectedMediaSource))
                    return;
                selectedMediaSource = value;
                if (value != null)
                {
                    IsEnabled = value.IsEnabled;
                    Rotation = value.Rotation;
                }

                var source = new KeyValuePair<int, object>(1, value);
                Controller = value == null ? null : Factory.Resolve<ConfigureControllerDialogViewModel>(source);
                Overlay = value == null ? null : Factory.Resolve<ConfigureOverlayDialogViewModel>(source);
                Motion = value == null ? null : Factory.Resolve<ConfigureMotionDialogViewModel>(source);
                OnPropertyChanged(nameof(SelectedMediaSource));
                OnPropertyChanged(nameof(Profiles));
            }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled)
                    return;
                isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public VideoRotation Rotation
        {
            get { return rotation; }
            set
            {
                if (value == rotation)
                    return;
                rotation = value;
                OnPropertyChanged(nameof(Rotation));
            }
        }

        public Array Rotations
        {
            get { return Enum.GetValues(typeof(VideoRotation)); }
        }

        /// <summary>
        /// The source's profiles with their encoders.
        /// </summary>
        public IMediaProfile[] Profiles
        {
            get { return SelectedMediaSource?.StreamingConfiguration?.StreamingSessionConfiguration?.Profiles; }
        }

        public ConfigureControllerDialogViewModel Controller
        {
            get { return controller; }
            private set
            {
                controller = value;
                OnPropertyChanged(nameof(Controller));
            }
        }

        public ConfigureOverlayDialogViewModel Overlay
        {
            get { return overlay; }
            private set
            {
                overlay = value;
                OnPropertyChanged(nameof(Overlay));
            }
        }

        public ConfigureMotionDialogViewModel Motion
        {
            get { return motion; }
            private set
            {
                motion = value;
                OnPropertyChanged(nameof(Motion));
            }
        }

        public DelegateCommand ApplyCommand { get; }

        /// <summary>
        /// Plays one of the source's profiles, picked in the profile picker.
        /// </summary>
        public DelegateCommand TestMediaSourceCommand { get; }

        /// <summary>
        /// Writes the page's settings to the chosen source and saves the media sources.
        /// </summary>
        public void Apply()
        {
            var source = SelectedMediaSource;
            source.IsEnabled = IsEnabled;
            source.Rotation = Rotation;
            Controller.Apply();
            Overlay.Apply();
            Motion.Apply();
            ((MediaSourcesCombiner)mediaSourcesCombiner).SaveAfterRowChange(source);
            OnPropertyChanged(nameof(Profiles));
        }

        private void TestMediaSource()
        {
            var picker = Factory.Resolve<ProfilePickerViewModel>(new KeyValuePair<int, object>(1, SelectedMediaSource));
            if (new ProfilePickerView { DataContext = picker }.ShowDialog() != true)
                return;

            WrapWithBusyAndExecute(() => Factory.Resolve<ILiveStreamer>().RunPreviewTest(picker.SelectedProfile, () => { }, TestVideoRendererType.Auto));
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
