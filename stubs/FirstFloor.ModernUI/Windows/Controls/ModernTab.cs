// Stand-in for the ModernUI.WPF control library: its tab control, a plain WPF Control that lists
// its links and shows the content of the selected link's source, without the library's look and
// transitions.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using FirstFloor.ModernUI.Presentation;

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// Links to content sources; selecting one (or setting SelectedSource) loads that source and
    /// raises SelectedSourceChanged.
    /// </summary>
    public class ModernTab : Control
    {
        public static readonly DependencyProperty LinksProperty = DependencyProperty.Register(
            "Links",
            typeof(LinkCollection),
            typeof(ModernTab));

        public static readonly DependencyProperty SelectedSourceProperty = DependencyProperty.Register(
            "SelectedSource",
            typeof(Uri),
            typeof(ModernTab),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedSourceChanged));

        private static readonly DependencyPropertyKey SelectedContentPropertyKey = DependencyProperty.RegisterReadOnly(
            "SelectedContent",
            typeof(object),
            typeof(ModernTab),
            new PropertyMetadata(null));

        private static readonly ControlTemplate TabTemplate = CreateTemplate();

        public ModernTab()
        {
            Template = TabTemplate;
            SetCurrentValue(LinksProperty, new LinkCollection());
        }

        public event EventHandler<SourceEventArgs> SelectedSourceChanged;

        public LinkCollection Links
        {
            get { return (LinkCollection)GetValue(LinksProperty); }
            set { SetValue(LinksProperty, value); }
        }

        public Uri SelectedSource
        {
            get { return (Uri)GetValue(SelectedSourceProperty); }
            set { SetValue(SelectedSourceProperty, value); }
        }

        private static void OnSelectedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tab = (ModernTab)d;
            var source = (Uri)e.NewValue;
            tab.SetValue(SelectedContentPropertyKey, Load(source));
            tab.SelectedSourceChanged?.Invoke(tab, new SourceEventArgs(source));
        }

        /// <summary>
        /// Loads the XAML component at the source (relative to the program); a source that does
        /// not load shows its error instead.
        /// </summary>
        private static object Load(Uri source)
        {
            if (source == null)
                return null;

            try
            {
                return Application.LoadComponent(source);
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// The links in a list, the selected one bound both ways to SelectedSource, and the
        /// loaded content below.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var links = new FrameworkElementFactory(typeof(ListBox));
            links.SetValue(DockPanel.DockProperty, Dock.Top);
            links.SetValue(ItemsControl.DisplayMemberPathProperty, "DisplayName");
            links.SetValue(Selector.SelectedValuePathProperty, "Source");
            links.SetValue(ItemsControl.ItemsSourceProperty, new TemplateBindingExtension(LinksProperty));
            links.SetBinding(Selector.SelectedValueProperty, new Binding("SelectedSource")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(SelectedContentPropertyKey.DependencyProperty));

            var layout = new FrameworkElementFactory(typeof(DockPanel));
            layout.AppendChild(links);
            layout.AppendChild(content);

            return new ControlTemplate(typeof(ModernTab)) { VisualTree = layout };
        }
    }
}
