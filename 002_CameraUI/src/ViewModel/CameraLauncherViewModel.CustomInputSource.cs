using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.View;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel
    {
        private DelegateCommand addMediaSourceCommand;
        private DelegateCommand editMediaSourceCommand;

        /// <summary>
        /// Opens the custom input source dialog for a new source; the built source joins the media
        /// sources. Not while the camera runs.
        /// </summary>
        public DelegateCommand AddMediaSourceCommand =>
            addMediaSourceCommand ?? (addMediaSourceCommand = new DelegateCommand(
                _ => CustomInputSourceDialogView.AddOrEdit(Factory, null),
                _ => !IsLaunched));

        /// <summary>
        /// Opens the dialog on the media source given as parameter; its row takes the edit.
        /// </summary>
        public DelegateCommand EditMediaSourceCommand =>
            editMediaSourceCommand ?? (editMediaSourceCommand = new DelegateCommand(
                mediaSource => CustomInputSourceDialogView.AddOrEdit(Factory, (MediaSource)mediaSource),
                mediaSource => mediaSource is MediaSource && !IsLaunched));
    }
}
