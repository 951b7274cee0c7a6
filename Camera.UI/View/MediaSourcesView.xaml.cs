using System.Windows.Controls;

namespace Camera.UI.View
{
  /// <summary>
  /// Interaction logic for MediaSourcesView.xaml
  /// </summary>
  public partial class MediaSourcesView : UserControl
  {
    /// <summary>
    /// Only loads the XAML content; this code-behind adds no behaviour.
    /// </summary>
    public MediaSourcesView()
    {
      InitializeComponent();
    }
  }
}
