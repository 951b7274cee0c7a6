namespace Camera.UI.View
{
    /// <summary>
    /// A small topmost window with the busy indicator, shown on a screen while its capture is
    /// being prepared.
    /// </summary>
    public partial class BusyIndicatorProducerView
    {
        public BusyIndicatorProducerView()
        {
            InitializeComponent();
        }
    }
}
