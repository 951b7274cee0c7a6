/*
 * Builds read-only snapshots of the camera launcher's state for other callers: status flags, the
 * credentials and stream needed to pull a preview, one endpoint per camera, and media sources. The
 * accessors read volatile flags and copy the cameras reference into a local without locking, so a
 * collection swapped in at the same moment does not change the one being walked. When nothing is
 * launched they return an empty list or a "not launched" snapshot instead of throwing. Only the
 * media-source snapshot is marshalled to the WPF dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Threading;

using AutoUpdaterDotNET;
using Camera.Common;
using Camera.UI.LocalControl;
using Camera.UI.PortForwarding;
using Camera.UI.Properties;
using Camera.UI.Watcher;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows.Controls;
using log4net;
using Theming.Common;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Camera.UI.View;

namespace Camera.UI.ViewModel {
    internal partial class CameraLauncherViewModel : ViewModelBase {
        private readonly IFactory factory;
        private ICameraLauncher cameraLauncher;
        private ObservableCollection<ICamera> cameras;
        private string[] ipAddresses;
        private IpAddressItem[] ipAddressItems;
        /// <summary>
        /// Volatile because the snapshot methods below read it from threads other than the one that
        /// sets it; false makes each of them return early.
        /// </summary>
        private volatile bool isLaunched;
        private readonly ILiveStreamer liveStreamer;
        private readonly IPortReservationService portReservationService;
        private readonly CameraEventsProducer cameraEventsProducer;
        private SystemWatcher systemWatcher;
        private volatile string[] savedDisplays;
        private readonly object mediasRestartLockObject = new object();
        private volatile bool isSuspendedForSharedCameraInstance;
        private int disconnectSequence;

        public ICameraUsersCombiner UsersCombiner { get; }

        private volatile bool isDisposed;
        private volatile bool launchedInSharedMode;
        private volatile bool hasCompletedLocalCameraLaunchInThisProcess;
        private string waitStatusMessage;
        private int waitStatusVersion;
        private int activeWaitStatusVersion;
        private volatile bool isRdpProtocolReloadPending;
        private volatile bool isRdpProtocolReloadInProgress;
        private DispatcherTimer rdpReloadDebounceTimer;
        /// <summary>
        /// True while an RDP protocol reload is queued or running; GetStatusSnapshot builds the
        /// same condition inline.
        /// </summary>
        private bool IsRdpProtocolReloadActive => isRdpProtocolReloadPending || isRdpProtocolReloadInProgress;
        private const int ResumePortWaitInitialDelayMs = 1000;
        private const int ResumePortPollIntervalMs = 1000;
        private const int ResumePortWaitMaxAttempts = 120;
        private const int MaxSavedMacWaitAttempts = 6;
        private const int SavedMacWaitPollIntervalMs = 2000;
        /// <summary>
        /// Both are "/"; GetCameraEndpoints uses them to make a relative stream name absolute.
        /// </summary>
        private const string RTSP_PATH_SEPARATOR = "/";
        private const string RTSP_PATH_PREFIX = "/";

        private SharedResumeWorker sharedResumeWorker;
        private int mediaReloadCompleted = 0;
        private uint previousExecutionState;
        private ConfigurePortMappingViewModel portMappingConfigurator;
        private IDictionary<ICamera, PortMap> currentPortMaps;
        private PortMap currentRtspPortMap;
        /// <summary>
        /// Starts as an empty array, so it is never null before the first assignment.
        /// </summary>
        private volatile MacAndIpAddress[] allIpsWithMac = new MacAndIpAddress[0];


        internal CameraStatusSnapshot GetStatusSnapshot()
        {
            // The mode is null when Settings is null, and otherwise the enum member's name.
            var mode = Settings?.CameraInstanceMode.ToString();
            return new CameraStatusSnapshot(
                isLaunched,
                isSuspendedForSharedCameraInstance,
                isRdpProtocolReloadPending || isRdpProtocolReloadInProgress,
                mode,
                ChangeTracker.Current);
        }

        /// <summary>
        /// Picks a stream path and encoding from the first profile that has a runtime stream name
        /// and matches the token. With no token, only the first profile of each controller can
        /// match, so a controller whose first profile has no stream name yields nothing.
        /// </summary>
        internal CameraPullInfoSnapshot GetPreviewPullInfo(string profileToken = null)
        {
            if (!isLaunched)
                return new CameraPullInfoSnapshot(false, 0, null, null, null, 0);

            // The port is 0 when there is no live streamer.
            int rtspPort = liveStreamer != null ? liveStreamer.RtspPort : 0;

            string streamPath = null;
            // Stays 0 when the matched profile has no video encoder configuration.
            EncodingType encoding = 0;

            var cams = cameras;
            if (cams != null)
            {
                foreach (var cam in cams)
                {
                    var controllers = cam?.MediaControllers;
                    if (controllers == null) continue;
                    foreach (var controller in controllers) {
                        var mediaProfiles = controller?.StreamingConfiguration?.StreamingSessionConfiguration?.Profiles;
                        if (mediaProfiles == null) continue;

                        foreach (var mp in mediaProfiles) {
                            if (mp?.RuntimeInfo == null || string.IsNullOrEmpty(mp.RuntimeInfo.StreamName)) continue;

                            // Token matching is ordinal and case-sensitive.
                            bool isMatch = profileToken != null
                                ? string.Equals(mp.Token, profileToken, StringComparison.Ordinal)
                                : mp == mediaProfiles[0];
                            if (!isMatch) continue;

                            streamPath = mp.RuntimeInfo.StreamName;
                            var vc = mp.VideoEncoderConfiguration;
                            if (vc != null)
                                encoding = vc.Encoding;
                            break;
                        }
                        // These breaks carry the first match out of the controller and camera
                        // loops.
                        if (streamPath != null) break;
                    }
                    if (streamPath != null) break;
                }
            }

            string password = null;
            string username = null;
            List<CameraUser> users = null;
            // Copying the users into a list keeps the loop below off the live collection. Any
            // exception during the copy leaves users null, so the snapshot is still returned, with
            // no credentials.
            try 
            {
                if (UsersCombiner != null && UsersCombiner.Users != null)
                    users = new List<CameraUser>(UsersCombiner.Users);
            }
            catch
            {
                users = null;
            }

            if (users != null)
            {
                // Takes the first user whose name and password are both non-blank; if there is
                // none, both stay null.
                foreach (var u in users)
                {
                    if (u == null) continue;
                    if (string.IsNullOrWhiteSpace(u.Username)) continue;
                    if (string.IsNullOrWhiteSpace(u.Password)) continue;
                    username = u.Username;
                    password = u.Password;
                    break;
                }
            }

            // The path can still be null while launched, when no profile matched.
            return new CameraPullInfoSnapshot(true, rtspPort, streamPath, username, password, encoding);
        }

        /// <summary>
        /// Returns one entry for each camera that has Info and a non-blank IP address. Cameras
        /// without these are skipped, not reported with empty fields.
        /// </summary>
        internal List<CameraEndpointDto> GetCameraEndpoints()
        {
            var list = new List<CameraEndpointDto>();
            if (!isLaunched) return list;

            var cams = cameras;
            if (cams == null) return list;

            foreach (var cam in cams)
            {
                var info = cam?.Info;
                if (info == null) continue;
                string host = info.IpAddress;
                if (string.IsNullOrWhiteSpace(host)) continue;

                string rtspPath = null;
                var controllers = cam.MediaControllers;
                if (controllers != null)
                {
                    foreach (var controller in controllers)
                    {
                        var mediaProfiles = controller?.StreamingConfiguration?.StreamingSessionConfiguration?.Profiles;
                        if (mediaProfiles == null) continue;

                        // Stops at the first profile if it has a stream name; otherwise the path
                        // keeps being overwritten. For profiles A (no stream), B ("s1") and C
                        // ("s2"), A is skipped, B sets "s1" and is not first, then C sets "s2", so
                        // the result is "s2".
                        foreach (var mp in mediaProfiles) {
                            if (mp?.RuntimeInfo == null || string.IsNullOrEmpty(mp.RuntimeInfo.StreamName)) continue;
                            rtspPath = mp.RuntimeInfo.StreamName;
                            if (mp == mediaProfiles[0]) break;
                        }
                        if (rtspPath != null) break;
                    }
                }

                // For example, "live" becomes "/live", "/live" is left as is, and a null path
                // stays null.
                if (!string.IsNullOrEmpty(rtspPath) && !rtspPath.StartsWith(RTSP_PATH_SEPARATOR))
                    rtspPath = RTSP_PATH_PREFIX + rtspPath;

                list.Add(new CameraEndpointDto
                {
                    Host = info.IpAddress,
                    OnvifPort = info.Port,
                    RtspPort = info.RtspPort,
                    RtspPath = rtspPath,
                    Label = info.CameraName
                });
            }

            return list;
        }

        /// <summary>
        /// Called from another thread while the dispatcher is running, Invoke runs the build on the
        /// UI thread and blocks until it finishes. With no application, on the UI thread, or after
        /// shutdown has begun, the build runs on the calling thread.
        /// </summary>
        internal MediaSourcesSnapshot GetMediaSources()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess() && !dispatcher.HasShutdownStarted)
                return dispatcher.Invoke(BuildMediaSourcesSnapshot);

            return BuildMediaSourcesSnapshot();
        }
    }
}
