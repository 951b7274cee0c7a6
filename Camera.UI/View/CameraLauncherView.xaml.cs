/*
 * Code-behind for this partial view; its constructor only loads the content defined in the view's
 * XAML.
 */
namespace Camera.UI.View
{
    using System.Windows;
    using System.Windows.Controls;

    using FirstFloor.ModernUI.Windows.Controls;

    public partial class CameraLauncherView
    {
        public CameraLauncherView()
        {
            this.InitializeComponent();
        }
    }
}
