// Stand-in for the ModernUI.WPF control library: its dialog window, a plain WPF Window that shows
// its content above a row of buttons and closes with the result of the button pressed, without
// the library's look.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// Dialog with OK, Cancel, Yes and No buttons; Buttons says which are shown, and
    /// MessageBoxResult tells which one closed it.
    /// </summary>
    public class ModernDialog : Window
    {
        public static readonly DependencyProperty ButtonsProperty = DependencyProperty.Register(
            "Buttons",
            typeof(IEnumerable<Button>),
            typeof(ModernDialog));

        private static readonly ControlTemplate DialogTemplate = CreateTemplate();

        private readonly Button closeButton;
        private MessageBoxResult messageBoxResult = MessageBoxResult.None;

        public ModernDialog()
        {
            Template = DialogTemplate;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            OkButton = CreateButton(FirstFloor.ModernUI.Resources.Ok, MessageBoxResult.OK, true, false);
            CancelButton = CreateButton(FirstFloor.ModernUI.Resources.Cancel, MessageBoxResult.Cancel, false, true);
            YesButton = CreateButton(FirstFloor.ModernUI.Resources.Yes, MessageBoxResult.Yes, true, false);
            NoButton = CreateButton(FirstFloor.ModernUI.Resources.No, MessageBoxResult.No, false, true);
            closeButton = CreateButton(FirstFloor.ModernUI.Resources.Close, MessageBoxResult.None, true, false);
            Buttons = new[] { closeButton };

            // The dialog belongs to the program's main window; a main window that was never shown
            // cannot own it, and WPF throws InvalidOperationException here.
            if (Application.Current != null && Application.Current.MainWindow != this)
                Owner = Application.Current.MainWindow;
        }

        public Button OkButton { get; private set; }

        public Button CancelButton { get; private set; }

        public Button YesButton { get; private set; }

        public Button NoButton { get; private set; }

        public IEnumerable<Button> Buttons
        {
            get { return (IEnumerable<Button>)GetValue(ButtonsProperty); }
            set { SetValue(ButtonsProperty, value); }
        }

        public MessageBoxResult MessageBoxResult
        {
            get { return messageBoxResult; }
        }

        private Button CreateButton(string caption, MessageBoxResult result, bool isDefault, bool isCancel)
        {
            var button = new Button
            {
                Content = caption,
                IsDefault = isDefault,
                IsCancel = isCancel,
                MinWidth = 65,
                Margin = new Thickness(4, 0, 0, 0)
            };
            button.Click += (s, e) => CloseWith(result);
            return button;
        }

        private void CloseWith(MessageBoxResult result)
        {
            messageBoxResult = result;
            // OK and Yes give true, Cancel and No false; the close button leaves DialogResult unset.
            if (result == MessageBoxResult.OK || result == MessageBoxResult.Yes)
                DialogResult = true;
            else if (result == MessageBoxResult.Cancel || result == MessageBoxResult.No)
                DialogResult = false;

            Close();
        }

        /// <summary>
        /// The window's background, the content, and the buttons in a row below it.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var buttonRow = new FrameworkElementFactory(typeof(StackPanel));
            buttonRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var buttons = new FrameworkElementFactory(typeof(ItemsControl));
            buttons.SetValue(DockPanel.DockProperty, Dock.Bottom);
            buttons.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            buttons.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(buttonRow));
            buttons.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Buttons") { RelativeSource = RelativeSource.TemplatedParent });

            var layout = new FrameworkElementFactory(typeof(DockPanel));
            layout.SetValue(MarginProperty, new Thickness(24));
            layout.AppendChild(buttons);
            layout.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var adorners = new FrameworkElementFactory(typeof(AdornerDecorator));
            adorners.AppendChild(layout);

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(adorners);

            return new ControlTemplate(typeof(ModernDialog)) { VisualTree = border };
        }
    }
}
