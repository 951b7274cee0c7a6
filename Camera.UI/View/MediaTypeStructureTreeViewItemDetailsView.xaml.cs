/*
 * Code-behind for a picker dialog built on CanOkDialogView; its constructor only loads the
 * XAML-defined content.
 */
namespace Camera.UI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using FirstFloor.ModernUI.Windows.Controls;

    public partial class ProfilePickerView : Camera.UI.View.Support.CanOkDialogView
    {
        public ProfilePickerView()
        {
            this.InitializeComponent();
        }
    }
}
