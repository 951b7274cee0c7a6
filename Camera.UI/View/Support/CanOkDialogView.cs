/*
 * Base for dialogs whose OK button is gated by the attached CanOk property. The constructor fixes
 * the buttons to OK and Cancel and disables OK, and the property's change callback copies each new
 * value onto OkButton.IsEnabled.
 */
using System.Windows;
using FirstFloor.ModernUI.Windows.Controls;

namespace Camera.UI.View.Support
{
    /// <summary>
    /// Modern dialog with OK and Cancel buttons whose OK button stays disabled until CanOk is set.
    /// </summary>
    public abstract class CanOkDialogView : ModernDialog
    {
        /// <summary>
        /// The default of false matches the disabled button, and the callback runs only when the
        /// value changes.
        /// </summary>
        public static readonly DependencyProperty CanOkProperty = DependencyProperty.RegisterAttached(
            "CanOk",
            typeof(bool),
            typeof(CanOkDialogView),
            new FrameworkPropertyMetadata(false, CanOkChangedCallback));

        protected CanOkDialogView()
        {
            Buttons = new[] { OkButton, CancelButton };
            OkButton.IsEnabled = false;
        }

        public static bool GetCanOk(DependencyObject d)
        {
            return (bool) d.GetValue(CanOkProperty);
        }

        public static void SetCanOk(DependencyObject d, bool value)
        {
            d.SetValue(CanOkProperty, value);
        }

        private static void CanOkChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // On any other object the value is stored but nothing is enabled.
            var dialog = dependencyObject as CanOkDialogView;
            if (dialog != null)
                dialog.OkButton.IsEnabled = (bool) dependencyPropertyChangedEventArgs.NewValue;
        }
    }
}
