using System;
using System.IO;
using System.Linq;
using Camera.Common;
using Camera.Common.PortForwarding;
using Camera.UI.PortForwarding;
using Open.Nat;
using Xunit;

namespace Camera.UI.PortMapping.Tests
{
    public class PortForwardingTests
    {
        [Fact]
        public void SavedSettingsAreReadBackWithTheirMappings()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            var settings = new PortForwardingSettings
            {
                IsExternalAccessEnabled = true,
                Mappings = new IPortMap[]
                {
                    new PortMap { LocalPort = 8080, RemotePort = 18080, MapType = PortMapType.Tcp },
                    new PortMap { LocalPort = 8554, RemotePort = 8554, MapType = PortMapType.Udp }
                }
            };

            try
            {
                // Saved and read as the program's settings files are, without naming PortMap.
                settings.SaveToFile(path);
                var readBack = path.LoadFromFile<PortForwardingSettings>();

                Assert.True(readBack.IsExternalAccessEnabled);
                Assert.Equal(new[] { "8080>18080 Tcp", "8554>8554 Udp" },
                    readBack.Mappings.Cast<PortMap>().Select(item => item.LocalPort + ">" + item.RemotePort + " " + item.MapType));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The router side of the screen's rescan (the view model itself needs the theme, which is
        /// WPF-bound): with no router the scan fails to its caller and leaves no device chosen.
        /// </summary>
        [Fact]
        public void RescanWithoutRouterFailsAndLeavesNoDevice()
        {
            using (var manager = new UpnpManager("test"))
            {
                Assert.ThrowsAsync<NatDeviceNotFoundException>(() => manager.RefreshUpNpDevicesAsync(null)).Wait();

                Assert.Null(manager.UpNpDevices);
                Assert.Null(manager.CurrentUpNpDevice);
            }
        }
    }
}
