namespace Camera.UI.View
{
    /// <summary>
    /// The port forwarding screen; its DataContext is the launcher's ConfigurePortMappingViewModel.
    /// </summary>
    public partial class ConfigurePortMappingView
    {
        public ConfigurePortMappingView()
        {
            this.InitializeComponent();
        }
    }
}
