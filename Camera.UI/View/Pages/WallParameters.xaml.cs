using System.Windows.Controls;

namespace Camera.UI.View.Pages
{
    /// <summary>
    /// Interaction logic for WallParameters.xaml
    /// </summary>
    public partial class WallParameters : UserControl
    {
        /// <summary>
        /// The code-behind only loads the XAML and declares no members of its own.
        /// </summary>
        public WallParameters()
        {
            InitializeComponent();
        }
    }
}
