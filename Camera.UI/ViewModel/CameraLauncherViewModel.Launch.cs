using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Camera.Common;
using Camera.UI.LocalControl;
using Camera.UI.Watcher;
using Microsoft.Win32;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// The launcher's core: what it is made of, starting and stopping the cameras, and the
    /// handlers the system watcher and the settings call.
    /// </summary>
    internal partial class CameraLauncherViewModel
    {
        private readonly object lockObject = new object();
        private readonly object rdpReloadLock = new object();

        public CameraLauncherViewModel(
            IFactory factory,
            ICameraLauncher cameraLauncher,
            ILiveStreamer liveStreamer,
            IPortReservationService portReservationService,
            ICameraUsersCombiner usersCombiner,
            ICameraEventsProducer cameraEventsProducer)
            : base(factory)
        {
            this.factory = factory;
            this.cameraLauncher = cameraLauncher;
            this.liveStreamer = liveStreamer;
            this.portReservationService = portReservationService;
            this.cameraEventsProducer = (CameraEventsProducer)cameraEventsProducer;
            UsersCombiner = usersCombiner;
            Tester = new StabilityTester();

            cameraLauncher.IsLaunchedChanged += CameraLauncherIsLaunchedChanged;
            ((INotifyPropertyChanged)Settings).PropertyChanged += OnSettingsPropertyChanged;
            sharedResumeWorker = CreateSharedResumeWorker();
            systemWatcher = new SystemWatcher();
            systemWatcher.SessionSwitched += SessionSwitched;

            LaunchCommand = new AsyncDelegateCommand(_ => Launch(false, null, false), _ => !IsLaunched && !IsBusy && !IsRdpProtocolReloadActive && !IsSharedResumePending);
            StopCommand = new AsyncDelegateCommand(_ => Stop(), _ => IsLaunched && !IsBusy && !IsRdpProtocolReloadActive);
        }

        public AsyncDelegateCommand LaunchCommand { get; }

        public AsyncDelegateCommand StopCommand { get; }

        public StabilityTester Tester { get; }

        public bool IsLaunched
        {
            get { return isLaunched; }
            private set
            {
                if (isLaunched == value)
                    return;
                isLaunched = value;
                OnPropertyChanged(nameof(IsLaunched));
                DelegateCommand.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// The launched cameras; null while stopped.
        /// </summary>
        public ObservableCollection<ICamera> Cameras
        {
            get { return cameras; }
            private set
            {
                if (cameras == value)
                    return;
                cameras = value;
                OnPropertyChanged(nameof(Cameras));
                OnPropertyChanged(nameof(IsAnyConnected));
            }
        }

        /// <summary>
        /// True when any client is connected to any profile of a launched camera.
        /// </summary>
        public bool IsAnyConnected
        {
            get
            {
                var cams = cameras;
                return cams != null && cams.Where(item => item != null && item.MediaControllers != null)
                    .SelectMany(item => item.MediaControllers)
                    .Any(item => item != null && item.LiveConnections != null && item.LiveConnections.Count > 0);
            }
        }

        public bool IsRemoteSession
        {
            get { return SystemInformation.TerminalServerSession; }
        }

        public bool IsRemoteServiceInstalled
        {
            get { return Settings.IsRemoteServiceInstalled; }
        }

        /// <summary>
        /// The remote (browser API) service was installed or removed: the bindings read it again.
        /// </summary>
        public void RefreshRemoteServiceAffordances()
        {
            OnPropertyChanged(nameof(IsRemoteServiceInstalled));
        }

        /// <summary>
        /// Starts the cameras: waits for the ports of a shared instance, reserves the ports and
        /// starts the RTSP server and an ONVIF camera per media source (the camera launcher),
        /// then watches the system, keeps the PC awake, registers with the guard and applies the
        /// port mapping. A resume passes the disconnect sequence it was scheduled for; a launch
        /// for a stale sequence does nothing. With suppressBrowser (the local control API) a
        /// failure is thrown to the caller instead of being shown.
        /// </summary>
        public void Launch(bool isRetry, int? expectedBaselineSequence, bool suppressBrowser)
        {
            var isExternal = !expectedBaselineSequence.HasValue;
            if (isExternal && !sharedResumeWorker.TryEnterExternalLaunch(() => isSuspendedForSharedCameraInstance))
            {
                Log.Info("Launch deferred: a shared resume is running.");
                return;
            }

            try
            {
                lock (lockObject)
                {
                    if (isDisposed || IsLaunched)
                        return;
                    if (!isExternal && (!isSuspendedForSharedCameraInstance
                                        || Volatile.Read(ref disconnectSequence) != expectedBaselineSequence.Value))
                    {
                        Log.Info("Launch skipped: the resume sequence " + expectedBaselineSequence + " is stale.");
                        return;
                    }

                    IsBusy = true;
                    try
                    {
                        if (ShouldWaitForSharedPortsOnLaunch(expectedBaselineSequence))
                            WaitForSharedPortsFreeOnLaunch(ComputeExpectedSharedPorts());

                        allIpsWithMac = Camera.Common.Extensions.GetAllMacsAndIp4Addresses().ToArray();
                        RefreshAppWindowMediaSources();
                        (UsersCombiner as CameraUsersCombiner)?.FlushUpdates();
                        var launched = cameraLauncher.Launch(Settings.CameraName, Theme == null ? null : Theme.SnapshotStream, isRetry);
                        isSuspendedForSharedCameraInstance = false;
                        launchedInSharedMode = Settings.CameraInstanceMode == CameraInstanceMode.OneBox;
                        hasCompletedLocalCameraLaunchInThisProcess = true;
                        Cameras = new ObservableCollection<ICamera>(launched);
                        IsLaunched = cameraLauncher.IsLaunched;
                        ChangeTracker.Bump();

                        SubscribeCameras();
                        WatchSystem();
                        if (Settings.PreventPcGoingIdle)
                            SetPreventIdle();
                        if (!((Settings1)Settings).DisableWatchdog)
                            GuardClient?.Start();

                        StartPortMappingAsync(launched).ContinueWith(OnLaunchTaskCompleted);
                    }
                    catch (Exception exception)
                    {
                        try { cameraLauncher.DisposeLaunchedCameras(); } catch (Exception ex) { Log.Warn("DisposeLaunchedCameras threw", ex); }
                        Cameras = null;
                        if (suppressBrowser)
                            throw;
                        ShowAndLogError(exception);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }
            finally
            {
                if (isExternal)
                    sharedResumeWorker.ExitExternalLaunch();
            }
        }

        /// <summary>
        /// Stops the cameras, the system watching, the guard registration and the port mapping.
        /// </summary>
        public void Stop()
        {
            lock (lockObject)
            {
                isSuspendedForSharedCameraInstance = false;
                StopInternal(false, false);
            }
        }

        private void WatchSystem()
        {
            UpdateSavedDisplays();
            systemWatcher.DisplaySettingsChanged += DisplaySettingsChanged;
            systemWatcher.DeviceListChanged += DeviceListChanged;
            systemWatcher.AppWindowOpenedOrClosed += AppWindowOpenedOrClosed;
            systemWatcher.WatchDisplaySettingsChanged();
            systemWatcher.WatchDeviceListChanged();
            systemWatcher.WatchAppWindows(Extensions.GetControllersWithVideoSourceOfType<AppWindowVideoSource>(cameras)
                .Select(item => ((AppWindowVideoSource)item.StreamingConfiguration.MediaSource.VideoSource).AppWindowInfo));
        }

        private void DisplaySettingsChanged(object sender, EventArgs e)
        {
            RestartMediaAsync(VideoDeviceType.Screen, ChangeType.Unknown, null);
        }

        private void DeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            RestartMediaAsync(VideoDeviceType.Webcam, e.ChangeType, e.DevicePath);
        }

        private void AppWindowOpenedOrClosed(object sender, AppWindowChangedEventArgs e)
        {
            RestartMediaAsync(VideoDeviceType.AppWindow, e.ChangeType, e.Window);
        }

        private void RestartMedia(VideoDeviceType deviceType, ChangeType estimatedChangeType, object additionalParameter)
        {
            ReconnectChangedDevice(deviceType, estimatedChangeType, additionalParameter);
        }

        /// <summary>
        /// A settings reload (every setting changed) reloads the media sources too and records it
        /// for the shared resume (ReloadForResume).
        /// </summary>
        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChangeTracker.Bump();
            if (string.IsNullOrEmpty(e.PropertyName))
            {
                ((MediaSourcesCombiner)factory.Resolve<IMediaSourcesCombiner>()).Load();
                Volatile.Write(ref mediaReloadCompleted, 1);
            }
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ICameraSettings.IsRemoteServiceInstalled))
                RefreshRemoteServiceAffordances();
        }

        /// <summary>
        /// After an unlock, reports the screen controllers whose screens all exist again, so the
        /// streamer replaces their fallback pictures with the screens.
        /// </summary>
        private void RestartScreensFallbackControllers()
        {
            var filter = new ExistingScreensFilter
            {
                displayNames = new ScreenDisplayNames(),
                existingScreens = Camera.GstLiveStreamerAndEncoder.LiveDisplays.GetDeviceNames().Select(item => item.TrimExtraSymbols()).ToList(),
                screenControllers = new List<IStreamingController>()
            };
            var cams = cameras;
            if (cams == null)
                return;
            foreach (var controller in cams.Where(item => item != null).SelectMany(item => item.MediaControllers))
                filter.AddIfScreensExist(controller);
            if (filter.screenControllers.Count != 0)
                liveStreamer.ReportConnectionChange(ChangeType.Unknown, filter.screenControllers.ToArray());
        }

        /// <summary>
        /// After an RDP transition the transport is reset: the settings are read again and the
        /// launch address taken from the cached scan; a launched camera is relaunched afterwards.
        /// </summary>
        private void ReconfigureAfterTransportReset(bool wasLaunched)
        {
            ((Settings1)Settings).ReloadSettings();
            ResolveLaunchIpAddressFromCachedScan();
            Log.DebugFormat("ReconfigureAfterTransportReset: wasLaunched={0}", wasLaunched);
        }

        /// <summary>
        /// Checks the saved launch address against the network scan cached at the last launch
        /// (MAC and IP pairs), while the adapters may still be coming back after a session switch.
        /// </summary>
        private void ResolveLaunchIpAddressFromCachedScan()
        {
            var launchIp = Settings.LaunchIpAddress;
            var scan = allIpsWithMac;
            if (string.IsNullOrEmpty(launchIp) || scan.Length == 0)
                return;
            if (!scan.Any(item => item.IpAddress == launchIp))
                Log.Warn("The launch address " + launchIp + " is not among this machine's addresses.");
        }

        /// <summary>
        /// Polls until the expected shared RTSP and ONVIF ports are free, or stop() says so.
        /// </summary>
        private bool WaitForSharedPortsFreeCore(SharedExpectedPorts expected, Func<bool> stop)
        {
            if (expected == null || !expected.ShouldWait)
                return true;
            Thread.Sleep(ResumePortWaitInitialDelayMs);
            for (var attempt = 0; attempt < ResumePortWaitMaxAttempts; attempt++)
            {
                if (stop())
                    return false;
                var ports = new List<int>();
                if (expected.RtspPort.HasValue)
                    ports.Add(expected.RtspPort.Value);
                if (expected.OnvifPorts != null)
                    ports.AddRange(expected.OnvifPorts);
                if (ports.All(IsTcpPortFree))
                    return true;
                Thread.Sleep(ResumePortPollIntervalMs);
            }

            return false;
        }

        private static bool IsTcpPortFree(int port)
        {
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().All(item => item.Port != port);
        }

        private static CameraInstanceMode GetCameraInstanceMode(ICameraSettings settings)
        {
            return settings.CameraInstanceMode;
        }

        private static bool IsOnvifUsersVetoed(CameraInstanceMode mode)
        {
            return mode.VetoesCredentialWrites();
        }

        /// <summary>
        /// Fixed accounts are managed by the program: they may be renamed but not left out.
        /// </summary>
        private static bool IsManagedUsbUser(CameraUser user)
        {
            return user.IsFixed;
        }

        private static string GetUserServiceId(CameraUser user)
        {
            return user.Password;
        }

        private static CameraUserLevel GetUserLevel(CameraUser user)
        {
            return user.UserLevel;
        }

        private static CameraUser NewUser(string username, string password, CameraUserLevel level, bool isFixed)
        {
            return new CameraUser(username, password, level, isFixed);
        }
    }
}

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel
    {
        /// <summary>
        /// What RestartScreensFallbackControllers hands to AddIfScreensExist: the live screens,
        /// how a screen source names its screen and the controllers found.
        /// </summary>
        private sealed partial class ExistingScreensFilter
        {
            internal ScreenDisplayNames displayNames;
            internal ICollection<string> existingScreens;
            internal List<IStreamingController> screenControllers;
            internal Func<ScreenVideoSource, string> groupedDisplayNameSelector;
            internal Func<string, bool> existingScreenPredicate;
        }

        /// <summary>
        /// The cached delegates AddIfScreensExist uses to pick the screens of a combined source.
        /// </summary>
        private sealed class ScreenSourceDelegates
        {
            internal static readonly ScreenSourceDelegates Instance = new ScreenSourceDelegates();
            internal static Func<VideoSource, ScreenVideoSource> asScreenSource;
            internal static Func<ScreenVideoSource, bool> isScreenSource;

            internal ScreenVideoSource AsScreenSource(VideoSource item)
            {
                return item as ScreenVideoSource;
            }

            internal bool IsScreenSource(ScreenVideoSource item)
            {
                return item != null;
            }
        }

        /// <summary>
        /// The screen a screen source captures, by the display device name the live screens use.
        /// </summary>
        private sealed class ScreenDisplayNames
        {
            internal string GetDisplayName(ScreenVideoSource source)
            {
                return source.GdiName == null ? null : source.GdiName.Trim();
            }
        }
    }
}
