using System;
using System.Windows;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.View;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel
    {
        private DelegateCommand addMediaSourceCommand;
        private DelegateCommand editMediaSourceCommand;
        private DelegateCommand removeMediaSourceCommand;

        private MediaSourcesCombiner MediaSourcesCombiner => (MediaSourcesCombiner)Factory.Resolve<IMediaSourcesCombiner>();

        /// <summary>
        /// Opens the custom input source dialog for a new source; the built source joins the media
        /// sources. Offered while RemoteFileEdit.CanAddCustomSource allows it.
        /// </summary>
        public DelegateCommand AddMediaSourceCommand =>
            addMediaSourceCommand ?? (addMediaSourceCommand = new DelegateCommand(
                _ => ChangeMediaSources(() => CustomInputSourceDialogView.AddOrEdit(Factory, null, IsLaunched)),
                _ => RemoteFileEdit.CanAddCustomSource(MediaSourcesCombiner, Settings.MaxMediaSources)));

        /// <summary>
        /// Opens the dialog on the media source given as parameter; its row takes the edit.
        /// </summary>
        public DelegateCommand EditMediaSourceCommand =>
            editMediaSourceCommand ?? (editMediaSourceCommand = new DelegateCommand(
                mediaSource => ChangeMediaSources(() => CustomInputSourceDialogView.AddOrEdit(Factory, (MediaSource)mediaSource, IsLaunched)),
                mediaSource => RemoteFileEdit.CanEditCustomSource(MediaSourcesCombiner, mediaSource)));

        /// <summary>
        /// Removes the media source given as parameter once the user confirms.
        /// </summary>
        public DelegateCommand RemoveMediaSourceCommand =>
            removeMediaSourceCommand ?? (removeMediaSourceCommand = new DelegateCommand(
                mediaSource => ChangeMediaSources(() => DialogService.Show(Theme.Messages.ConfirmRemoveMediaSource, Theme.Title, MessageBoxButton.OKCancel) == MessageBoxResult.OK
                    ? RemoteFileEdit.Remove(MediaSourcesCombiner, IsLaunched, (MediaSource)mediaSource)
                    : null),
                mediaSource => RemoteFileEdit.CanRemoveCustomSource(MediaSourcesCombiner, mediaSource)));

        /// <summary>
        /// Runs a change of the media sources; what it tells, or its error (a builder's or a
        /// save's refusal), is shown as the dialog's errors are.
        /// </summary>
        private void ChangeMediaSources(Func<string> change)
        {
            try
            {
                string message = change();
                if (message != null)
                    ShowAndLogInfo(message);
            }
            catch (Exception exception)
            {
                ShowAndLogError(exception);
            }
        }
    }
}
