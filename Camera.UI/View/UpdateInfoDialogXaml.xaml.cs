/*
 * Update prompt whose yes and no buttons take their captions from bindings to theme resource paths
 * and replace the dialog's default buttons.
 */
namespace Camera.UI.View
{
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Data;

    using FirstFloor.ModernUI.Windows.Controls;

    public partial class UpdateInfoDialogView : ModernDialog
    {
        public UpdateInfoDialogView()
        {
            this.InitializeComponent();
            SetButtonText(YesButton, "Theme.AppUpdating.UpdateNowText");
            SetButtonText(NoButton, "Theme.AppUpdating.UpdateLaterText");

            this.Buttons = new[] { this.YesButton, this.NoButton };
        }

        /// <summary>
        /// Shows the bound text inside a TextBlock and binds the automation name to the same path,
        /// so assistive tools read the caption that is shown.
        /// </summary>
        private static void SetButtonText(Button button, string themePath)
        {
            var textBlock = new TextBlock();
            textBlock.SetBinding(TextBlock.TextProperty, new Binding(themePath));
            button.Content = textBlock;
            button.SetBinding(AutomationProperties.NameProperty, new Binding(themePath));
        }
    }
}
