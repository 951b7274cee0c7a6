using System.Windows.Controls;

namespace Camera.UI
{
    /// <summary>
    /// Interaction logic for CytaRiaCameraPanel.xaml
    /// </summary>
    public partial class CytaRiaCameraPanel : UserControl
    {
        /// <summary>
        /// Panel with no content of its own.
        /// </summary>
        public CytaRiaCameraPanel()
        {
            InitializeComponent();
        }
    }
}
