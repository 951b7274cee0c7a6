/*
 * WPF user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Camera.UI.View
{
    public partial class ProfileStatusIconView : UserControl
    {
        public ProfileStatusIconView()
        {
            InitializeComponent();
        }
    }
}
