/*
 * Launches ONVIF cameras from the combined media sources and tracks whether a launch is active.
 * Launch first picks the eligible sources, then works out how many ONVIF endpoints the launch mode
 * needs. It asks the port reservation service for one RTSP port and the ONVIF ports, restarts the
 * streamer when the plan calls for it, builds and starts OnvifCamera instances, and confirms the
 * reservation. Launch, DisposeLaunchedCameras and Dispose share the cameras list and the
 * IsLaunched flag, and Launch throws while the flag is set. On a failure, Launch disposes the
 * cameras and, in some cases, stops the streamer before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Camera.Common;
using log4net;

namespace Camera.OnvifProtocol
{
    public class OnvifCameraLauncher : DisposableBase, ICameraLauncher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (OnvifCameraLauncher));
        private readonly IMediaSourcesCombiner mediaSourcesCombiner;
        private readonly ICameraUsersCombiner cameraUsersCombiner;
        private readonly ICameraEventsProducer cameraEventsProducer;
        private readonly ICameraSettings settings;
        private readonly ILiveStreamer streamer;
        private readonly IPortReservationService portReservationService;

        /// <summary>
        /// Null before a launch and after disposal; Launch assigns a new list at its start.
        /// </summary>
        private List<ICamera> cameras;
        private bool isLaunched;

        public OnvifCameraLauncher(ICameraSettings settings, ILiveStreamer streamer, IMediaSourcesCombiner mediaSourcesCombiner, ICameraUsersCombiner cameraUsersCombiner, ICameraEventsProducer cameraEventsProducer, IPortReservationService portReservationService)
        {
            this.settings = settings;
            this.streamer = streamer;
            this.mediaSourcesCombiner = mediaSourcesCombiner;
            this.cameraUsersCombiner = cameraUsersCombiner;
            this.cameraEventsProducer = cameraEventsProducer;
            this.portReservationService = portReservationService;
        }

        /// <summary>
        /// Keeps eligible sources in their input order and takes at most MaxMediaSources of them,
        /// so five eligible sources with MaxMediaSources 3 give the first three. A zero or negative
        /// limit gives an empty array.
        /// </summary>
        internal static IMediaSource[] SelectLaunchSources(IEnumerable<IMediaSource> mediaSources, ICameraSettings settings)
        {
            return mediaSources
                .Where(item => ProtocolIdentityHelpers.IsLaunchEligibleForCurrentSettings(item, settings))
                .Take(settings.MaxMediaSources)
                .ToArray();
        }

        public event EventHandler IsLaunchedChanged;

        public bool IsLaunched
        {
            get { return isLaunched; }
            // Raises IsLaunchedChanged only on an actual change, so repeated
            // DisposeLaunchedCameras calls fire no further events.
            private set
            {
                if (isLaunched == value)
                    return;

                isLaunched = value;
                OnIsLaunchedChanged();
            }
        }

        /// <summary>
        /// Each camera is disposed in its own try, so an exception from one is logged and the rest
        /// are still disposed. With no launch, cameras is null and only the flag is reset.
        /// </summary>
        public void DisposeLaunchedCameras()
        {
            if (cameras != null)
            {
                cameras.ForEach(camera =>
                {
                    try
                    {
                        ((OnvifCamera)camera).Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("An error occured while disposing cameras", ex);
                    }
                });
            }
            cameras = null;
            IsLaunched = false;
        }

        public IList<ICamera> Launch(string baseCameraName, Stream snapshotStream, bool isRetry = false)
        {
            CameraLaunchMode launchMode;
            Camera.Common.CameraInstanceMode instanceMode;
            int onvifCameraCount;
            LaunchPortPlan plan;
            OwnerKey owner;
            string launchIpAddress;

            // A second Launch needs DisposeLaunchedCameras or Dispose first to clear the flag.
            if (IsLaunched)
                throw new InvalidOperationException("Camera already launched");

            try
            {
                launchMode = settings.LaunchMode;
                instanceMode = settings.CameraInstanceMode;
                // The list exists before anything can fail, so the catch blocks' teardown disposes
                // any cameras already created.
                cameras = new List<ICamera>();

                var mediaSources = SelectLaunchSources(mediaSourcesCombiner.MediaSources, settings);
                // Only sources whose video source is a ScreenVideoSource of type Screen get a log
                // line; the rest map to null and are filtered out.
                var mediaDescriptions = mediaSources.Select(item =>
                {
                    var screen = item.VideoSource as ScreenVideoSource;
                    return screen == null || screen.DeviceType != VideoDeviceType.Screen
                        ? null
                        : item.Name + " | GDI=" + screen.GdiName + " | device=" +
                          (string.IsNullOrEmpty(screen.DevicePath) ? "<none>" : screen.DevicePath);
                }).Where(item => item != null).ToArray();

                if (mediaDescriptions.Length != 0)
                    Log.Info("Effective launch selection: " + string.Join(" || ", mediaDescriptions));

                // MultipleChannels puts every source on one camera and needs one ONVIF port, or
                // none with no sources. MultipleCameras needs one port per source, so three
                // sources need 1 and 3 ports respectively.
                onvifCameraCount = launchMode == CameraLaunchMode.MultipleChannels
                    ? (mediaSources.Any() ? 1 : 0)
                    : mediaSources.Length;
                owner = PortReservationService.ResolveOwnerKey(instanceMode);

                // The current RTSP port is passed only while the streamer runs and is null
                // otherwise.
                int? currentStreamerRtspPort = streamer.IsStarted ? (int?)streamer.RtspPort : null;
                // The ONVIF window spans max(20, MaxMediaSources + 1) ports starting at FirstPort,
                // so MaxMediaSources 30 gives 31 ports and 5 gives 20.
                plan = portReservationService.ReserveForLaunch(new PortReservationRequest
                {
                    Owner = owner,
                    Mode = instanceMode,
                    LaunchMode = launchMode,
                    UseDynamicRtsp = settings.UseDynamicRtspPort,
                    StaticRtspPort = settings.StaticRtspPort,
                    UseDynamicOnvif = settings.UseDynamicOnvifPort,
                    StaticOnvifPort = settings.StaticOnvifPort,
                    OnvifCameraCount = onvifCameraCount,
                    RtspWindow = new RtspWindow
                    {
                        Start = settings.DynamicRTSPPortStart,
                        FinishExclusive = settings.DynamicRTSPPortFinish
                    },
                    OnvifWindow = new OnvifWindow
                    {
                        FirstPort = settings.FirstPort,
                        Count = Math.Max(20, settings.MaxMediaSources + 1)
                    },
                    CurrentStreamerRtspPort = currentStreamerRtspPort
                });

                Log.Info(string.Format("Port reservation launch plan | mode: {0} | launchMode: {1}", instanceMode, launchMode) +
                         string.Format(" | rtsp: {0} (dynamic={1})", plan.Rtsp.Port, plan.Rtsp.IsDynamic) +
                         " | onvifBase: " +
                         string.Join(",", plan.OnvifPorts.Select(p => p.Port.ToString() + (p.IsDynamic ? "*" : ""))));

                // Runs before any camera is built, because each camera receives streamer.RtspPort
                // as it stands after this call.
                PrepareStreamer(plan.Rtsp);

                launchIpAddress = settings.LaunchIpAddress;

                if (launchMode == CameraLaunchMode.MultipleChannels)
                {
                    if (mediaSources.Any())
                    {
                        // The single camera takes the first planned ONVIF port and all selected
                        // sources.
                        cameras.Add(new OnvifCamera(launchIpAddress,
                            plan.OnvifPorts[0].Port,
                            streamer.RtspPort,
                            baseCameraName,
                            streamer,
                            mediaSources,
                            cameraUsersCombiner,
                            true,
                            snapshotStream,
                            settings,
                            cameraEventsProducer,
                            settings));
                    }
                }
                else if (launchMode == CameraLaunchMode.MultipleCameras)
                {
                    // cameraIndex chooses each camera's ONVIF port from the plan in order, and
                    // only the first camera gets true for that argument. The name is the base
                    // name, a dash, then the source's identity name trimmed and cut to 20
                    // characters.
                    var cameraIndex = 0;
                    mediaSources.ToList().ForEach(mediaSource =>
                    {
                        cameras.Add(new OnvifCamera(launchIpAddress,
                            plan.OnvifPorts[cameraIndex].Port,
                            streamer.RtspPort,
                            baseCameraName + "-" +
                            OnvifCameraLauncher.TruncateString(
                                Camera.Common.Extensions.TrimExtraSymbols(
                                    ProtocolIdentityHelpers.GetProtocolIdentityName(mediaSource))),
                            streamer,
                            new[] { mediaSource },
                            cameraUsersCombiner,
                            cameraIndex == 0,
                            snapshotStream,
                            settings,
                            cameraEventsProducer,
                            this.settings));
                        cameraIndex = cameraIndex + 1;
                    });
                }
                else
                {
                    // Any other launch mode falls into the general catch below, which tears down
                    // the cameras and the streamer.
                    throw new NotImplementedException();
                }

                // Ordering by the boolean descending starts cameras with a hardware-accelerated
                // controller first.
                cameras
                    .OrderByDescending(item => item.MediaControllers.Any(controller =>
                        controller.StreamingConfiguration.ControllerType.IsHwAccelerated))
                    .ToList()
                    .ForEach(camera => ((OnvifCamera)camera).Start());

                // Confirmation happens only after every camera has started.
                ConfirmLaunchOrThrow(owner, plan);
            }
            catch (Exception ex) when (ex is CommunicationException || ex is PortReservationException)
            {
                // On a first attempt only the cameras are disposed and the streamer keeps running.
                // On a retry the streamer is stopped too. The exception is rethrown either way.
                if (!isRetry)
                {
                    Log.Warn("Port reservation confirmation failed, tearing down");
                    DisposeLaunchedCameras();
                }
                else
                {
                    Log.Error("Port reservation confirmation failed, but required protocol listeners were not confirmed");
                    TearDownStreamerAndCameras();
                }

                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including NotImplementedException for an unknown mode,
                // disposes the cameras and stops the streamer.
                Log.Error("An error occured during cameras initialization", ex);
                TearDownStreamerAndCameras();
                throw;
            }

            // The flag is set only after a full launch and confirmation, and the caller gets the
            // same list the launcher later disposes.
            IsLaunched = true;
            return cameras;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the managed path disposes the cameras.
            if (disposing)
                DisposeLaunchedCameras();
        }

        protected virtual void OnIsLaunchedChanged()
        {
            // Copying the delegate first means a handler removed after the null check cannot cause
            // a null invocation.
            var eventHandler = IsLaunchedChanged;
            if (eventHandler != null)
                eventHandler(this, EventArgs.Empty);
        }

        private static string TruncateString(string value)
        {
            // Returns at most the first 20 characters; null and empty values come back unchanged.
            return string.IsNullOrEmpty(value) || value.Length <= 20 ? value : value.Substring(0, 20);
        }

        private void PrepareStreamer(PortBindingPlan rtspPlan)
        {
            // The streamer itself decides from the plan whether its current binding must change;
            // if not, it keeps running.
            if (streamer.IsRestartRequired(rtspPlan))
            {
                streamer.Stop();
                streamer.Start(rtspPlan);
            }
        }

        /// <summary>
        /// A failed confirmation is fatal only when the plan reports an unconfirmed binding.
        /// Otherwise the launch continues with a logged warning.
        /// </summary>
        private void ConfirmLaunchOrThrow(OwnerKey owner, LaunchPortPlan plan)
        {
            if (TryConfirmHard(owner, plan))
                return;

            if (plan.HasUnconfirmedBinding)
                throw new PortReservationException("Required RTSP listener could not be confirmed");

            Log.Warn("Port reservation confirmation failed for ONVIF bindings. Continuing with unconfirmed ONVIF reservations.");
        }

        private void TearDownStreamerAndCameras()
        {
            DisposeLaunchedCameras();

            try
            {
                streamer.Stop();
            }
            catch (Exception ex)
            {
                Log.Warn("An error occured while stopping streamer after launch failure", ex);
            }
        }

        /// <summary>
        /// Makes up to three attempts, and only an exception leads to another try. A false result
        /// is returned at once without retrying, and three exceptions in a row give false.
        /// </summary>
        private bool TryConfirmHard(OwnerKey owner, LaunchPortPlan plan)
        {
            const int max = 3;
            for (var attempt = 1; attempt <= max; attempt++)
            {
                try
                {
                    return portReservationService.ConfirmLaunchSuccess(owner, plan);
                }
                catch (Exception ex)
                {
                    Log.Warn("Single-node launch confirmation failed on attempt " + attempt, ex);
                }
            }

            return false;
        }
    }
}
