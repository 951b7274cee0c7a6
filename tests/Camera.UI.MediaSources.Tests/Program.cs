/*
 * Test doubles that let the media-sources combiner run without the program's real container.
 * `TestSettings` keeps two settable members, the instance mode and the read-only flag, and returns
 * fixed values for every other setting. `TestFactory` is a type-keyed dictionary that holds only
 * the settings and the internal sources provider given to its constructor. `Resolve` looks up
 * `typeof(T)` and ignores its positional parameters. A request for any other type gets
 * `default(T)`, so a reference type such as the streamer resolves to null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.Common.PortForwarding;

namespace Camera.UI.MediaSources.Tests
{
    /// <summary>
    /// The settings the combiner reads: the instance mode; every other setting at its default.
    /// </summary>
    internal sealed class TestSettings : ICameraSettings
    {
        /// <summary>
        /// These two are the only writable members; a test sets them per case while every other
        /// member below stays fixed.
        /// </summary>
        public CameraInstanceMode CameraInstanceMode { get; set; }
        public bool MediaSourcesReadOnly { get; set; }

        public string CameraName => "cam";
        public bool LimitOnvifTokenLength => false;
        public bool AllowUsersChangeInOnvif => false;
        public bool IsCompatibilityMode => false;
        public bool IsBuggyVmsTricks => false;
        public bool AllowMfSoftwareEncoder => false;
        public bool DisableUwpCaptureBorders => false;
        public bool UseOpenh264enc => false;
        public RtpAggregationMode RtpAggregationMode => RtpAggregationMode.None;
        public VideoTimestampStrategy VideoTimestampStrategy => VideoTimestampStrategy.StampWhenArrive;
        public bool IsExternalAccessEnabled => false;
        public bool IsUpnpEnabled => false;
        public string RouterIpAddress => null;
        public bool IsAutoExternalIpAddress => false;
        public string ExternalIpAddress => null;
        /// <summary>
        /// A new empty list is built on every read, so anything a caller adds to it is lost on the
        /// next read.
        /// </summary>
        public IList<IPortMap> Mappings => new List<IPortMap>();
        public CameraLaunchMode LaunchMode => default(CameraLaunchMode);
        /// <summary>
        /// Both ports are dynamic here, so the static port values and the dynamic range bounds
        /// below are all zero.
        /// </summary>
        public bool UseDynamicRtspPort => true;
        public int StaticRtspPort => 0;
        public bool UseDynamicOnvifPort => true;
        public int StaticOnvifPort => 0;
        public int DynamicRTSPPortStart => 0;
        public int DynamicRTSPPortFinish => 0;
        public int FirstPort => 0;
        /// <summary>
        /// Caps the number of sources at 16.
        /// </summary>
        public int MaxMediaSources => 16;
        public string LaunchIpAddress => "127.0.0.1";
        public bool RequireMediaApproval => false;
        public bool IsBrowserApiEnabled => false;
        public bool IsRemoteServiceInstalled => false;
        public bool IsCtrlAltDEnabled => false;
        public bool PreventPcGoingIdle => false;
        public bool IsTestingMode => false;
        public bool IsUserInManualControll() => false;
        public LicenseImportOption LicenseImportOption => default(LicenseImportOption);
        public string LocalSubscriptionServerAddress => null;
        public bool IsLocalSubscriptionServer => false;
        public string SubscriptionSerial => null;
        public string SubscriptionSecretKeyHash => null;
    }

    /// <summary>
    /// The container as the combiner uses it: the settings and the PC's own sources; no streamer.
    /// </summary>
    internal sealed class TestFactory : IFactory
    {
        /// <summary>
        /// The key is the exact interface type, so resolving a concrete class that implements one
        /// of these interfaces still finds nothing.
        /// </summary>
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Only these two services are registered; the factory has no other way to add entries.
        /// </summary>
        public TestFactory(ICameraSettings settings, IInternalMediaSourcesProvider provider)
        {
            services[typeof(ICameraSettings)] = settings;
            services[typeof(IInternalMediaSourcesProvider)] = provider;
        }

        /// <summary>
        /// The positional parameters are ignored: every call for the same type returns the same
        /// registered object.
        /// </summary>
        public T Resolve<T>(params KeyValuePair<int, object>[] parameters)
        {
            object service;
            // An unregistered type returns `default(T)`: null for references, zero or false for
            // value types.
            return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}
