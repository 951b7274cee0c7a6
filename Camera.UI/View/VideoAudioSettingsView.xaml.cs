/*
 * Code-behind for the video and audio settings view; it loads its XAML and reacts to data context
 * changes.
 */
namespace Camera.UI.View
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class VideoAudioSettingsView
    {
        public VideoAudioSettingsView()
        {
            this.InitializeComponent();
            this.DataContextChanged += (s ,e) =>
            {
                // Yields null when the new data context is not a VideoAudioSettingsViewModel.
                var context = e.NewValue as ViewModel.VideoAudioSettingsViewModel;
            };
        }
    }
}
