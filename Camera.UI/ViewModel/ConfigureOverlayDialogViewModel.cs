/*
 * Copies one media source's video overlay settings into a separate object for the dialog to edit.
 * Apply then gives that object to the source.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// What is drawn over one media source's video, edited on a copy until applied.
    /// </summary>
    internal class ConfigureOverlayDialogViewModel : ViewModelBase
    {
        public ConfigureOverlayDialogViewModel(IFactory factory, MediaSource mediaSource)
            : base(factory)
        {
            MediaSource = mediaSource;
            // With no overlay set yet, the copy starts from a new default settings object.
            var current = mediaSource.VideoOverlay ?? new VideoOverlaySettings();
            // Only the fields listed here survive Apply, because the whole object replaces the
            // source's overlay.
            VideoOverlay = new VideoOverlaySettings
            {
                IsEnabled = current.IsEnabled,
                IsCursor = current.IsCursor,
                IsTimestamp = current.IsTimestamp,
                IsCustomText = current.IsCustomText,
                CustomText = current.CustomText,
                OverlayColor = current.OverlayColor
            };
        }

        public MediaSource MediaSource { get; }

        public VideoOverlaySettings VideoOverlay { get; }

        public void Apply()
        {
            // Called by VideoAudioSettingsViewModel.Apply before the sources are saved.
            MediaSource.VideoOverlay = VideoOverlay;
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
