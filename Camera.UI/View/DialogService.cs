/*
 * Shows message boxes as ModernDialog windows with BBCode text, moving the call onto the
 * application dispatcher when it comes from another thread. The buttons are picked from the
 * MessageBoxButton value and then restyled: captions are title-cased, "Yes" is shown as "Fix", and
 * OK or Yes get the DialogButton style. When elevation is requested and the process is not running
 * as administrator, a shield icon is placed on the first button. RegisterButtonStyling applies the
 * same restyling to every ModernDialog when it loads.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Globalization;
using System.Security.Principal;
using System.Windows.Threading;
using FirstFloor.ModernUI.Windows.Controls;

namespace Camera.UI.View
{
    internal static class DialogService
    {
        /// <summary>
        /// Set on the first call so the class handler is added only once.
        /// </summary>
        private static bool isButtonStylingRegistered;

        public static MessageBoxResult Show(
            string text,
            string title,
            MessageBoxButton buttons, bool elevated = false)
        {
            var app = Application.Current;
            var dispatcher = app == null ? null : app.Dispatcher;

            // With no Application.Current the dialog runs on the calling thread; otherwise Invoke
            // blocks until the dialog closes and passes its result back.
            if (dispatcher != null && !dispatcher.CheckAccess())
                return dispatcher.Invoke(() => ShowOnCurrentThread(text, title, buttons, elevated));

            return ShowOnCurrentThread(text, title, buttons, elevated);
        }

        public static MessageBoxResult ShowOnCurrentThread(
            string text,
            string title,
            MessageBoxButton buttons, bool elevated = false)
        {
            var modernDialog = new ModernDialog();
            modernDialog.Title = title;

            var contentControl = new BBCodeBlock();
            contentControl.BBCode = text;
            contentControl.Margin = new Thickness(0, 0, 0, 8);
            modernDialog.Content = contentControl;

            // Clearing the minimums lets short messages get a small dialog, while the maximums cap
            // it at 640 by 480.
            modernDialog.MinHeight = 0;
            modernDialog.MinWidth = 0;
            modernDialog.MaxHeight = 480;
            modernDialog.MaxWidth = 640;

            var buttonsArray = ButtonsFor(modernDialog, buttons);
            modernDialog.Buttons = buttonsArray;
            StyleButtons(modernDialog);
            // Index 0 is always the OK or Yes button because ButtonsFor puts it first; this must
            // follow StyleButtons, since AddShield needs a string caption and copies the already
            // changed text, such as "Fix".
            if (elevated && !IsProcessElevated()) AddShield(buttonsArray[0]);
            modernDialog.ShowDialog();

            return modernDialog.MessageBoxResult;
        }

        public static void RegisterButtonStyling()
        {
            if (isButtonStylingRegistered)
                return;

            isButtonStylingRegistered = true;

            // Fires for every ModernDialog, including those built here; restyling twice leaves
            // captions such as "Fix" or "Cancel" unchanged, and a shielded button is skipped
            // because its content is no longer a string.
            EventManager.RegisterClassHandler(typeof(ModernDialog), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, e) =>
            {
                var modernDialog = sender as ModernDialog;
                if (modernDialog != null)
                    StyleButtons(modernDialog);
            }));
        }

        /// <summary>
        /// For example " yes " becomes "Fix" and "cancel" becomes "Cancel"; null or blank input
        /// comes back unchanged, and all-capital words such as "OK" stay as they are under
        /// ToTitleCase.
        /// </summary>
        internal static string Caption(string resource, CultureInfo culture)
        {
            return String.IsNullOrWhiteSpace(resource)
                ? resource
                : String.Equals(resource.Trim(), "Yes", StringComparison.OrdinalIgnoreCase)
                    ? "Fix"
                    : culture.TextInfo.ToTitleCase(resource);
        }

        internal static void StyleButtons(ModernDialog dialog)
        {
            if (dialog.Buttons == null)
                return;

            // If the resource is missing, only the captions are changed.
            var style = dialog.TryFindResource("DialogButton") as Style;
            var okButton = dialog.OkButton;
            var yesButton = dialog.YesButton;

            foreach (var button in dialog.Buttons)
            {
                if (button == null)
                    continue;

                var caption = button.Content as string;
                if (caption != null)
                    button.Content = Caption(caption, CultureInfo.CurrentUICulture);
                if (style != null && (button == okButton || button == yesButton))
                    button.Style = style;
            }
        }

        /// <summary>
        /// Any value other than OKCancel, YesNoCancel or YesNo falls to a lone OK button.
        /// </summary>
        private static Button[] ButtonsFor(ModernDialog dialog, MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    return new[] { dialog.OkButton, dialog.CancelButton };
                case MessageBoxButton.YesNoCancel:
                    return new[] { dialog.YesButton, dialog.NoButton, dialog.CancelButton };
                case MessageBoxButton.YesNo:
                    return new[] { dialog.YesButton, dialog.NoButton };
                default:
                    return new[] { dialog.OkButton };
            }
        }

        private static void AddShield(Button button)
        {
            var caption = button.Content as string;
            var icon = button.TryFindResource("SecurityErrorIcon") as Geometry;
            var style = button.TryFindResource("DialogButton") as Style;

            // The style is only checked here, not applied; without the icon, the style or a text
            // caption the button is left untouched.
            if (icon != null && style != null && caption != null)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                var shield = new Path
                {
                    Data = icon,
                    Stretch = Stretch.Uniform,
                    Width = 12,
                    Height = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                // Binding Fill to the button's Foreground makes the icon follow the text colour in
                // every button state.
                shield.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = button });
                panel.Children.Add(shield);

                panel.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center });
                // Keeps the caption as the accessible name once the content becomes a panel.
                AutomationProperties.SetName(button, caption);
                button.Content = panel;
            }
        }

        private static bool IsProcessElevated()
        {
            // Any failure while reading the identity counts as not elevated, so the shield is
            // shown.
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
