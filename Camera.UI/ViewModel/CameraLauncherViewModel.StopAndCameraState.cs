/*
 * Tears down a launched camera session and manages the lifecycle state around it for the launcher
 * view model. StopInternal runs under lockObject and unwinds services in a fixed order: guard
 * client, tester, system watcher, idle prevention, event producer, camera subscriptions, port
 * mapping, media combiner save, launched cameras, and finally the live streamer if the session was
 * shared. SetPreventIdle and UnSetPreventIdle share previousExecutionState so the power state
 * saved on the UI dispatcher can be restored there. Dispose detaches handlers and releases owned
 * objects under the same lock. Camera StateChanged handlers are added and removed in pairs, and
 * removal happens before Cameras is cleared.
 */
using Autofac;
using Camera.Common;
using Camera.UI.LocalControl;
using Camera.OnvifProtocol;
using Camera.UI.PortForwarding;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Forms;
using Camera.UI.Watcher;
using Camera.GstLiveStreamerAndEncoder;
using Theming.Common;
using log4net;
using System.ComponentModel;

namespace Camera.UI.ViewModel
{
    internal partial class CameraLauncherViewModel : ViewModelBase
    {
        private void StopInternal(bool isSharedSuspend, bool keepGuardAlive)
        {
            lock (lockObject)
            {
                // The guard client is stopped only when neither flag is set, so a shared suspend
                // or an explicit keepGuardAlive leaves it running.
                if (!(keepGuardAlive || isSharedSuspend))
                {
                    try { GuardClient?.Stop(); } catch (Exception ex) { Log.Warn("GuardClient.Stop threw", ex); }
                }
                if (Settings.IsTestingMode)
                {
                    Tester?.Stop();
                }
                // Each teardown step catches its own exceptions so that one failing service does
                // not prevent the remaining steps from running.
                try { UnWatchSystem(); } catch (Exception ex) { Log.Error("UnWatchSystem threw", ex); }
                try
                {
                    if (Settings.PreventPcGoingIdle)
                    {
                        UnSetPreventIdle();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex);
                }
                try
                {
                    cameraEventsProducer.Stop();
                }
                catch (Exception ex)
                {
                    Log.Warn(ex);
                }

                // This must run before Cameras is set to null below, otherwise the handlers would
                // stay attached to cameras this object no longer references.
                UnSubscribeCameras();

                CurrentPortMaps = null;
                CurrentRtspPortMap = null;
                if (PortMappingConfigurator != null)
                {
                    // The handler is detached before Dispose so the configurator cannot call back
                    // into this view model while it is being released.
                    PortMappingConfigurator.SettingsChanged -= PortMappingConfiguratorSettingsChanged;
                    PortMappingConfigurator.Dispose();
                    PortMappingConfigurator = null;
                }
                // The combiner is resolved from the container and cast to its concrete type to
                // reach Save; a failed cast or save is only logged.
                try
                {
                    ((MediaSourcesCombiner)factory.Resolve<IMediaSourcesCombiner>()).Save(10000, 3);
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to save media manager file", ex);
                }

                if (cameraLauncher != null)
                {
                    cameraLauncher.DisposeLaunchedCameras();
                }

                // The flag is copied and cleared before stopping, so a later call finds it false
                // and does not stop the live streamer a second time.
                bool wasShared = launchedInSharedMode;
                launchedInSharedMode = false;
                if (wasShared)
                    try { liveStreamer.Stop(); } catch (Exception ex) { Log.Warn("StopLocalService threw", ex); }

                Cameras = null;
            }
        }

        /// <summary>back up previous state</summary>
        private bool SetPreventIdle()
        {
            // SetThreadExecutionState returns the prior state, or zero on failure, and that state
            // is kept so UnSetPreventIdle can restore it; the call runs on the UI dispatcher
            // because execution state belongs to the calling thread.
            previousExecutionState = System.Windows.Application.Current.Dispatcher.Invoke<uint>(() =>
            {
                return NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS |
                                                                NativeMethods.ES_DISPLAY_REQUIRED |
                                                                NativeMethods.ES_SYSTEM_REQUIRED);
            });
            if (previousExecutionState == 0)
            {
                // failure to set state
                Log.Warn("Failed to set thread execution state. Screensaver or suspending may occur.");
                return false;
            }
            return true;
        }

        private void UnSetPreventIdle()
        {
            // Restores the saved state on the same dispatcher thread that set it; the returned
            // value is ignored.
            System.Windows.Application.Current.Dispatcher.Invoke<uint>(() =>
            {
                return NativeMethods.SetThreadExecutionState(previousExecutionState);
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ((INotifyPropertyChanged)Settings).PropertyChanged -= OnSettingsPropertyChanged;
                }
                catch (Exception ex)
                {
                    Log.Warn(ex);
                }

                lock (lockObject)
                {
                    // The disposed flag is set under the lock before teardown begins.
                    isDisposed = true;
                    isSuspendedForSharedCameraInstance = false;
                    // The timer is read into a local, stopped, and the field cleared, so no
                    // further debounce ticks use it.
                    DispatcherTimer debounceTimer = rdpReloadDebounceTimer;
                    if (debounceTimer != null)
                    {
                        debounceTimer.Stop();
                    }
                    rdpReloadDebounceTimer = null;
                    if (systemWatcher != null)
                    {
                        UnWatchSystem();
                        try { systemWatcher.SessionSwitched -= SessionSwitched; } catch (Exception ex) { Log.Warn(ex); }
                        systemWatcher.Dispose();
                        systemWatcher = null;
                    }
                    if (cameraLauncher != null)
                    {
                        Stop();
                        cameraLauncher.IsLaunchedChanged -= CameraLauncherIsLaunchedChanged;
                    }
                    try
                    {
                        GuardClient?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex);
                    }
                    try
                    {
                        (liveStreamer as IDisposable)?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex);
                    }
                }
            }
        }
  
        private void CameraLauncherIsLaunchedChanged(object sender, EventArgs e)
        {
            // Mirrors the launcher's state into the view model and bumps the change tracker on
            // every change.
            IsLaunched = cameraLauncher.IsLaunched;
            ChangeTracker.Bump();
        }

        private void CameraStateChanged(object sender, EventArgs e)
        {
            // Any subscribed camera changing state re-raises IsAnyConnected for bindings.
            OnPropertyChanged("IsAnyConnected");
        }

        private void SubscribeCameras()
        {
            // ToList iterates over a snapshot; any item that is not an OnvifCamera throws
            // InvalidCastException here.
            Cameras?.ToList().ForEach(item =>
            {
                ((OnvifCamera)item).StateChanged += CameraStateChanged;
            });
        }
        private void UnSubscribeCameras()
        {
            Cameras?.ToList().ForEach(item =>
            {
                ((OnvifCamera)item).StateChanged -= CameraStateChanged;
            });
        }

        private void OnLaunchTaskCompleted(Task task)
        {
            if (PortMappingConfigurator?.IsExternalAccessEnabled ?? false)
            {
                // Wait blocks the caller until the ports are applied and validated, and a failure
                // surfaces as an AggregateException; when the configurator is null, the check
                // reads false and nothing runs.
                PortMappingConfigurator?.ApplySettingsAndValidatePortsAsync().Wait();
            }
        }
    }
}
