/*
 * Hosts one camera's ONVIF endpoints with WCF. Start opens, in this order, a single
 * DeviceAndMediaServiceCombined instance at both the device and media addresses, an EventService
 * at the event address, and the same combined instance again as a REST snapshot server. Every SOAP
 * endpoint gets the WS-Security digest behaviour; the snapshot endpoint does not. If Start fails
 * at any step, it runs Stop, so hosts already opened are closed before the exception goes up.
 * Stop, which Dispose also calls, stops event subscribers and then closes the hosts in reverse
 * order.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Camera.Common;
using Camera.OnvifProtocol.Communication;
using Camera.OnvifProtocol.Communication.Events;
using log4net;

namespace Camera.OnvifProtocol
{
    /// <summary>
    /// Opens one camera's ONVIF servers on its address and port: Device and Media (one combined
    /// service answering at both addresses), Events, and the HTTP snapshot. The addresses are known
    /// from construction on, before Start.
    /// </summary>
    internal abstract class OnvifServicesLauncherBase : DisposableBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(OnvifServicesLauncherBase));

        /// <summary>
        /// Path of the snapshot server; the image itself is GetSnapshot below it.
        /// </summary>
        internal const string SnapshotPath = "onvif/snapshot";

        private readonly ICameraUsersCombiner usersCombiner;
        private ServiceHost deviceAndMediaHost;
        private ServiceHost eventHost;
        private WebServiceHost snapshotHost;
        private EventService eventService;

        protected OnvifServicesLauncherBase(CameraInformation info, ICameraUsersCombiner usersCombiner)
        {
            this.usersCombiner = usersCombiner;
            // The root ends with a slash, so each path is appended without one.
            var root = string.Format("http://{0}:{1}/", info.IpAddress, info.Port);
            DeviceUri = root + "onvif/device_service";
            MediaUri = root + "onvif/media_service";
            EventUri = root + "onvif/event_service";
            SnapshotUri = root + SnapshotPath;
        }

        public string DeviceUri { get; }

        public string MediaUri { get; }

        public string EventUri { get; }

        public string SnapshotUri { get; }

        public abstract bool IsCompatibilityEnabled { get; }

        public void Start(CameraSession session)
        {
            try
            {
                var deviceAndMediaService = new DeviceAndMediaServiceCombined(session);

                // The host is given an instance rather than a type, so WCF routes every call to
                // this one object; both endpoints and the snapshot host share its state.
                deviceAndMediaHost = new ServiceHost(deviceAndMediaService);
                // Both addresses serve the same contract, each with its own binding built for that
                // address.
                AddSoapEndpoint(deviceAndMediaHost, typeof(IDeviceAndMediaServiceCombined), session.CreateSoap12EncodingBinding(DeviceUri), DeviceUri);
                AddSoapEndpoint(deviceAndMediaHost, typeof(IDeviceAndMediaServiceCombined), session.CreateSoap12EncodingBinding(MediaUri), MediaUri);
                deviceAndMediaHost.Open();

                // Kept in a field so that Stop can stop its subscribers.
                eventService = new EventService(session);
                eventHost = new ServiceHost(eventService);
                AddSoapEndpoint(eventHost, typeof(IEventService), session.CreateSoap12WsAddressing10EncodingBinding(EventUri), EventUri);
                eventHost.Open();

                // The base address is SnapshotUri and the relative address is empty, so the WebGet
                // operation answers at SnapshotUri/GetSnapshot.
                snapshotHost = new WebServiceHost(deviceAndMediaService, new Uri(SnapshotUri));
                snapshotHost.AddServiceEndpoint(typeof(ISnapshotService), new WebHttpBinding(), "");
                snapshotHost.Open();
            }
            catch
            {
                // Closes whatever was opened so far; Close skips the hosts that are still null.
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            // Subscribers are stopped before any host closes; clearing the field makes a second
            // Stop skip this step.
            if (eventService != null)
            {
                eventService.StopAllSubscribers();
                eventService = null;
            }

            // Reverse order of opening; each call nulls its field, so Stop can run more than once.
            Close(ref snapshotHost);
            Close(ref eventHost);
            Close(ref deviceAndMediaHost);
        }

        protected override void Dispose(bool disposing)
        {
            // Only an explicit Dispose stops the servers; the finalizer path does nothing.
            if (disposing)
                Stop();
        }

        private void AddSoapEndpoint(ServiceHost host, Type contract, System.ServiceModel.Channels.Binding binding, string address)
        {
            var endpoint = host.AddServiceEndpoint(contract, binding, address);
            // Each SOAP endpoint gets its own behaviour instance, sharing usersCombiner.
            endpoint.Behaviors.Add(new WsSecurityDigestEndpointBehavior(usersCombiner));
        }

        private static void Close<T>(ref T host) where T : ServiceHost
        {
            if (host == null)
                return;
            try
            {
                // An opened host gets a graceful close of up to one second; a host in any other
                // state, such as faulted, is aborted.
                if (host.State == CommunicationState.Opened)
                    host.Close(TimeSpan.FromSeconds(1));
                else
                    host.Abort();
            }
            catch (Exception ex)
            {
                // A failed or timed-out close is logged, and the host is aborted instead.
                Log.Warn("Closing " + host.Description.ServiceType.Name + " failed", ex);
                host.Abort();
            }

            // Clears the caller's field through the ref parameter, even after a failed close.
            host = null;
        }
    }

    /// <summary>
    /// The servers as ONVIF describes them.
    /// </summary>
    internal class OnvifServicesNormalLauncher : OnvifServicesLauncherBase
    {
        public OnvifServicesNormalLauncher(CameraInformation info, ICameraUsersCombiner usersCombiner) : base(info, usersCombiner)
        {
        }

        public override bool IsCompatibilityEnabled => false;
    }

    /// <summary>
    /// The servers with the relaxed answers some recorders need (see the IsCompatibilityEnabled
    /// branches of the services).
    /// </summary>
    internal class OnvifServicesCompatibilityLauncher : OnvifServicesLauncherBase
    {
        public OnvifServicesCompatibilityLauncher(CameraInformation info, ICameraUsersCombiner usersCombiner) : base(info, usersCombiner)
        {
        }

        public override bool IsCompatibilityEnabled => true;
    }
}
