/*
 * Code-behind that loads this dialog's XAML layout into a CanOkDialogView.
 */
using System.Windows;

namespace Camera.UI.View
{
    public partial class ComboBoxPickerDialogView : Support.CanOkDialogView
    {
        public ComboBoxPickerDialogView()
        {
            this.InitializeComponent();
        }
    }
}
