using System.Windows;

namespace Camera.UI
{
    /// <summary>
    /// The camera program. Main (generated from App.xaml) runs this application; at its start it
    /// creates the branding and the configuration settings and hands them to
    /// <see cref="AppEnvironment.Initialize"/>, which shows the main window or ends the program.
    /// </summary>
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppEnvironment.Instance.Initialize(this, new BrandingProvider(), new ConfigSettings());
        }
    }
}
