/*
 * Code-behind for a user control that adds two boolean dependency properties, ShowCredentials and
 * ShowAudio, both defaulting to true, which its markup or a parent can set or bind. The
 * constructor only loads the markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Camera.UI.View.Pages
{
    /// <summary>
    /// Interaction logic for UrlBasedSource.xaml
    /// </summary>
    public partial class UrlBasedSource : UserControl
    {
        /// <summary>
        /// The registered name string must match the CLR wrapper below, or XAML setters and
        /// bindings will not find the property.
        /// </summary>
        public static readonly DependencyProperty ShowCredentialsProperty =
            DependencyProperty.Register("ShowCredentials", typeof(bool), typeof(UrlBasedSource), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowAudioProperty =
            DependencyProperty.Register("ShowAudio", typeof(bool), typeof(UrlBasedSource), new PropertyMetadata(true));

        public UrlBasedSource()
        {
            InitializeComponent();
        }

        public bool ShowCredentials
        {
            get => (bool)GetValue(ShowCredentialsProperty);
            set => SetValue(ShowCredentialsProperty, value);
        }

        public bool ShowAudio
        {
            get => (bool)GetValue(ShowAudioProperty);
            set => SetValue(ShowAudioProperty, value);
        }
    }
}
