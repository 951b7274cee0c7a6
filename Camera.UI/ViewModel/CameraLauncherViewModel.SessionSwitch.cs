/*
 * Handles Windows session switches and rebinds media sources that capture application windows. A
 * session switch is logged and refreshes IsRemoteSession. In OneBox mode a dedicated handler may
 * consume it; otherwise a console or remote connect schedules a protocol reload, debounced on the
 * UI dispatcher. An unlock while launched restarts the screen fallback controllers after a delay.
 * The reload itself runs on a pool task. A lock-guarded in-progress flag and a pending flag make
 * sure only one reload runs at a time, and a switch that arrives during a run is replayed once
 * that run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.OnvifProtocol;
using Camera.UI.Watcher;
using FirstFloor.ModernUI;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using log4net;
using Microsoft.Win32;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel : ViewModelBase
    {
        /// <summary>
        /// Runs RestartMedia on the thread pool and does not await the task, so the caller neither
        /// waits for nor sees its outcome.
        /// </summary>
        private void RestartMediaAsync(VideoDeviceType deviceType, ChangeType estimatedChangeType, object additionalParameter)
        {
            if (estimatedChangeType == ChangeType.Videorecord)
            {
                return;
            }

            Task.Run(() => RestartMedia(deviceType, estimatedChangeType, additionalParameter));
        }

        /// <summary>
        /// Rebinds each qualifying app-window source to a live window and re-measures it. The code
        /// reads boundWindowsArray[i] for every source index, so it relies on BindAtLaunch
        /// returning one entry per source, in the same order.
        /// </summary>
        private void RefreshAppWindowMediaSources()
        {
            IList<AppWindowInfo> boundWindows;
            AppWindowInfo[] boundWindowsArray;
            int i;
            IMediaSource mediaSource;
            AppWindowVideoSource source;
            AppWindowInfo window;
            int width;
            int height;
            VideoModeEx videomode;
            int[] quality;
            int j;
            // Only enabled app-window sources with a session configuration are rebound. Under
            // manual control, only approved sources are included.
            var sources =
                factory
                    .Resolve<IMediaSourcesCombiner>()
                    .MediaSources
                    .Where(
                        item => (item.IsApproved || !Settings.IsUserInManualControll())
                            && item.IsEnabled
                            && item.StreamingConfiguration?.StreamingSessionConfiguration != null
                            && item.VideoSource is AppWindowVideoSource)
                     .ToList();
            // With no qualifying sources, windows are not enumerated and nothing changes.
            if (sources.Any())
            {
                // Launch-time binding matches sources to the visible windows; windows that cannot be
                // activated or measured are left for watcher-driven runtime binding.
                boundWindows = WindowEnumerationHelper.GetValidWindows(true);
                boundWindowsArray =
                    AppWindowMatcher.BindAtLaunch(
                        sources.Select(
                            item =>
                            ((AppWindowVideoSource)item.VideoSource).AppWindowInfo).ToList(),
                        boundWindows);

                for (i = 0; i < sources.Count; )
                {
                    mediaSource = sources[i];
                    source = (AppWindowVideoSource)mediaSource.VideoSource;
                    // A source with no matched window gets a placeholder with a zero handle that
                    // carries the source's own title, process and class name, so it always takes
                    // the else branch below.
                    window = boundWindowsArray[i]
                        ?? new AppWindowInfo(
                            IntPtr.Zero,
                            source.AppWindowInfo?.WindowTitle,
                            source.AppWindowInfo?.ProcessName,
                            source.AppWindowInfo?.ClassName);

                    // The checks short-circuit. Activation is only tried for a non-zero handle,
                    // and sizes are only read after activation succeeds; any failure falls to the
                    // else branch.
                    if (window.HWnd != IntPtr.Zero
                        && WindowEnumerationHelper.ActivateWindow(window.HWnd)
                        && WindowEnumerationHelper.GetWindowSizes(
                                window.HWnd,
                                out width,
                                out height))
                    {
                        // The mode is built from the measured client size, so a 1280 by 720 window
                        // yields VideoModeEx(1280, 720, 60). The source object is replaced rather
                        // than edited, which assumes the media source is the concrete MediaSource
                        // type.
                        videomode =
                            new VideoModeEx(
                                width.ToUi(),
                                height.ToUi(),
                                60);
                        ((MediaSource)mediaSource).VideoSource =
                            new AppWindowVideoSource(source.Name, window.WithMatchSettingsOf(source.AppWindowInfo), videomode);

                        // Encoder qualities are saved by position before SetSourceConnectionMode
                        // and written back after it. This way each encoder keeps its quality even
                        // if that call replaces the configurations.
                        quality =
                            mediaSource.StreamingConfiguration
                                .StreamingSessionConfiguration
                                .VideoEncoderConfigurations
                                .Select(item => (int)item.Quality)
                                .ToArray();
                        mediaSource.StreamingConfiguration.SetSourceConnectionMode(videomode);
                        // The array is re-read after the call. With three saved qualities and two
                        // encoders now, only the first two values are restored. Encoders beyond
                        // the saved count keep whatever quality the call left.
                        for (j = 0;
                             j < mediaSource.StreamingConfiguration.StreamingSessionConfiguration.VideoEncoderConfigurations.Length;
                             j++)
                        {
                            if (j < quality.Length)
                            {
                                ((EncoderConfigurationForVideo)mediaSource.StreamingConfiguration.StreamingSessionConfiguration.VideoEncoderConfigurations[j]).Quality = (EncodingQuality)quality[j];
                            }
                        }
                    }
                    else
                    {
                        // When the window cannot be used, the existing video source stays in place
                        // and only its window info is swapped for the match or the placeholder.
                        source.ReplaceAppWindowInfo(window);
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the system watcher and stops its watchers.
        /// </summary>
        private void UnWatchSystem()
        {
            // With no watcher this does nothing. Handlers are detached before the watchers are
            // stopped, so no event reaches this instance during teardown.
            if (systemWatcher != null)
            {
                systemWatcher.DisplaySettingsChanged -= DisplaySettingsChanged;
                systemWatcher.DeviceListChanged -= DeviceListChanged;
                systemWatcher.AppWindowOpenedOrClosed -= AppWindowOpenedOrClosed;
                systemWatcher.UnWatchDisplaySettingsChanged();
                systemWatcher.UnWatchDeviceListChanged();
                systemWatcher.UnWatchAppWindows();
            }
        }

        private void UpdateSavedDisplays()
        {
            // Keeps a snapshot of the current display device names in savedDisplays.
            savedDisplays = LiveDisplays.GetDeviceNames();
        }

        private void SessionSwitched(object sender, SessionSwitchEventArgs e)
        {
            // Switches that arrive after disposal are ignored entirely.
            if (isDisposed)
            {
                return;
            }

            Log.DebugFormat(
                "SessionSwitched: - session transition: {0}",
                e.Reason);
            // Raised for every reason, so bindings re-read the remote state even when no reload
            // follows.
            OnPropertyChanged(nameof(IsRemoteSession));
            if (Settings.CameraInstanceMode == CameraInstanceMode.OneBox)
            {
                // When the OneBox handler returns true, the unlock handling below is skipped as
                // well. In OneBox mode no RDP reload is ever scheduled from here.
                if (HandleSharedCameraInstanceSessionSwitch(e.Reason))
                {
                    return;
                }
            }
            else if (IsRdpProtocolTransitionReason(e.Reason))
            {
                Log.DebugFormat("SessionSwitched(RDP): reason={0}, instanceMode={1}", e.Reason, Settings.CameraInstanceMode);
                ScheduleRdpProtocolReload();
            }

            // Only an unlock while launched triggers this. The restart runs after 2000 ms and is
            // skipped if the app stopped meanwhile or a protocol reload has taken over.
            if (IsLaunched && e.Reason == SessionSwitchReason.SessionUnlock)
            {
                Task.Delay(2000).ContinueWith(_ =>
                {
                    if (!IsLaunched || IsRdpProtocolReloadActive)
                    {
                        return;
                    }

                    try
                    {
                        // IsBusy is raised around the restart and cleared in finally, so a failure
                        // is logged and never leaves the view model busy.
                        IsBusy = true;
                        RestartScreensFallbackControllers();
                    }
                    catch (Exception exception)
                    {
                        Log.Error("DisplaySettingsChanged task error:", exception);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });
            }
        }

        /// <summary>
        /// Определяет переходы сеансов, которые соответствуют подключению или
        /// отключению RDP-клиента:
        /// <see cref="SessionSwitchReason.ConsoleConnect"/> и
        /// <see cref="SessionSwitchReason.RemoteConnect"/>.
        /// </summary>
        private static bool IsRdpProtocolTransitionReason(SessionSwitchReason reason)
        {
            // Disconnect, lock, unlock and logon reasons all return false, so only the connect
            // side of a transition reloads.
            return reason == SessionSwitchReason.ConsoleConnect
                || reason == SessionSwitchReason.RemoteConnect;
        }

        /// <summary>
        /// Планирует отложенную перезагрузку протокола после переключения
        /// сеанса в RDP или обратно.
        /// </summary>
        private void ScheduleRdpProtocolReload()
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Without a live application dispatcher nothing is scheduled and the pending flag is
            // left unchanged.
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            // Pending is set before posting. An in-progress reload therefore sees it in
            // EndRdpProtocolReload and replays the switch.
            isRdpProtocolReloadPending = true;
            try
            {
                dispatcher.InvokeAsync(
                    new Action(() =>
                    {
                        if (isDisposed)
                        {
                            return;
                        }

                        // The timer is created lazily inside the dispatcher callback, so it
                        // belongs to the UI dispatcher.
                        if (rdpReloadDebounceTimer == null)
                        {
                            rdpReloadDebounceTimer = new DispatcherTimer();
                            rdpReloadDebounceTimer.Interval = TimeSpan.FromMilliseconds(300);
                            rdpReloadDebounceTimer.Tick += OnRdpReloadDebounceTimerTick;
                        }

                        // Stop followed by Start restarts the full 300 ms interval, collapsing a
                        // burst into one tick. Switches at 0 and 200 ms give a single tick at
                        // about 500 ms.
                        rdpReloadDebounceTimer.Stop();
                        rdpReloadDebounceTimer.Start();
                        // Asks commands to re-evaluate whether they can execute now that a reload
                        // is pending.
                        DelegateCommand.InvalidateRequerySuggested();
                    }));
            }
            catch (Exception exception)
            {
                // If posting throws, no tick will come, so the pending flag is cleared here.
                isRdpProtocolReloadPending = false;
                Log.Error("ScheduleRdpProtocolReload failed:", exception);
            }
        }

        /// <summary>
        /// Under the lock, refuses while a reload runs. Otherwise it marks one as running and
        /// clears pending, so only switches arriving after this point count as replays.
        /// </summary>
        private bool TryBeginRdpProtocolReload()
        {
            lock (rdpReloadLock)
            {
                if (isRdpProtocolReloadInProgress)
                {
                    return false;
                }

                isRdpProtocolReloadInProgress = true;
                isRdpProtocolReloadPending = false;
                return true;
            }
        }

        /// <summary>
        /// Clears the running flag and reports whether a switch arrived during the run, so the
        /// caller knows to reschedule.
        /// </summary>
        private bool EndRdpProtocolReload()
        {
            lock (rdpReloadLock)
            {
                isRdpProtocolReloadInProgress = false;
                return isRdpProtocolReloadPending;
            }
        }


        /// <summary>
        /// Remote sessions always wait for the displays to settle before the protocol reload; local sessions wait only
        /// when the internal media sources provider does not use app-window capture for the desktop.
        /// </summary>
        internal static bool SettlesBeforeRdpProtocolReload(bool isRemoteSession, IInternalMediaSourcesProvider provider)
        {
            if (!isRemoteSession)
            {
                // A local session with a null provider, or one of another type, returns false and
                // skips the wait.
                return provider is InternalMediaSourcesProvider internalMediaSourcesProvider
                    && !internalMediaSourcesProvider.UsesAppWindowCaptureForDesktop();
            }

            return true;
        }

        private void OnRdpReloadDebounceTimerTick(object sender, EventArgs e)
        {
            var timer = rdpReloadDebounceTimer;
            if (timer != null)
            {
                // Stopped at once so each schedule produces at most one tick unless restarted
                // below.
                timer.Stop();
            }

            if (isDisposed)
            {
                isRdpProtocolReloadPending = false;
                return;
            }

            // The mode is checked again at tick time; in OneBox mode the pending reload is dropped
            // instead of run.
            if (Settings.CameraInstanceMode == CameraInstanceMode.OneBox)
            {
                Log.Debug("OnRdpReloadDebounceTimerTick: protocol reload skipped in shared instance mode");
                isRdpProtocolReloadPending = false;
                DelegateCommand.InvalidateRequerySuggested();
                return;
            }

            // While busy, the timer is restarted and the check repeats every 300 ms. Pending stays
            // true throughout.
            if (IsBusy)
            {
                var retryTimer = rdpReloadDebounceTimer;
                if (retryTimer == null)
                {
                    return;
                }

                retryTimer.Start();
                return;
            }

            // If a reload is already running, pending stays true. That run's EndRdpProtocolReload
            // then returns true and reschedules this one.
            if (!TryBeginRdpProtocolReload())
            {
                return;
            }

            // IsBusy is raised on the UI thread before the pool task starts and is cleared only in
            // the dispatcher callback posted from finally.
            IsBusy = true;
            DelegateCommand.InvalidateRequerySuggested();

            Task.Run(() =>
            {
                Dispatcher uiDispatcher = null;
                var wasLaunched = false;
                try
                {
                    if (isDisposed)
                    {
                        return;
                    }

                    // Read once so the settle decision and the provider lookup agree. The provider
                    // is resolved only for local sessions.
                    var isRemoteSession = IsRemoteSession;
                    if (SettlesBeforeRdpProtocolReload(
                        isRemoteSession,
                        isRemoteSession ? null : factory.Resolve<IInternalMediaSourcesProvider>()))
                    {
                        bool settled;
                        try
                        {
                            // The wait is cancelled by disposal. A false result abandons the
                            // reload, while an exception is logged and treated as settled so the
                            // reload proceeds.
                            settled = WaitForSettledDisplays(
                                "rdp protocol reload",
                                () => isDisposed);
                        }
                        catch (Exception exception)
                        {
                            Log.Error("WaitForSettledDisplays (rdp protocol reload) failed:", exception);
                            settled = true;
                        }

                        if (!settled || isDisposed)
                        {
                            return;
                        }
                    }

                    // Recorded before stopping so the relaunch below happens only if the app was
                    // running before the reload.
                    wasLaunched = IsLaunched;
                    Log.DebugFormat("OnRdpReloadDebounceTimerTick: wasLaunched={0}", wasLaunched);
                    if (wasLaunched)
                    {
                        StopInternal(false, true);
                    }

                    if (isDisposed)
                    {
                        return;
                    }

                    uiDispatcher = Application.Current?.Dispatcher;
                    if (uiDispatcher == null || uiDispatcher.HasShutdownStarted)
                    {
                        return;
                    }

                    try
                    {
                        // Invoke is synchronous, so reconfiguration on the UI thread completes
                        // before any relaunch. A TaskCanceledException ends the task quietly, and
                        // the finally block still runs.
                        uiDispatcher.Invoke(() => ReconfigureAfterTransportReset(wasLaunched));
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }

                    if (isDisposed)
                    {
                        return;
                    }

                    if (wasLaunched)
                    {
                        Launch(false, null, false);
                        Log.DebugFormat("OnRdpReloadDebounceTimerTick: relaunch was={0}", wasLaunched);
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("OnRdpReloadDebounceTimerTick task error:", exception);
                }
                finally
                {
                    // Running this in finally releases the in-progress flag on every path,
                    // including each early return above.
                    var rerun = EndRdpProtocolReload();
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        dispatcher.InvokeAsync(
                            new Action(() =>
                            {
                                // After disposal IsBusy is left as it is and no replay is
                                // scheduled.
                                if (isDisposed)
                                {
                                    return;
                                }

                                try
                                {
                                    IsBusy = false;
                                    DelegateCommand.InvalidateRequerySuggested();
                                }
                                catch (Exception exception)
                                {
                                    Log.Error($"OnRdpReloadDebounceTimerTick - releasing busy after protocol reload failed:{exception}");
                                }

                                // For example, a RemoteConnect that arrives while StopInternal
                                // runs sets pending. EndRdpProtocolReload then returns true, and a
                                // fresh debounced reload is scheduled once busy is cleared.
                                if (rerun && !isDisposed)
                                {
                                    Log.DebugFormat(
                                        "OnRdpReloadDebounceTimerTick: replaying session switch after protocol reload");
                                    ScheduleRdpProtocolReload();
                                }
                            }));
                    }
                }
            });
        }
    }
}
