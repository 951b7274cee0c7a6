// Stand-in for the ModernUI.WPF control library: a text block fed with BBCode. It shows the text
// with the markup tags taken out, without the library's formatting and hyperlinks.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// Shows a BBCode string as plain text.
    /// </summary>
    public class BBCodeBlock : TextBlock
    {
        public static readonly DependencyProperty BBCodeProperty = DependencyProperty.Register(
            "BBCode",
            typeof(string),
            typeof(BBCodeBlock),
            new PropertyMetadata(null, OnBBCodeChanged));

        private static readonly Regex Tag = new Regex(@"\[/?(b|i|u|color|size|url)(=[^\]]*)?\]", RegexOptions.IgnoreCase);

        public string BBCode
        {
            get { return (string)GetValue(BBCodeProperty); }
            set { SetValue(BBCodeProperty, value); }
        }

        private static void OnBBCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var block = (BBCodeBlock)d;
            var code = e.NewValue as string;
            block.Text = code == null ? null : Tag.Replace(code, string.Empty);
        }
    }
}
