using Autofac;
using Camera.Common;
using Camera.UI.ViewModel;
using Theming.Common;
using Xunit;

// The working folder the licence and media files lie in is one for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camera.UI.Screens.Tests
{
    /// <summary>
    /// The screens' view models from a container wired as the program wires them. The theme is
    /// a WPF-based class that does not load under Mono, so the theme provider hands out none.
    /// </summary>
    internal static class ScreenContainer
    {
        private sealed class NoThemeProvider : IThemeProvider
        {
            public AppTheme Theme => null;
        }

        internal static IFactory Create(ICameraSettings settings, params object[] services)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new NoThemeProvider()).As<IThemeProvider>();
            builder.RegisterInstance(settings).As<ICameraSettings>();
            foreach (var service in services)
                builder.RegisterInstance(service).AsImplementedInterfaces();
            builder.RegisterType<Factory>().As<IFactory>().SingleInstance();
            builder.RegisterType<LicenseDialogViewModel>().InstancePerDependency();
            builder.RegisterType<ConfigureControllerDialogViewModel>().InstancePerDependency();
            builder.RegisterType<ConfigureOverlayDialogViewModel>().InstancePerDependency();
            builder.RegisterType<ProfilePickerViewModel>().InstancePerDependency();
            builder.RegisterType<ConfigureMotionDialogViewModel>().InstancePerDependency();
            builder.RegisterType<VideoAudioSettingsViewModel>().SingleInstance();
            return builder.Build().Resolve<IFactory>();
        }
    }
}
