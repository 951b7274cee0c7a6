using System;
using System.Windows;
using Camera.UI.CustomInputSource;

namespace Camera.UI.View
{
    /// <summary>
    /// The custom input source dialog. The current builder's page (its UIPage) is loaded into
    /// PageHost, whose data context is that builder.
    /// </summary>
    public partial class CustomInputSourceDialogView : Support.CanOkDialogView
    {
        public CustomInputSourceDialogView()
        {
            InitializeComponent();
            PageHost.DataContextChanged += (sender, e) => ShowPage(e.NewValue as InputSourceBuilderBase);
        }

        private void ShowPage(InputSourceBuilderBase builder)
        {
            PageHost.Content = builder == null
                ? null
                : Application.LoadComponent(new Uri(builder.UIPage, UriKind.Relative));
        }
    }
}
