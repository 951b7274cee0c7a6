using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.ViewModel;

namespace Camera.UI.View
{
    public partial class CustomInputSourceDialogView
    {
        /// <summary>
        /// Opens the dialog to add a source (<paramref name="edited"/> null) or to edit one, on a
        /// view model from the factory. Returns the media sources' row, or null when cancelled.
        /// </summary>
        internal static MediaSource AddOrEdit(IFactory factory, MediaSource edited)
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
                return HandToMediaSources(factory.Resolve<IMediaSourcesCombiner>(), edited, built);
            }
        }

        /// <summary>
        /// A new source becomes a new row; an edited row takes the built name, video and audio and
        /// keeps its own streaming, overlay and motion settings. The media sources are then saved.
        /// </summary>
        internal static MediaSource HandToMediaSources(IMediaSourcesCombiner combiner, MediaSource edited, MediaSource built)
        {
            MediaSource row = edited ?? built;
            if (edited == null)
            {
                combiner.MediaSources.Add(built);
            }
            else
            {
                edited.Name = built.Name;
                edited.VideoSource = built.VideoSource;
                edited.AudioSource = built.AudioSource;
            }
            ((MediaSourcesCombiner)combiner).SaveAfterRowChange(row);
            return row;
        }
    }
}
