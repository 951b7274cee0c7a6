using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.ViewModel;

namespace Camera.UI.View
{
    public partial class CustomInputSourceDialogView
    {
        /// <summary>
        /// Opens the dialog to add a source (<paramref name="edited"/> null) or to edit one, on a
        /// view model from the factory. On OK the built source is handed to the media sources
        /// (RemoteFileEdit.SaveDialogChange). Returns what to tell the user, or null.
        /// </summary>
        internal static string AddOrEdit(IFactory factory, MediaSource edited, bool cameraLaunched)
        {
            using (var viewModel = factory.Resolve<CustomInputSourceDialogViewModel>())
            {
                if (edited != null)
                    viewModel.FillWithMediaSource(edited);
                var dialog = new CustomInputSourceDialogView { DataContext = viewModel };
                if (dialog.ShowDialog() != true)
                    return null;
                var built = viewModel.BuildMediaSource();
                // A new row streams as the PC's own rows do: on its default controller type's configuration.
                if (edited == null)
                    built.StreamingConfiguration = factory.Resolve<ILiveStreamer>().GetDefaultControllerType(built)?.CreateStreamingConfiguration(built, viewModel.Settings);
                return RemoteFileEdit.SaveDialogChange((MediaSourcesCombiner)factory.Resolve<IMediaSourcesCombiner>(), cameraLaunched, edited, built);
            }
        }
    }
}
