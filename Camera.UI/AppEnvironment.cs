/*
 * Starts and shuts down the WPF camera application through a single lazily created instance.
 * Initialize runs at startup. It hooks the global exception and exit handlers, merges the themes,
 * and allows one instance per named mutex. It then applies configuration (culture, TLS protocols,
 * render mode, a video resolution cap), builds the Autofac container, and creates the hidden main
 * window and its view model. The browser API host is started or torn down under hostGate whenever
 * the settings change, and a DispatcherTimer probe retries while the remote service is not yet
 * installed. The close request and session-ending paths both set browserApiShuttingDown under
 * hostGate before disposing, so a late settings change cannot start a new host.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autofac;
using Autofac.Builder;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.OnvifProtocol;
using Camera.UI.LocalControl;
using Camera.UI.View;
using Camera.UI.ViewModel;
using FirstFloor.ModernUI.Windows.Controls;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Theming.Common;

namespace Camera.UI
{
    public sealed class AppEnvironment
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safe mode runs the private constructor at most
        /// once, on the first read of Instance.
        /// </summary>
        private static readonly Lazy<AppEnvironment> lazy =
            new Lazy<AppEnvironment>(() => new AppEnvironment());

        private static readonly ILog Log = LogManager.GetLogger(typeof(AppEnvironment));

        /// <summary>
        /// Assigned in Initialize and used later by the exit, fatal-error and dispatching code, all
        /// of which run after Initialize has stored it.
        /// </summary>
        private Application application;
        private string appName;
        /// <summary>
        /// Holds the named mutex from TryLockMutex until ApplicationExit releases it; it is null
        /// whenever this process does not own it.
        /// </summary>
        private Mutex mutex;
        private MainModernWindow mainWindow;
        private HotKeyManager hotKeyManager;
        /// <summary>
        /// Stays null until the container is built, so GetStartedCamerasInfo and
        /// RefreshRemoteServiceAffordances check it before resolving anything.
        /// </summary>
        private IFactory factory;

        /// <summary>
        /// Guards localControlHost, lastSeenServiceInstalled and the moment browserApiShuttingDown
        /// is set. ApplyBrowserApiSetting can run on different threads, so its decide-and-swap must
        /// be atomic.
        /// </summary>
        private readonly object hostGate = new object();
        /// <summary>
        /// Non-null only while the browser API is enabled and the remote service is installed.
        /// Whoever swaps it to null under hostGate disposes the old instance outside the lock.
        /// </summary>
        private LocalControlHost localControlHost;
        // Set true (under hostGate) at shutdown begin so a late PropertyChanged
        // can't start a fresh host.
        private volatile bool browserApiShuttingDown;

        /// <summary>
        /// Kept so the PropertyChanged handler can be detached on both shutdown paths.
        /// </summary>
        private ICameraSettings browserApiSettings;

        // Last-observed IsRemoteServiceInstalled, to skip redundant affordance
        // refreshes.
        private bool? lastSeenServiceInstalled;

        // Bounded ticker that retries ApplyBrowserApiSetting.
        private DispatcherTimer remoteServiceProbeTimer;
        /// <summary>
        /// Counts ticks since the current probe started, and StartRemoteServiceProbe resets it to
        /// zero.
        /// </summary>
        private int remoteServiceProbeTicks;
        private static readonly TimeSpan RemoteServiceProbeInterval = TimeSpan.FromSeconds(5);
        private const int RemoteServiceProbeMaxTicks = 60; // 5 minutes

        /// <summary>
        /// Copy of the configuration flag, so RenderCapabilityOnTierChanged can still honour it
        /// long after Initialize has returned.
        /// </summary>
        private bool useSoftwareRenderingForUI;

        private AppEnvironment()
        {
        }

        public static AppEnvironment Instance => lazy.Value;

        /// <summary>
        /// Returns null rather than an empty list before the container exists or when Cameras is
        /// null. Otherwise it returns a new array of the Info of cameras whose IsStarted is true at
        /// the moment of the call.
        /// </summary>
        public IList<CameraInformation> GetStartedCamerasInfo()
        {
            if (factory == null)
                return null;
            var cameras = factory.Resolve<CameraLauncherViewModel>().Cameras;
            if (cameras == null)
                return null;
            var startedCams = cameras.Where(item => item.IsStarted).Select(camera => camera.Info);
            return startedCams.ToArray();
        }

        /// <summary>
        /// The order of steps matters. The exception handlers are hooked first so that startup
        /// failures reach ExecuteFatalExit, and the single-instance check comes before any heavy
        /// work. Both the second-instance path and the command-line path call Shutdown and return,
        /// because Shutdown does not stop this method from running.
        /// </summary>
        public void Initialize(Application app, IBrandingProvider brandingProvider, IConfigSettings configSettings)
        {
            MainViewModel viewModel;

            // Done first so culture-sensitive formatting in the rest of startup uses the invariant
            // culture.
            if (configSettings.UseInvariantCulture)
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            application = app;
            appName = brandingProvider.Theme.AppName;

            useSoftwareRenderingForUI = configSettings.UseSoftwareRenderingForUI;
            application.DispatcherUnhandledException += AppDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += UnobservedTaskException;
            application.Exit += ApplicationExit;

            // Loads the log4net configuration from the application config file, and no Log call
            // comes before this point.
            XmlConfigurator.Configure();

            MergeThemeDictionaries(Application.Current.Resources, brandingProvider.Theme.Theme);
            DialogService.RegisterButtonStyling();

            Camera.Common.Extensions.WorkingFolder = brandingProvider.Theme.WorkingFolder;

            // Uses reflection to replace the private static resourceManager field of the ModernUI
            // library, so its built-in strings come from the brand's ResourceManager. If the field
            // is not found, the library keeps its own strings.
            if (brandingProvider.Theme.ResourceManager != null)
            {
                var resourceManagerField = typeof(FirstFloor.ModernUI.Resources).GetField("resourceManager", BindingFlags.Static | BindingFlags.NonPublic);
                if (resourceManagerField != null)
                    resourceManagerField.SetValue(null, brandingProvider.Theme.ResourceManager);
            }

            // Another process owns the mutex. It is notified, and after 1 s this process tries to
            // bring its window forward, then tries once more after 2 s. That blocks this thread
            // for up to 3 s. The dialog appears only when the notification failed or both attempts
            // found no window.
            if (!TryLockMutex())
            {
                var notBroughtToFront = true;
                if (MultipleInstancesManager.NotifyExistingInstance(appName))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    notBroughtToFront = !BringExistingInstanceToFront();
                    if (notBroughtToFront)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                        notBroughtToFront = !BringExistingInstanceToFront();
                    }
                }

                if (notBroughtToFront)
                    DialogService.Show(brandingProvider.Theme.Messages.OtherInstanceStarted, appName, MessageBoxButton.OK, false);

                application.Shutdown();
                return;
            }

            // The first instance listens for later launches and shows its window to them.
            MultipleInstancesManager.StartListening(appName, () => application.Dispatcher.BeginInvoke(new Action(ShowMainWindow)));

            try
            {
                UpdateCurrentDirectoryIfNeeded();
            }
            catch (Exception exception)
            {
                Log.Error("Failed to update the current directory.", exception);
            }

            // Used as the fallback when the config file cannot be read. A missing PrivateUrl key
            // makes the indexer return null, so .Value throws and the user sees the dialog, but
            // startup continues with this value.
            var privateUrl = "http://localhost:8735";
            try
            {
                privateUrl = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["PrivateUrl"].Value;
            }
            catch (Exception e)
            {
                DialogService.Show("The application configuration could not be read.", appName, MessageBoxButton.OK, false);
                Log.Error(e);
            }

            try
            {
                ConfigureSsl();
            }
            catch (Exception exception)
            {
                Log.Warn(exception);
            }

            try
            {
                Log.Info("Client code: [" + Camera.Common.Extensions.GetClientCode() + "]");
            }
            catch (Exception exception)
            {
                Log.Warn(exception);
            }

            // Forced when the hardware tier is 0 or when the configuration asks for it; the log
            // message records which of the two applied.
            if (ForceSoftwareRendering || configSettings.UseSoftwareRenderingForUI)
            {
                Log.Warn("Software rendering is used: " + (configSettings.UseSoftwareRenderingForUI ? "requested by configuration" : "no hardware rendering tier"));

                try
                {
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                }
                catch (Exception exception)
                {
                    Log.Error("Failed to switch to software rendering.", exception);
                }
            }

            // Keeps the render mode in step with later tier changes, for example when a remote
            // desktop session switches the graphics path.
            RenderCapability.TierChanged += RenderCapabilityOnTierChanged;

            const int MinAllowedResolutionHeight = 1080;
            const int MinAllowedResolutionWidth = 1920;

            // Looks up the configured limit by name. If there is no match, it falls back to the
            // 1920x1080 entry, and First throws if even that entry is absent.
            var maxVideoResolution = Constants.AllVideoResolutions.FirstOrDefault(item => Camera.Common.Extensions.IsEqual(item.Name, configSettings.VideoResolutionLimit));

            if (maxVideoResolution == null)
            {
                Log.Error("The configured video resolution limit was not found, the default limit is used.");
                maxVideoResolution = Constants.AllVideoResolutions.First(item => item.Width == MinAllowedResolutionWidth && item.Height == MinAllowedResolutionHeight);
            }
            // The global Constants.AllVideoResolutions is replaced before the container is built,
            // so components resolved afterwards read the replaced list.
            var lowerResolutions = MediaExtensions.GetLowerResolutions(maxVideoResolution);
            Constants.AllVideoResolutions = lowerResolutions;

            // Only the IFactory singleton is kept; the container itself is not stored.
            factory = ConfigureDiContainer(configSettings, brandingProvider).Resolve<IFactory>();

            LicenseManager.Instance.Initialize(factory.Resolve<ICameraSettings>(), privateUrl, brandingProvider.GetPublicKeysHolders());
            var licenseStatus = LicenseManager.Instance.LicenseStatus;
            // LicenseStatus may be null, which is logged as "unknown".
            var licenseState = licenseStatus == null ? null : licenseStatus.State.ToString();
            Log.Info("License state: " + (licenseState ?? "unknown"));

            bool processed;
            // When the command line is handled on its own, the application exits here without
            // creating a window.
            CommandLineArgumentsProcessor.ProcessCommandLineArg(factory, out processed);

            if (processed)
            {
                application.Shutdown();
                return;
            }

            Log.Info("Creating the main window.");

            // Show followed by Hide makes WPF create the native window handle while the window
            // stays invisible. ShowMainWindow can reveal it later.
            mainWindow = new MainModernWindow
            {
                WindowState = WindowState.Minimized
            };
            mainWindow.Show();
            mainWindow.Hide();

            Log.Info("Resolving the main view model.");
            viewModel = factory.Resolve<MainViewModel>();

            Log.Info("Main view model resolved.");
            viewModel.CloseRequested += CloseRequested;
            // Closing the window is the user's quit: the first close is held back and asks the view
            // model to close, so DisposeAndCloseAsync disposes it and then closes the window.
            mainWindow.Closing += (sender, e) =>
            {
                // If the close command cannot execute, the close is not cancelled and the window
                // closes as requested.
                if (!viewModel.CloseCommand.CanExecute(null))
                    return;
                e.Cancel = true;
                viewModel.CloseCommand.Execute(null);
            };

            mainWindow.DataContext = viewModel;
            viewModel.InitializeAsync();

            Log.Info("Main window initialized.");

            try
            {
                // This is the same ICameraSettings singleton the rest of the application gets. The
                // handler is attached before the first ApplyBrowserApiSetting call, so a change
                // made in between is not missed.
                browserApiSettings = factory.Resolve<ICameraSettings>();
                var browserApiSettingsChanged = browserApiSettings as System.ComponentModel.INotifyPropertyChanged;
                if (browserApiSettingsChanged != null)
                    browserApiSettingsChanged.PropertyChanged += OnBrowserApiSettingChanged;
                ApplyBrowserApiSetting();
            }
            catch (Exception e)
            {
                // A failure here leaves the application running without the browser API.
                Log.Error("Failed to initialize the browser API.", e);
            }

            try
            {
                SystemEvents.SessionEnding += SystemEventsSessionEnding;
            }
            catch (Exception exception)
            {
                Log.Warn("Failed to subscribe to session ending.", exception);
            }

            var cameraSettings = factory.Resolve<ICameraSettings>();

            try
            {
                // The lambda reads IsCtrlAltDEnabled each time it is invoked, so a later change to
                // the setting takes effect without recreating the manager.
                hotKeyManager = HotKeyManager.Create(mainWindow, () => cameraSettings.IsCtrlAltDEnabled);
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }

        /// <summary>
        /// Runs on the UI thread via the single-instance listener. The listener starts before
        /// mainWindow is assigned, so a notification that arrives that early is ignored.
        /// </summary>
        private void ShowMainWindow()
        {
            if (mainWindow == null)
                return;
            mainWindow.Show();
            if (mainWindow.WindowState == WindowState.Minimized)
                mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
        }

        /// <summary>
        /// Matches other processes by this process's name. Returns true for the first one that has
        /// a main window handle, and false when none does yet, which is why Initialize retries
        /// after a delay.
        /// </summary>
        private bool BringExistingInstanceToFront()
        {
            var procCurrent = Process.GetCurrentProcess();
            var procs = Process.GetProcessesByName(procCurrent.ProcessName);

            for (var i = 0; i < procs.Length; i++)
            {
                var existingProcess = procs[i];
                if (existingProcess.Id == procCurrent.Id)
                    continue; // Sure that's not us.

                if (existingProcess.MainWindowHandle == IntPtr.Zero)
                    continue;

                WindowHelper.BringToFront(existingProcess.MainWindowHandle);

                return true;
            }

            return false;
        }

        private void ConfigureSsl()
        {
            // Adds TLS 1.0, 1.1 and 1.2 to the protocols already enabled and clears SSL 3; any
            // other flags are kept. Example: Ssl3|Tls becomes Tls|Tls11|Tls12.
            ServicePointManager.SecurityProtocol = (ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12) & ~SecurityProtocolType.Ssl3;
        }

        /// <summary>
        /// Moves the current directory to the folder of this assembly, so relative file paths
        /// resolve there even when the program is started from another working directory.
        /// </summary>
        private void UpdateCurrentDirectoryIfNeeded()
        {
            var currentDirectory = Directory.GetCurrentDirectory();
            var directory = Path.GetDirectoryName(GetType().Assembly.Location);

            if (string.IsNullOrWhiteSpace(directory))
                return;

            if (!string.IsNullOrWhiteSpace(currentDirectory) && Camera.Common.Extensions.IsEqual(NormalizePath(currentDirectory), NormalizePath(directory)))
                return;
            Log.Info("Changing the current directory from " + currentDirectory + " to " + directory);
            Directory.SetCurrentDirectory(directory);
        }

        private static string NormalizePath(string path)
        {
            // Converts the path to a local full path, trims trailing separators and upper-cases
            // it, so "C:\App\" and "c:\app" compare as equal.
            return Path.GetFullPath(new Uri(path).LocalPath).TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }).ToUpperInvariant();
        }

        private bool ForceSoftwareRendering
        {
            // The high word of RenderCapability.Tier is the WPF rendering tier, and 0 means no
            // hardware acceleration. Example: 0x00020000 >> 16 = 2, so software rendering is not
            // forced.
            get { return RenderCapability.Tier >> 16 == 0; }
        }

        private void SystemEventsSessionEnding(object sender, SessionEndingEventArgs e)
        {
            try
            {
                // Unsubscribes first so that a repeated SessionEnding does not run the disposal
                // twice.
                SystemEvents.SessionEnding -= SystemEventsSessionEnding;
                DisposeOnWindowsShutdown();
            }
            catch (Exception exception)
            {
                Log.Warn("Failed to dispose on session ending.", exception);
            }
        }

        /// <summary>
        /// Called from Initialize, settings changes and probe ticks, possibly on different threads.
        /// The host runs only when the API is enabled and the service is installed. Enabled but not
        /// installed starts the probe, and disabled stops it. The affordance refresh happens after
        /// the lock is released, because it resolves view models and may dispatch to the UI thread.
        /// </summary>
        private void ApplyBrowserApiSetting()
        {
            bool installedChanged = false;
            object lockObj = hostGate;
            bool lockTaken = false;
            try
            {
                // Monitor.Enter with a ref flag ensures Monitor.Exit in the finally runs only when
                // the lock was actually acquired.
                Monitor.Enter(lockObj, ref lockTaken);
                if (browserApiShuttingDown)
                {
                    StopRemoteServiceProbe();
                    return;
                }

                bool enabled = browserApiSettings != null && browserApiSettings.IsBrowserApiEnabled;
                bool installed = browserApiSettings != null && browserApiSettings.IsRemoteServiceInstalled;

                bool? prior = lastSeenServiceInstalled;
                // On the first call prior is null, so the comparison is false and installedChanged
                // is true. The first call therefore always refreshes the affordances.
                installedChanged = !(prior == installed);

                if (enabled && installed)
                {
                    // The host is created only once. Start runs before the field is assigned, so
                    // if Start throws, localControlHost stays null and the exception propagates.
                    if (localControlHost == null)
                    {
                        var host = new LocalControlHost(factory.Resolve<CameraLauncherViewModel>());
                        host.Start();
                        localControlHost = host;
                    }
                    StopRemoteServiceProbe();
                }
                else
                {
                    // The field is cleared before Dispose, so nothing inside the lock sees a
                    // disposed host.
                    var old = localControlHost;
                    localControlHost = null;
                    if (old != null)
                        old.Dispose();

                    if (enabled)
                        StartRemoteServiceProbe();
                    else
                        StopRemoteServiceProbe();
                }

                // Updated only when the method gets this far; the shutting-down early return and
                // any exception leave the previous value in place.
                lastSeenServiceInstalled = installed;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockObj);
            }

            if (installedChanged)
                RefreshRemoteServiceAffordances();
        }

        // Returns true when the caller is on the UI thread and may go on;
        // otherwise the action is posted to the UI thread (unless it is
        // shutting down) and false is returned.
        private bool TryRunOnUi(Action action)
        {
            // Posting uses BeginInvoke rather than Invoke, so a caller holding hostGate never
            // waits on the UI thread. If the dispatcher is missing, shutting down or throws, the
            // action is dropped.
            try
            {
                var dispatcher = application == null ? null : application.Dispatcher;
                if (dispatcher == null)
                    return false;
                if (dispatcher.CheckAccess())
                    return true;
                if (dispatcher.HasShutdownStarted)
                    return false;
                dispatcher.BeginInvoke(action);
            }
            catch (Exception exception)
            {
                try { Log.Debug("Failed to dispatch to the UI thread.", exception); }
                catch { }
            }
            return false;
        }

        private void RefreshRemoteServiceAffordances()
        {
            // Passes itself as the action, so the posted call re-enters on the UI thread and gets
            // past this check.
            if (!TryRunOnUi(RefreshRemoteServiceAffordances))
                return;

            try
            {
                // Both view models are singletons, so the refresh reaches the instances that are
                // bound to the window.
                var mainViewModel = factory?.Resolve<MainViewModel>();
                if (mainViewModel != null)
                    mainViewModel.RefreshRemoteServiceAffordances();
                var launcherViewModel = factory?.Resolve<CameraLauncherViewModel>();
                if (launcherViewModel != null)
                    launcherViewModel.RefreshRemoteServiceAffordances();
            }
            catch (Exception exception)
            {
                try { Log.Warn("Failed to refresh the remote service affordances.", exception); }
                catch { }
            }
        }

        private void StartRemoteServiceProbe()
        {
            if (!TryRunOnUi(StartRemoteServiceProbe))
                return;

            try
            {
                // Checked again on the UI thread, because a posted call may run after shutdown has
                // begun.
                if (browserApiShuttingDown) return;
                // At most one probe runs at a time; a start while one is running keeps its tick
                // count.
                if (remoteServiceProbeTimer != null) return;
                remoteServiceProbeTicks = 0;
                // A DispatcherTimer created on the UI thread raises Tick on that thread, so the
                // tick handler and its stop call run there too.
                var timer = new DispatcherTimer();
                timer.Interval = RemoteServiceProbeInterval;
                remoteServiceProbeTimer = timer;
                remoteServiceProbeTimer.Tick += RemoteServiceProbeTick;
                remoteServiceProbeTimer.Start();
                Log.Info("Remote service probe started.");
            }
            catch (Exception exception)
            {
                try { Log.Warn("Failed to start the remote service probe.", exception); }
                catch { }
            }
        }

        private void StopRemoteServiceProbe()
        {
            if (!TryRunOnUi(StopRemoteServiceProbe))
                return;

            try
            {
                if (remoteServiceProbeTimer == null) return;
                remoteServiceProbeTimer.Stop();
                // The handler is detached and the field nulled so that a later
                // StartRemoteServiceProbe can create a new timer.
                remoteServiceProbeTimer.Tick -= RemoteServiceProbeTick;
                remoteServiceProbeTimer = null;
            }
            catch (Exception exception)
            {
                try { Log.Warn("Failed to stop the remote service probe.", exception); }
                catch { }
            }
        }

        // Catches up with a silently completed service install. Self-stops
        // once hosting resolves or after RemoteServiceProbeMaxTicks.
        private void RemoteServiceProbeTick(object sender, EventArgs e)
        {
            try
            {
                if (browserApiShuttingDown) { StopRemoteServiceProbe(); return; }
                if (localControlHost != null) { StopRemoteServiceProbe(); return; }
                // The counter is incremented before the comparison, so the 61st tick stops the
                // probe. ApplyBrowserApiSetting therefore runs at most 60 times, every 5 s.
                if (++remoteServiceProbeTicks > RemoteServiceProbeMaxTicks) { StopRemoteServiceProbe(); return; }
                ApplyBrowserApiSetting();
            }
            catch (Exception exception)
            {
                try { Log.Error("Remote service probe failed.", exception); }
                catch { }
            }
        }

        private void OnBrowserApiSettingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores other properties. A null argument or an empty property name, which signals
            // that all properties changed, still triggers a reapply.
            if (e != null && !string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != "IsBrowserApiEnabled") return;
            try { ApplyBrowserApiSetting(); }
            catch (Exception exception) { Log.Error("Failed to apply the browser API setting.", exception); }
        }

        /// <summary>
        /// Does nothing until the main window exists. The host is taken under the lock and disposed
        /// outside it. Then the settings handler is detached, the window's view model is disposed
        /// and the application is shut down.
        /// </summary>
        private void DisposeOnWindowsShutdown()
        {
            if (mainWindow != null)
            {
                LocalControlHost host;
                var hostLockHeld = false;
                try
                {
                    Monitor.Enter(hostGate, ref hostLockHeld);
                    browserApiShuttingDown = true;
                    host = localControlHost;
                    localControlHost = null;
                }
                finally
                {
                    if (hostLockHeld)
                        Monitor.Exit(hostGate);
                }
                StopRemoteServiceProbe();

                if (host != null)
                    host.Dispose();

                System.ComponentModel.INotifyPropertyChanged browserApiSettingsChanged = browserApiSettings as System.ComponentModel.INotifyPropertyChanged;
                if (browserApiSettingsChanged != null)
                    browserApiSettingsChanged.PropertyChanged -= OnBrowserApiSettingChanged;

                var viewModel = mainWindow.DataContext as MainViewModel;
                if (viewModel != null)
                    viewModel.Dispose();

                application.Shutdown();
            }
        }

        private void CloseRequested(object sender, EventArgs e)
        {
            DisposeAndCloseAsync(sender as MainViewModel);
        }

        /// <summary>
        /// Runs the disposal on a thread-pool thread so the UI thread stays responsive. Only the
        /// window close is marshalled back through Dispatcher.Invoke. Any exception falls back to
        /// calling application.Shutdown.
        /// </summary>
        private async Task DisposeAndCloseAsync(MainViewModel viewModel)
        {
            await Task.Run(() =>
            {
                try
                {
                    LocalControlHost host = null;
                    var hostLockHeld = false;
                    try
                    {
                        Monitor.Enter(hostGate, ref hostLockHeld);
                        browserApiShuttingDown = true;
                        host = localControlHost;
                        localControlHost = null;
                    }
                    finally
                    {
                        if (hostLockHeld)
                            Monitor.Exit(hostGate);
                    }
                    // Called from the pool thread, so TryRunOnUi posts the stop to the UI thread.
                    StopRemoteServiceProbe();

                    var browserApiSettingsChanged = browserApiSettings as System.ComponentModel.INotifyPropertyChanged;
                    if (browserApiSettingsChanged != null)
                        browserApiSettingsChanged.PropertyChanged -= OnBrowserApiSettingChanged;

                    if (host != null)
                        host.Dispose();

                    if (viewModel != null)
                        viewModel.Dispose();

                    if (mainWindow != null)
                        mainWindow.Dispatcher.Invoke(() => mainWindow.Close());
                }
                catch
                {
                    try
                    {
                        application.Shutdown();
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Singletons are shared across the application; for example, the MainViewModel resolved
        /// elsewhere in this class is the window's DataContext. The dialog view models registered
        /// InstancePerDependency are created fresh on every resolve.
        /// </summary>
        private static IContainer ConfigureDiContainer(IConfigSettings configSettings, IThemeProvider themeProvider)
        {
            var builder = new ContainerBuilder();

            builder.Register(a => themeProvider).SingleInstance();
            builder.RegisterType<OnvifCameraLauncher>().As<ICameraLauncher>().SingleInstance();
            builder.RegisterType<GLiveStreamer>().As<ILiveStreamer>().SingleInstance();
            builder.RegisterType<PortReservationService>().As<IPortReservationService>().SingleInstance();
            builder.RegisterType<CameraUsersCombiner>().As<ICameraUsersCombiner>().SingleInstance();
            builder.RegisterType<InternalMediaSourcesProvider>().As<IInternalMediaSourcesProvider>().SingleInstance();
            builder.RegisterType<MediaSourcesCombiner>().As<IMediaSourcesCombiner>().SingleInstance();
            builder.RegisterType<BusyIndicatorProducer>().As<IBusyIndicatorProducer>().InstancePerDependency();
            builder.RegisterType<MainViewModel>().SingleInstance();
            builder.RegisterType<CameraLauncherViewModel>().SingleInstance();
            builder.RegisterType<LicenseDialogViewModel>().InstancePerDependency();
            builder.RegisterType<CustomInputSourceDialogViewModel>().InstancePerDependency();
            builder.RegisterType<StartedCameraInfoDialogViewModel>().InstancePerDependency();
            builder.RegisterType<ConfigureControllerDialogViewModel>().InstancePerDependency();
            builder.RegisterType<ConfigureOverlayDialogViewModel>().InstancePerDependency();
            builder.RegisterType<ProfilePickerViewModel>().InstancePerDependency();
            builder.RegisterType<ConfigureMotionDialogViewModel>().InstancePerDependency();
            builder.RegisterType<VideoAudioSettingsViewModel>().SingleInstance();
            // The licence client is one per program; the licence dialog installs activated licences
            // through it.
            builder.Register(a => LicenseManager.Instance).As<IActivatedLicenseImporter>().SingleInstance();
            builder.RegisterType<ConfigurePortMappingViewModel>().InstancePerDependency();
            builder.RegisterType<Factory>().As<IFactory>().SingleInstance();
            builder.RegisterType<CameraEventsProducer>().As<ICameraEventsProducer>().SingleInstance();
            builder.RegisterType<AppState>().SingleInstance();

            // Built by hand because Settings1 needs the config settings and the theme, which are
            // not registered as services. Autofac's Func<T> relationship defers resolution, and
            // because the provider is SingleInstance, the Func returns that single instance.
            builder.Register<ICameraSettings>((ctx, __) => {
                var mediaSourcesProviderFactory = ctx.Resolve<Func<IInternalMediaSourcesProvider>>();
                var portReservationService = ctx.Resolve<IPortReservationService>();
                return new Settings1(configSettings, themeProvider.Theme, mediaSourcesProviderFactory, portReservationService);
            }).SingleInstance();

            var container = builder.Build(ContainerBuildOptions.None);

            return container;
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var comException = e.Exception as System.Runtime.InteropServices.COMException;
            // This one COM HRESULT is logged and marked handled so the application keeps running;
            // every other dispatcher exception is fatal.
            if (comException != null && comException.HResult == -2144980991)
            {
                Log.Warn("A COM exception was ignored.", e.Exception);
                e.Handled = true;
                return;
            }

            ExecuteFatalExit(e.Exception);
        }

        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            try
            {
                SystemEvents.SessionEnding -= SystemEventsSessionEnding;
            }
            catch (Exception)
            {
                Log.Warn("Failed to unsubscribe from session ending.");
            }

            // Releasing the mutex lets a later launch become the first instance.
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }

            try
            {
                if (hotKeyManager != null)
                {
                    hotKeyManager.Dispose();
                    hotKeyManager = null;
                }
            }
            catch
            {
            }
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ExecuteFatalExit(e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Always ends in Shutdown. Type-initialization failures and bad-image inner exceptions get
        /// a load-failure prefix. If the dialog throws InvalidOperationException, a ModernWindow is
        /// shown and hidden, and the dialog is tried once more.
        /// </summary>
        private void ExecuteFatalExit(Exception ex)
        {
            string message;

            // ex is null when CurrentDomainUnhandledException receives a non-Exception object,
            // because of the "as" cast there.
            if (ex is TypeInitializationException || (ex != null && ex.InnerException is BadImageFormatException))
                message = "The application could not be loaded: " + ex.Message;
            else
                message = ex != null ? ex.Message : "An unknown error occurred.";

            Log.Fatal(message, ex);

            try
            {
                DialogService.ShowOnCurrentThread("An unexpected error occurred: " + message, "Error", MessageBoxButton.OK, false);
            }
            catch (InvalidOperationException)
            {
                try
                {
                    var window = new ModernWindow();
                    window.Show();
                    window.Hide();
                    DialogService.ShowOnCurrentThread("An unexpected error occurred: " + message, "Error", MessageBoxButton.OK, false);
                }
                catch (Exception exception)
                {
                    Log.Error("Failed to show the error dialog.", exception);
                }
            }
            catch (Exception exception)
            {
                Log.Error("Failed to show the error dialog.", exception);
            }

            application.Shutdown();
        }

        internal static void MergeThemeDictionaries(ResourceDictionary target, ResourceDictionary brandTheme)
        {
            // Order matters, because in WPF a key found in a later merged dictionary wins. The
            // brand theme overrides Styles.xaml, and Controls.xaml comes after both.
            target.MergedDictionaries.Add(LoadSharedDictionary("Styles.xaml"));
            target.MergedDictionaries.Add(brandTheme);
            target.MergedDictionaries.Add(LoadSharedDictionary("Controls.xaml"));
        }

        private static ResourceDictionary LoadSharedDictionary(string fileName)
        {
            try
            {
                var dictionary = new ResourceDictionary();

                // Setting Source loads the dictionary immediately, relative to the application.
                // Load errors are rethrown with the file name attached.
                dictionary.Source = new Uri("Resources/" + fileName, UriKind.Relative);

                return dictionary;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Failed to load " + fileName + ": " + exception.Message, exception);
            }
        }

        private bool TryLockMutex()
        {
            // The mutex is named after appName. WaitOne(0) returns at once: true if this process
            // now owns it, false if another process does.
            mutex = new Mutex(false, appName);

            bool locked = mutex.WaitOne(0, false);
            if (!locked)
            {
                mutex.Dispose();
                mutex = null;
            }

            return locked;
        }

        private void RenderCapabilityOnTierChanged(object sender, EventArgs e)
        {
            var tier = RenderCapability.Tier >> 16;

            // Example: the tier drops to 0, so SoftwareOnly is chosen. When it returns to 2 with
            // the configuration flag false, Default is restored. If the mode is already right,
            // nothing is logged.
            var renderMode = ForceSoftwareRendering || useSoftwareRenderingForUI
                ? RenderMode.SoftwareOnly
                : RenderMode.Default;

            if (RenderOptions.ProcessRenderMode == renderMode)
                return;

            Log.Info(string.Format("Render tier changed: {0} ({1})", tier, RenderCapability.Tier));
            Log.Info(string.Format("Render mode: {0}, tier: {1}, software rendering for UI: {2}", renderMode, tier, useSoftwareRenderingForUI));

            try
            {
                RenderOptions.ProcessRenderMode = renderMode;
            }
            catch (Exception exception)
            {
                Log.Error(string.Format("Failed to set render mode {0}.", renderMode), exception);
            }
        }

        private void UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // The exception is only logged; this handler does not mark it observed.
            Log.Error("Unobserved task exception.", e.Exception);
        }
    }
}
