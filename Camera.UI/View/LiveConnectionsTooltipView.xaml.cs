using System.Windows.Controls;

namespace Camera.UI.View
{
  /// <summary>
  /// Interaction logic for LiveConnectionsTooltipView.xaml
  /// </summary>
  public partial class LiveConnectionsTooltipView : UserControl
  {
    /// <summary>
    /// Only loads the XAML content; this code-behind adds no behaviour.
    /// </summary>
    public LiveConnectionsTooltipView()
    {
      InitializeComponent();
    }
  }
}
