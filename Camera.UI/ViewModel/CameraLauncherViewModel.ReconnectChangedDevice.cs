/*
 * Works out which camera streaming controllers a video device change affects and what kind of
 * change to report, then hands them to the live streamer. Everything runs while holding the
 * monitor on mediasRestartLockObject, so changes are handled one at a time. Screen changes are
 * diffed against the savedDisplays snapshot, which is then refreshed. Webcams are matched by a
 * string parameter. For app windows, a removed handle selects its controllers, and an added handle
 * rebinds one stopped camera to the new window. IsBusy stays true while the work runs and is
 * cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.Watcher;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// Model for launch camera pages.
    /// </summary>
    internal partial class CameraLauncherViewModel : ViewModelBase
    {
        /// <summary>
        /// additionalParameter is cast to string for webcams and to AppWindowInfo for app windows;
        /// the screen branch ignores it.
        /// </summary>
        private void ReconnectChangedDevice(VideoDeviceType deviceType, ChangeType estimatedChangeType, object additionalParameter)
        {
            object lockObject = this.mediasRestartLockObject;
            bool lockTaken = false;
            try
            {
                // Entering with ref lockTaken lets the outer finally call Exit only when the lock
                // was really acquired.
                System.Threading.Monitor.Enter(lockObject, ref lockTaken);

                // Nothing is reported while the cameras are not launched.
                if (!this.IsLaunched)
                {
                    return;
                }

                // Screen and screen-area changes are dropped while an RDP protocol reload is
                // active; webcam and app-window changes still go through.
                if (this.IsRdpProtocolReloadActive &&
                    (deviceType == VideoDeviceType.Screen ||
                     deviceType == VideoDeviceType.ScreenArea))
                {
                    return;
                }

                try
                {
                    this.IsBusy = true;

                    IStreamingController[] liveControllers = null;
                    // The caller's estimate is reported unchanged for webcams and app windows;
                    // only the screen branch overrides it.
                    ChangeType fastChange = estimatedChangeType;

                    switch (deviceType)
                    {
                        case VideoDeviceType.Screen:
                        case VideoDeviceType.ScreenArea:
                        {
                            string[] previousDisplays = this.savedDisplays;
                            // A null snapshot skips the diff, so the fallback below restarts every
                            // screen controller with Unknown.
                            if (previousDisplays != null)
                            {
                                string[] currentDisplays = LiveDisplays.GetDeviceNames();
                                // Display names are compared with IsEqual in both directions; for
                                // example previous {A, B} and current {A, C} give added {C} and
                                // removed {B}.
                                string[] addedDisplays = currentDisplays
                                    .Where(current => previousDisplays.All(saved => !saved.IsEqual(current)))
                                    .ToArray();
                                string[] removedDisplays = previousDisplays
                                    .Where(saved => currentDisplays.All(current => !current.IsEqual(saved)))
                                    .ToArray();

                                // Equal non-zero counts, as in the {C}/{B} example, mean displays
                                // were swapped without saying which replaced which, so all screen
                                // controllers are taken with Unknown.
                                if (addedDisplays.Length == removedDisplays.Length && addedDisplays.Length != 0)
                                {
                                    liveControllers = Extensions.GetControllersWithVideoSourceOfType<ScreenVideoSource>(this.cameras);
                                    fastChange = ChangeType.Unknown;
                                }
                                else if (addedDisplays.Any())
                                {
                                    // Only additions: controllers matching any added display are
                                    // collected, and the same controller can appear more than once
                                    // here.
                                    liveControllers = addedDisplays
                                        .SelectMany(item => Extensions.GetMatchingScreenControllers(this.cameras, item))
                                        .ToArray();

                                    // An empty result still leaves a non-null array, so an Add
                                    // with no controllers is reported below after the warnings.
                                    if (!liveControllers.Any())
                                    {
                                        foreach (string display in addedDisplays)
                                        {
                                            this.Log.Warn("No camera matches the added display " + Camera.Common.Extensions.TrimExtraSymbols(display) + ".");
                                        }
                                    }

                                    fastChange = ChangeType.Add;
                                }
                                else if (removedDisplays.Any())
                                {
                                    // Only removals: controllers matching a removed display are
                                    // reported as Remove.
                                    liveControllers = removedDisplays
                                        .SelectMany(item => Extensions.GetMatchingScreenControllers(this.cameras, item))
                                        .ToArray();
                                    fastChange = ChangeType.Remove;
                                }
                            }

                            // Still null when there was no snapshot or the display set did not
                            // change.
                            if (liveControllers == null)
                            {
                                liveControllers = Extensions.GetControllersWithVideoSourceOfType<ScreenVideoSource>(this.cameras);
                                fastChange = ChangeType.Unknown;
                            }

                            // The snapshot is refreshed after the diff, so the next change is
                            // compared against the current displays.
                            this.UpdateSavedDisplays();
                            break;
                        }

                        case VideoDeviceType.Webcam:
                        {
                            // controllers are picked by the additionalParameter attached to the camera
                            // ie. the webcam's device path
                            liveControllers = Extensions.GetMatchingWebcamControllers(this.cameras, (string)additionalParameter);
                            break;
                        }

                        case VideoDeviceType.AppWindow:
                        {
                            AppWindowInfo info = (AppWindowInfo)additionalParameter;
                            // A zero handle leaves liveControllers null, so nothing is reported.
                            if (info.HWnd == IntPtr.Zero)
                            {
                                break;
                            }

                            if (estimatedChangeType == ChangeType.Remove)
                            {
                                // Controllers are matched by window handle alone; the other match
                                // criteria are passed as null.
                                liveControllers = Extensions.Filter(
                                    Extensions.GetMatchingAppWindowControllers(this.cameras, info.HWnd, null, null, null), true);
                            }
                            else if (estimatedChangeType == ChangeType.Add)
                            {
                                IStreamingController[] appWindowControllers = Extensions
                                    .GetControllersWithVideoSourceOfType<AppWindowVideoSource>(this.cameras);

                                // Handles already bound to some app-window camera; cameras with no
                                // AppWindowInfo are skipped.
                                HashSet<IntPtr> watchedHwnds = new HashSet<IntPtr>(
                                    appWindowControllers
                                        .Select(c => ((AppWindowVideoSource)c.StreamingConfiguration.MediaSource.VideoSource).AppWindowInfo)
                                        .Where(appInfo => appInfo != null)
                                        .Select(appInfo => appInfo.HWnd));

                                // Candidates are cameras whose window info has a zero handle; a
                                // null info makes the lifted comparison false, so such cameras are
                                // not candidates.
                                IStreamingController[] candidates = Extensions.Filter(
                                    appWindowControllers.Where(
                                        c => ((AppWindowVideoSource)c.StreamingConfiguration.MediaSource.VideoSource)
                                                 .AppWindowInfo?.HWnd == IntPtr.Zero),
                                    false);

                                // The list passed in keeps the order of candidates, so the
                                // returned index points straight into candidates; a negative index
                                // means no camera fits.
                                int candidateIndex = AppWindowMatcher.PickStoppedCamera(
                                    candidates
                                        .Select(c => ((AppWindowVideoSource)c.StreamingConfiguration.MediaSource.VideoSource).AppWindowInfo)
                                        .ToList(),
                                    watchedHwnds, info);
                                if (candidateIndex < 0)
                                {
                                    // An unmatched window is reported to the watcher only if no
                                    // camera already watches its handle.
                                    if (!watchedHwnds.Contains(info.HWnd) && this.systemWatcher != null)
                                    {
                                        this.systemWatcher.ReportUnbound(info.HWnd);
                                    }

                                    break;
                                }

                                liveControllers = new IStreamingController[] { candidates[candidateIndex] };

                                IStreamingController firstController = liveControllers.FirstOrDefault();
                                AppWindowVideoSource video = firstController == null
                                    ? null
                                    : firstController.StreamingConfiguration.MediaSource.VideoSource as AppWindowVideoSource;
                                if (video != null)
                                {
                                    // The old info is kept so the watcher can swap its old window
                                    // watch for the camera's new info.
                                    AppWindowInfo previousInfo = video.AppWindowInfo;
                                    video.ReplaceAppWindowInfo(info);

                                    if (this.systemWatcher != null &&
                                        this.systemWatcher.IsWatchingAppWindows)
                                    {
                                        this.systemWatcher.ReplaceWatchAppWindow(previousInfo, video.AppWindowInfo);
                                    }
                                }
                            }

                            break;
                        }
                    }

                    if (liveControllers != null)
                    {
                        // Distinct drops duplicates, which SelectMany can produce when one
                        // controller matches several displays.
                        liveControllers = liveControllers.Distinct().ToArray();

                        liveStreamer.ReportConnectionChange(fastChange, liveControllers);
                    }
                }
                catch (Exception exc)
                {
                    // Any failure is logged and swallowed; IsBusy is still reset, and the lock is
                    // still released by the outer finally.
                    this.Log.Error("Error starting agent", exc);
                }
                finally
                {
                    this.IsBusy = false;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
            }
        }
    }
}
