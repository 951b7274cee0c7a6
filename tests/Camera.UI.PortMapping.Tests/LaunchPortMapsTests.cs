/*
 * Checks the two static port-map lookups of `CameraLauncherViewModel`. `GetOnvifPortMaps` pairs
 * each launched camera with the mapping whose local port equals its ONVIF port and leaves out
 * cameras with no such mapping. `GetRtspPortMap` picks the mapping for the shared RTSP port.
 * `LaunchedCamera` is a minimal started camera whose only state is its `CameraInformation`.
 */
using System.Collections.Generic;
using Camera.Common;
using Camera.Common.PortForwarding;
using Camera.UI.PortForwarding;
using Camera.UI.ViewModel;
using Xunit;

namespace Camera.UI.PortMapping.Tests
{
    public class LaunchPortMapsTests
    {
        [Fact]
        public void LaunchedCamerasGetTheMapsOfTheirOnvifPortAndTheRtspPort()
        {
            // The first camera's ONVIF port 8080 has a mapping; the second's 8081 has none.
            var first = new LaunchedCamera(8080);
            var second = new LaunchedCamera(8081);
            var onvifMap = new PortMap { LocalPort = 8080, RemotePort = 18080, MapType = PortMapType.Tcp };
            var rtspMap = new PortMap { LocalPort = 8554, RemotePort = 18554, MapType = PortMapType.Tcp };
            // The RTSP map comes first and an unrelated 9000 map is added, so a lookup that relied
            // on list order or took any entry would fail.
            var mappings = new[] { rtspMap, onvifMap, new PortMap { LocalPort = 9000, RemotePort = 9000 } };

            var onvifMaps = CameraLauncherViewModel.GetOnvifPortMaps(new ICamera[] { first, second }, mappings);

            // `Assert.Single` also proves the first camera appears exactly once, and `Assert.Same`
            // proves the lookup returns the original mapping object.
            Assert.Same(onvifMap, Assert.Single(onvifMaps, item => item.Key == first).Value);
            // A camera with no matching mapping is left out rather than paired with null.
            Assert.False(onvifMaps.ContainsKey(second));
            Assert.Same(rtspMap, CameraLauncherViewModel.GetRtspPortMap(8554, mappings));
        }

        private class LaunchedCamera : ICamera
        {
            public LaunchedCamera(int onvifPort)
            {
                // The ONVIF port varies per instance, and both cameras share RTSP port 8554; the
                // last argument is 24.
                Info = new CameraInformation("camera", null, null, null, null, null, "127.0.0.1", onvifPort, 8554,
                    null, null, null, null, null, 24);
            }

            public CameraInformation Info { get; }

            public bool IsStarted => true;

            /// <summary>
            /// A new empty list on each read; the lookups under test do not use the controllers.
            /// </summary>
            public IList<IStreamingController> MediaControllers => new List<IStreamingController>();

            public void Start()
            {
            }

            public void Stop()
            {
            }
        }
    }
}
