/*
 * Starts and stops a native RTSP server through GstRtspServerWrapper and reports who watches it.
 * Native initialization happens once per process under a static lock, and its result decides which
 * controller types every instance offers and hands to its factory. Start and Stop share one lock;
 * while started, a timer and the native server callback both call PollConnectedClients, which
 * turns a poll into a tracker sample and raises IncomingLiveConnectionsChanged when one comes
 * back. The test methods only build gst-launch-1.0 command lines and wait for that process on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation;
using log4net;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// Owns the native GStreamer RTSP server: initializes it once, starts and stops it on the
    /// planned port with the camera users, polls its connected clients and tells the streaming
    /// controllers who reads which mount. Also the entry to the controller types: which ones this
    /// machine supports, the default one for a source, the controllers themselves, URL probes and
    /// connection/preview tests.
    /// </summary>
    public class GLiveStreamer : ILiveStreamer, IRtspInformationProvider, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GLiveStreamer));
        private static readonly object InitializationLock = new object();
        /// <summary>
        /// Null until an initialization succeeds; after a failed one it stays null and the next
        /// instance tries again.
        /// </summary>
        private static ServerInitializationResultManaged serverInitializationResult;

        /// <summary>
        /// Used as the period of the poll timer created in Start.
        /// </summary>
        internal static readonly TimeSpan ClientsPollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Guards Start and Stop so the started flag, port and timer change together.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly ICameraLaunchingSettings cameraLaunchingSettings;
        private readonly ICameraUsersCombiner cameraUsersCombiner;
        /// <summary>
        /// Holds the latest connections sample; RecordPoll returns a new sample or null.
        /// </summary>
        private readonly LiveConnectionsSampleTracker tracker = new LiveConnectionsSampleTracker(Log);
        private readonly IStreamingControllerSelector selector = new StreamingControllerSelector();
        private readonly StreamingControllerFactory factory;

        // The native side keeps these function pointers while the server runs.
        private readonly GstRtspServerWrapper.LogDelegate logCallback = OnNativeLog;
        /// <summary>
        /// Assigned in the constructor because a field initializer cannot refer to the instance
        /// method PollConnectedClients; held in a field like the other delegates so the delegate
        /// behind the native pointer stays alive.
        /// </summary>
        private readonly Action serverAction;
        private readonly Action bandwidthLow = OnBandwidthLow;
        /// <summary>
        /// Null while stopped; created in Start and disposed in Stop.
        /// </summary>
        private Timer pollTimer;

        public GLiveStreamer(ICameraSettings cameraSettings, ICameraUsersCombiner cameraUsersCombiner, IBusyIndicatorProducer busyIndicatorProducer)
            : this((ICameraLaunchingSettings)cameraSettings, cameraUsersCombiner, busyIndicatorProducer)
        {
        }

        internal GLiveStreamer(ICameraLaunchingSettings cameraLaunchingSettings, ICameraUsersCombiner cameraUsersCombiner, IBusyIndicatorProducer busyIndicatorProducer)
        {
            this.cameraLaunchingSettings = cameraLaunchingSettings;
            this.cameraUsersCombiner = cameraUsersCombiner;
            if (cameraUsersCombiner != null)
            {
                // The streamer outlives a launch: a users change reaches the server without a restart.
                cameraUsersCombiner.UsersChanged += (sender, args) => SetRtspUsers();
            }

            serverAction = PollConnectedClients;
            // Static initialization runs first: the controller types below depend on what it
            // found, and an exception from it, such as CantLoadRtspServerException, stops
            // construction.
            Initialize();
            SupportedControllers = CreateControllerTypes(ServerInitializationResult);
            factory = new StreamingControllerFactory(cameraLaunchingSettings, this, busyIndicatorProducer, SupportedControllers);
        }

        private event EventHandler<IncomingLiveConnectionsChangedEventArgs> IncomingLiveConnectionsChanged;

        /// <summary>
        /// Explicit implementation forwarding to the private event, so subscribers reach it only
        /// through IRtspInformationProvider.
        /// </summary>
        event EventHandler<IncomingLiveConnectionsChangedEventArgs> IRtspInformationProvider.IncomingLiveConnectionsChanged
        {
            add { IncomingLiveConnectionsChanged += value; }
            remove { IncomingLiveConnectionsChanged -= value; }
        }

        /// <summary>
        /// What the native server found when it was initialized: Media Foundation encoders,
        /// the Windows 10 capture API and Media Foundation cameras. Empty until then.
        /// </summary>
        public static ServerInitializationResultManaged ServerInitializationResult
        {
            // A fresh empty result on each call while uninitialized, so callers never get null,
            // but changes made to it are not kept.
            get { return serverInitializationResult ?? new ServerInitializationResultManaged(); }
        }

        public bool IsStarted { get; private set; }

        public int RtspPort { get; private set; }

        public bool IsDynamicRtspPortUsed { get; private set; }

        public string IpAddress
        {
            // Null when the settings are launching settings only and not ICameraSettings.
            get { return (cameraLaunchingSettings as ICameraSettings)?.LaunchIpAddress; }
        }

        public RtpAggregationMode AggregationMode
        {
            get { return cameraLaunchingSettings.RtpAggregationMode; }
        }

        public IStreamingControllerType[] SupportedControllers { get; }

        /// <summary>
        /// The controller types a stored source may keep: those this machine supports.
        /// </summary>
        public IStreamingControllerType[] AssignableControllerTypes
        {
            // The same array instance as SupportedControllers.
            get { return SupportedControllers; }
        }

        ConnectedCient[] IRtspInformationProvider.IncomingLiveConnections
        {
            get { return tracker.Current.Clients; }
        }

        LiveConnectionsSample IRtspInformationProvider.IncomingLiveConnectionsSample
        {
            get { return tracker.Current; }
        }

        /// <summary>
        /// A running server on another port must be restarted to take the plan.
        /// </summary>
        public bool IsRestartRequired(PortBindingPlan rtspPlan)
        {
            // For example, running on 554: a plan for 554 needs no restart, one for 8554 does; a
            // stopped server always needs one.
            return !IsStarted || RtspPort != rtspPlan.Port;
        }

        public void Start(PortBindingPlan rtspPlan)
        {
            lock (lockObject)
            {
                // A second Start is ignored even with another port; IsRestartRequired shows when
                // the caller must Stop first.
                if (IsStarted)
                {
                    return;
                }

                // The log callback and the users are handed over before the server starts, so both
                // are in place when it starts.
                GstRtspServerWrapper.SetLogCallback(logCallback);
                SetRtspUsers();
                GstRtspServerWrapper.StartServer(rtspPlan.Port, serverAction, bandwidthLow);
                // State is recorded only after StartServer returns, so a throwing start leaves
                // IsStarted false and the next Start tries again.
                RtspPort = rtspPlan.Port;
                IsDynamicRtspPortUsed = rtspPlan.IsDynamic;
                IsStarted = true;
                // A due time of zero polls at once; IsStarted is already true, so that first poll
                // is not skipped.
                pollTimer = new Timer(_ => PollConnectedClients(), null, TimeSpan.Zero, ClientsPollInterval);
                Log.Info("RTSP server started on port " + rtspPlan.Port + (rtspPlan.IsDynamic ? " (dynamic)" : string.Empty));
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (!IsStarted)
                {
                    return;
                }

                // The timer is disposed before the server stops, so it starts no new poll against
                // a stopped server.
                pollTimer?.Dispose();
                pollTimer = null;
                GstRtspServerWrapper.StopServerSafe();
                IsStarted = false;
                // Reset while still under the lock; the sample it leaves is what gets raised
                // below.
                tracker.Reset();
                Log.Info("RTSP server stopped");
            }

            // Raised outside the lock, so handlers never run while it is held and threads waiting
            // in Start or Stop are not held up by them.
            RaiseIncomingLiveConnectionsChanged(tracker.Current);
        }

        public IStreamingController CreateStreamingController(string cameraName, IStreamingConfiguration streamingConfiguration)
        {
            return factory.Create(cameraName, streamingConfiguration);
        }

        /// <summary>
        /// Of the supported types that take the source, highest ranking first, the selector's pick.
        /// </summary>
        public IStreamingControllerType GetDefaultControllerType(IMediaSource mediaSource)
        {
            // OrderByDescending is stable, so types of equal Ranking keep the order
            // CreateControllerTypes gives them.
            var compatible = SupportedControllers
                .Where(type => type.IsMediaSourceSupported(mediaSource))
                .OrderByDescending(type => type.Ranking)
                .ToList();
            return selector.GetDefaultControllerType(mediaSource, compatible);
        }

        /// <summary>
        /// The displays or windows behind the given controllers changed: the native server
        /// re-reads its displays and the started profiles of those controllers restart on them.
        /// On Add (a display plugged in, a window bound to a stopped source) every profile of
        /// those controllers starts, as a launch starts them.
        /// </summary>
        public void ReportConnectionChange(ChangeType changeType, IStreamingController[] liveControllers)
        {
            Log.Info("Connection change " + changeType + " for " + (liveControllers?.Length ?? 0) + " controller(s)");
            GstRtspServerWrapper.RefreshDisplaysSafe();
            // A null array only refreshes the displays.
            foreach (var controller in liveControllers ?? new IStreamingController[0])
            {
                // The list is fixed with ToList before Flush and the restarts run, so their
                // changes do not alter which profiles are restarted; on Add it holds every
                // profile.
                var profiles = controller.StreamingConfiguration.StreamingSessionConfiguration.Profiles.Where(profile => profile.IsStarted || changeType == ChangeType.Add).ToList();
                controller.Flush();
                foreach (var profile in profiles)
                {
                    // A failing profile is logged and the loop goes on with the next profile and
                    // controller.
                    try
                    {
                        controller.Stop(profile);
                        controller.Start(profile);
                    }
                    catch (Exception exception)
                    {
                        Log.Error("Restarting profile " + profile.Token + " failed", exception);
                    }
                }
            }
        }

        /// <summary>
        /// Distinct clients (address and port) reading any mount.
        /// </summary>
        public int GetViewersCount()
        {
            // Clients are counted by address and port: one client on two mounts counts once, two
            // ports from one address count twice, and a null list counts zero.
            return (tracker.Current.Clients ?? new ConnectedCient[0]).Select(client => client.IpAddress + ":" + client.Port).Distinct().Count();
        }

        /// <summary>
        /// What the native probe finds at the URL; nothing found gives no video and no audio.
        /// </summary>
        public UrlProbeInfo ProbeExternalUrl(string url)
        {
            var pointer = GstRtspServerWrapper.ProbeUrlSafe(url);
            // A zero pointer gives an empty UrlProbeInfo rather than an exception.
            if (pointer == IntPtr.Zero)
            {
                Log.Warn("Media probe returned nothing");
                return new UrlProbeInfo();
            }

            return ((MediaProbeInfo)Marshal.PtrToStructure(pointer, typeof(MediaProbeInfo))).MapUrlProbeInfo(Log);
        }

        /// <summary>
        /// Plays the source's test pipeline in a window (gst-launch-1.0) until it is closed.
        /// </summary>
        public void RunConnectionTest(IMediaSource mediaSource, Action onFinished, TestVideoRendererType rendererType)
        {
            // A source without a stored configuration gets a new one from its default controller
            // type.
            var configuration = mediaSource.StreamingConfiguration
                                ?? GetDefaultControllerType(mediaSource).CreateStreamingConfiguration(mediaSource, cameraLaunchingSettings);
            // The controller only supplies the pipeline text; it is disposed on both paths before
            // the test runs.
            var controller = CreateStreamingController("test", configuration);
            var testable = controller as IConnectionTestable;
            if (testable == null)
            {
                (controller as IDisposable)?.Dispose();
                throw new StreamerException("The controller " + configuration.ControllerType?.Name + " has no connection test");
            }

            // The marker becomes " ! decodebin" so an encoded capture is decoded for display: "...
            // rtph264depay<decoder-marker>" ends as "... rtph264depay ! decodebin", then gets " !
            // videoconvert ! autovideosink" with the default renderer.
            var pipeline = testable.GetTestPipeline().Replace(GPipelineUtils.DecoderInsertionMarker, " ! decodebin").TrimEnd();
            (controller as IDisposable)?.Dispose();
            // A pipeline that already ends with a sink is played as it is.
            if (!pipeline.EndsWith("sink", StringComparison.Ordinal))
            {
                pipeline += " ! videoconvert ! " + GetVideoSink(rendererType);
            }

            RunTestPipeline(pipeline, onFinished);
        }

        /// <summary>
        /// Plays a started profile's stream from this server in a window until it is closed.
        /// </summary>
        public void RunPreviewTest(IMediaProfile profile, Action onFinished, TestVideoRendererType rendererType)
        {
            // Needs a started profile with runtime info, otherwise StreamerException.
            if (!profile.IsStarted || profile.RuntimeInfo == null)
            {
                throw new StreamerException("Profile " + profile.Token + " is not streaming");
            }

            // The player connects to this server over the loopback address at RtspPort, with the
            // stream name appended as it is.
            var uri = "rtsp://127.0.0.1:" + RtspPort + profile.RuntimeInfo.StreamName;
            // playbin chooses depayloading and decoding itself; only the sink is set.
            RunTestPipeline("playbin uri=\"" + uri + "\" video-sink=\"" + GetVideoSink(rendererType) + "\"", onFinished);
        }

        public void Dispose()
        {
            // Disposing only stops the server; the static initialization stays for later
            // instances.
            Stop();
        }

        private static void Initialize()
        {
            lock (InitializationLock)
            {
                // Once per process: later calls return at once, after any call already holding the
                // lock has finished.
                if (serverInitializationResult != null)
                {
                    return;
                }

                IntPtr pointer;
                try
                {
                    pointer = GstRtspServerWrapper.InitializeServerSafe(true);
                }
                catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException || exception is BadImageFormatException)
                {
                    // Only load failures are wrapped; any other exception from the call passes
                    // through, and in both cases serverInitializationResult stays null.
                    throw new CantLoadRtspServerException("The RTSP server library could not be loaded", exception);
                }

                // A zero pointer becomes an empty result, so only the non-Media Foundation
                // controller types are offered.
                serverInitializationResult = ReadInitializationResult(pointer);
                Log.Info(string.Format("RTSP server initialized: MFT={0}, H264={1}, H265={2}, Win10 capture={3}, MF cameras={4}",
                    serverInitializationResult.IsMftAvailable, serverInitializationResult.HasH264, serverInitializationResult.HasH265,
                    serverInitializationResult.HasWin10CaptureApi, serverInitializationResult.Devices.Count));
            }
        }

        private static ServerInitializationResultManaged ReadInitializationResult(IntPtr pointer)
        {
            var managed = new ServerInitializationResultManaged();
            if (pointer == IntPtr.Zero)
            {
                return managed;
            }

            var native = (ServerInitializationResult)Marshal.PtrToStructure(pointer, typeof(ServerInitializationResult));
            // The native flags are integers where nonzero means true.
            managed.IsMftAvailable = native.hasHW != 0;
            managed.HasH264 = native.hasH264 != 0;
            managed.HasH265 = native.hasH265 != 0;
            managed.HasWin10CaptureApi = native.hasWin10CaptureApi != 0;
            var deviceSize = Marshal.SizeOf(typeof(MfCameraDevice));
            var modeSize = Marshal.SizeOf(typeof(MfVideoMode));
            // Device i is read i × SizeOf(MfCameraDevice) bytes after Devices, and modes likewise
            // after Modes; a zero pointer stops the loop whatever the count says, and a count of 0
            // or less reads nothing.
            for (var i = 0; i < native.DeviceCount && native.Devices != IntPtr.Zero; i++)
            {
                var device = (MfCameraDevice)Marshal.PtrToStructure(native.Devices + i * deviceSize, typeof(MfCameraDevice));
                var modes = new List<MfVideoModeManaged>();
                for (var j = 0; j < device.ModeCount && device.Modes != IntPtr.Zero; j++)
                {
                    var mode = (MfVideoMode)Marshal.PtrToStructure(device.Modes + j * modeSize, typeof(MfVideoMode));
                    modes.Add(new MfVideoModeManaged
                    {
                        Pin = (int)mode.Pin,
                        Index = (int)mode.Index,
                        Width = (int)mode.Width,
                        Height = (int)mode.Height,
                        FrameRate = (int)mode.FrameRate,
                        MediaType = mode.MediaType,
                    });
                }

                managed.Devices.Add(new MfCameraDeviceManaged
                {
                    Name = device.Name,
                    DevicePath = device.DevicePath,
                    DefaultMediaType = device.DefaultMediaType,
                    Modes = modes.ToArray(),
                });
            }

            return managed;
        }

        /// <summary>
        /// Every controller type; the Media Foundation ones only where the server found a Media
        /// Foundation H.264 encoder, the UWP capture only with the Windows 10 capture API.
        /// </summary>
        private static IStreamingControllerType[] CreateControllerTypes(ServerInitializationResultManaged initialization)
        {
            var types = new List<IStreamingControllerType>
            {
                new AutoScreenStreamingControllerType(),
                new GdiScreenStreamingControllerType(),
                new Dx9ScreenStreamingControllerType(),
                new KernelWebcamStreamingControllerType(),
                new DshowWebcamStreamingControllerType(),
                new GstMFVideoSrcWebcamStreamingControllerType(),
                new EmbededJpegStreamingControllerType(),
                new ExternalSourceStreamingControllerType(),
                new ExternalNativeJpegControllerType(),
                new ExternalNativeH264ControllerType(),
                new NoVideoControllerType(),
                new CombinedVideoSourceControllerType(),
            };
            // Any Media Foundation type needs both an MFT and H.264 support; the UWP one also
            // needs the capture API, so HasH265 alone adds nothing.
            if (initialization.IsMftAvailable && initialization.HasH264)
            {
                types.Add(new MfScreenFallbackStreamingControllerType());
                types.Add(new MfWebcamStreamingControllerType());
                types.Add(new MfEmbededH264StreamingControllerType());
                if (initialization.HasWin10CaptureApi)
                {
                    types.Add(new MfUwpStreamingControllerType());
                }
            }

            return types.ToArray();
        }

        private void SetRtspUsers()
        {
            // A null combiner sends an empty list; users that are null or lack a user name are
            // left out.
            var credentials = (cameraUsersCombiner?.Users ?? new CameraUser[0])
                .Where(user => user != null && !string.IsNullOrEmpty(user.Username))
                .Select(user => new RtspUserCredentials { UserName = user.Username, Password = user.Password })
                .ToArray();
            // Runs on every UsersChanged, whether the server is started or not.
            GstRtspServerWrapper.SetRtspUsers(credentials, credentials.Length);
        }

        private void PollConnectedClients()
        {
            // Both the timer and the native server callback land here; a stopped streamer skips
            // the poll.
            if (!IsStarted)
            {
                return;
            }

            // RecordPoll gets the reader and a UTC clock; a null result raises no event.
            var sample = tracker.RecordPoll(ReadConnectedClients, () => DateTime.UtcNow);
            if (sample != null)
            {
                RaiseIncomingLiveConnectionsChanged(sample);
            }
        }

        private static ConnectedCient[] ReadConnectedClients()
        {
            IntPtr pointer;
            int length;
            GstRtspServerWrapper.GetConnectedClients(out pointer, out length);
            var size = Marshal.SizeOf(typeof(ConnectedCient));
            // A negative length counts as zero; client i is read at pointer + i ×
            // SizeOf(ConnectedCient).
            var clients = new ConnectedCient[Math.Max(0, length)];
            for (var i = 0; i < clients.Length; i++)
            {
                clients[i] = (ConnectedCient)Marshal.PtrToStructure(pointer + i * size, typeof(ConnectedCient));
            }

            return clients;
        }

        private void RaiseIncomingLiveConnectionsChanged(LiveConnectionsSample sample)
        {
            IncomingLiveConnectionsChanged?.Invoke(this, new IncomingLiveConnectionsChangedEventArgs(sample));
        }

        private static string GetVideoSink(TestVideoRendererType rendererType)
        {
            switch (rendererType)
            {
                case TestVideoRendererType.D3D11: return "d3d11videosink";
                case TestVideoRendererType.D3D: return "d3dvideosink";
                case TestVideoRendererType.OpenGl: return "glimagesink";
                // Any other renderer, the default included, leaves the choice to autovideosink.
                default: return "autovideosink";
            }
        }

        private static void RunTestPipeline(string pipeline, Action onFinished)
        {
            Log.Info("Test pipeline: " + pipeline);
            // Runs without a shell or console window; the video sink opens its own window. An
            // exception from Process.Start, such as for a missing gst-launch-1.0, reaches the
            // caller.
            var process = Process.Start(new ProcessStartInfo("gst-launch-1.0", pipeline)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // Waiting happens on a pool thread so the caller returns at once; onFinished runs on
            // that thread after the process exits, or at once when no process was returned.
            Task.Run(() =>
            {
                process?.WaitForExit();
                onFinished?.Invoke();
            });
        }

        private static void OnNativeLog(byte level, string text)
        {
            // Level 1 logs as error, 2 as warning, 3 and 4 as info, and 0 or anything above 4 as
            // debug.
            switch (level)
            {
                case 1: Log.Error(text); break;
                case 2: Log.Warn(text); break;
                case 3:
                case 4: Log.Info(text); break;
                default: Log.Debug(text); break;
            }
        }

        /// <summary>
        /// Only logs; no stream setting changes.
        /// </summary>
        private static void OnBandwidthLow()
        {
            Log.Warn("RTSP server reports low bandwidth to a client");
        }
    }
}
