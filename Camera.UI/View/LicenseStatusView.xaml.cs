using System.Windows.Controls;

namespace Camera.UI.View
{
  /// <summary>
  /// Interaction logic for LicenseStatusView.xaml
  /// </summary>
  public partial class LicenseStatusView : UserControl
  {
    /// <summary>
    /// Only loads the XAML content; this code-behind adds no behaviour.
    /// </summary>
    public LicenseStatusView()
    {
      InitializeComponent();
    }
  }
}
