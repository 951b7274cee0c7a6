/*
 * Discovers UPnP routers with Open.Nat, keeps them in a list with IPv4 devices first, selects a
 * current device, and adds or removes port mappings on it for a set of PortMap entries. Every rule
 * name carries a suffix, so a later cleanup can find the rules by their description. Refreshing
 * the list, switching devices and disposing all run rule removal before the device changes or the
 * object goes away. Changes to the device list and to the current device raise PropertyChanged for
 * bound views.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Camera.Common;
using Camera.UI.Annotations;
using log4net;
using Open.Nat;

namespace Camera.UI.PortForwarding
{
    /// <summary>
    /// manages UPNP routing
    /// </summary>
    class UpnpManager : DisposableBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Goes into every rule name, and the cleanup of missed rules matches on it with Contains.
        /// </summary>
        private readonly string ruleSufix;
        private readonly ILog log = LogManager.GetLogger(typeof (UpnpManager));
        private NatDevice currentUpNpDevice;
        private NatDevice[] upNpDevices;
        /// <summary>
        /// Keeps the most recent background release task, so Dispose can wait for it if it is still
        /// running.
        /// </summary>
        private Task removeRulesTask;

        public UpnpManager(string ruleSufix)
        {
            this.ruleSufix = ruleSufix;
        }

        /// <summary>
        /// list of all found UPNP devices
        /// </summary>
        public NatDevice[] UpNpDevices
        {
            get { return upNpDevices; }
            private set
            {
                // Equals on arrays compares references, so a new array with the same devices still
                // raises a notification.
                if (Equals(value, upNpDevices)) return;
                upNpDevices = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// current UPNP device
        /// </summary>
        public NatDevice CurrentUpNpDevice
        {
            get { return currentUpNpDevice; }
            private set
            {
                if (Equals(value, currentUpNpDevice)) return;
                currentUpNpDevice = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// current external IP of UPNP device
        /// </summary>
        public async Task<string> GetExternalIpAsync()
        {
            // Returns null when no device is selected or when the device reports no address.
            return this.CurrentUpNpDevice != null
                ? (await this.CurrentUpNpDevice.GetExternalIPAsync())?.ToString()
                : null;
        }

        /// <summary>
        /// refresh list of UPNP devices
        /// </summary>
        public async Task RefreshUpNpDevicesAsync(string savedRouterIp, int timeoutMs = 7000)
        {
            // Rules must be removed before the device is cleared, because RemoveUpnpRulesAsync
            // does nothing once CurrentUpNpDevice is null.
            if (this.CurrentUpNpDevice != null)
            {
                await this.RemoveUpnpRulesAsync();
                this.CurrentUpNpDevice = null;
            }

            UpNpDevices = null;
            var discoverer = new NatDiscoverer();
            // Discovery is cancelled after timeoutMs, which is 7000 ms by default.
            var cts = new CancellationTokenSource(timeoutMs);
            IEnumerable<NatDevice> devices = await discoverer.DiscoverDevicesAsync(cts);

            // Sorting by descending on a bool key puts true first, and OrderBy is stable. For
            // example, [IPv6 A, IPv4 B, IPv4 C] becomes [B, C, A].
            UpNpDevices =
                devices
                .OrderByDescending(item => item.DeviceAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .ToArray();//IPv4 first

            if (string.IsNullOrWhiteSpace(savedRouterIp))
            {
                CurrentUpNpDevice = UpNpDevices.FirstOrDefault();
            }
            else
            {
                CurrentUpNpDevice = UpNpDevices.FirstOrDefault(item => item.DeviceAddress.Address.ToString() == savedRouterIp);
                if (this.CurrentUpNpDevice == null)
                {
                    CurrentUpNpDevice = UpNpDevices.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// changes current UPNP device
        /// </summary>
        public async Task ChangeCurrentUpNpDeviceAsync(int newDeviceIndex)
        {
            if (this.CurrentUpNpDevice != null)
            {
                await this.RemoveUpnpRulesAsync();
            }

            // newDeviceIndex must be a valid index into UpNpDevices. Rules are not created on the
            // new device here.
            this.CurrentUpNpDevice = this.UpNpDevices[newDeviceIndex];
        }

        /// <summary>
        /// create UPNP rules for ports
        /// </summary>
        public async Task CreateUpnpRulesAsync(IList<PortMap> maps)
        {
            // With no device selected the maps are ignored without any error.
            if (this.CurrentUpNpDevice == null) return;

            foreach (var portMap in maps)
            {
                string ruleName = this.GetRuleName(portMap);

                try
                {
                    // The numeric value of MapType is cast straight to Open.Nat's Protocol.
                    // LocalPort becomes the private port and RemotePort the public port.
                    await this.CurrentUpNpDevice.CreatePortMapAsync(
                        new Mapping((Protocol)portMap.MapType, portMap.LocalPort, portMap.RemotePort, ruleName));
                }
                catch (Exception ex)
                {
                    // A failed map is logged and the loop goes on with the remaining maps.
                    this.log.Warn("CreateUpnpRulesAsync: " + ruleName, ex);
                }
            }
        }

        /// <summary>
        /// remove UPNP rules for ports
        /// </summary>
        public async Task RemoveUpnpRulesAsync(bool checkMissedRules = false)
        {
            if (this.CurrentUpNpDevice == null) return;

            try
            {
                // The release runs on the thread pool, and any exception from it is swallowed.
                this.removeRulesTask = Task.Run(() =>
                {
                    try
                    {
                        NatDiscoverer.ReleaseAllAsync().Wait();//this will stop ongoing deletion, so we can start a new one
                    }
                    catch
                    {
                    }
                });

                // Blocks the caller for at most one second. A slower release keeps running in
                // removeRulesTask.
                this.removeRulesTask.Wait(TimeSpan.FromSeconds(1));//don't wait long

                // By default the method ends here, and the router's mapping table is only queried
                // when checkMissedRules is true.
                if (!checkMissedRules) return;

                //possibly there are missed some rules, so we try to remove them
                IEnumerable<Mapping> mappings = await this.CurrentUpNpDevice.GetAllMappingsAsync();

                // Keeps mappings that point at this machine's local address and whose description
                // contains the suffix. For example, suffix "abc" matches "cs-abc-Web-8080".
                List<Mapping> existingRules =
                    mappings
                        .Where(item => Equals(item.PrivateIP, this.CurrentUpNpDevice.LocalAddress))
                        .Where(item => !string.IsNullOrWhiteSpace(item.Description) && item.Description.Contains(this.ruleSufix))
                        .ToList();

                foreach (var existingRule in existingRules)
                {
                    try
                    {
                        await this.CurrentUpNpDevice.DeletePortMapAsync(existingRule);
                    }
                    catch (Exception ex)
                    {
                        this.log.Warn("RemoveUpnpRulesAsync existingRule: " + existingRule.Description, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches failures from listing the mappings, so the method itself does not
                // throw.
                this.log.Warn("RemoveUpnpRulesAsync: ", ex);
            }
        }

        /// <summary>
        /// get rule name
        /// </summary>
        private string GetRuleName(PortMap portMap)
        {
            // With suffix "abc", PortName "Web" and LocalPort 8080 this gives "cs-abc-Web-8080".
            return string.Format("cs-{0}-{1}-{2}",
                    this.ruleSufix,
                    portMap.PortName,
                    portMap.LocalPort);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Blocks synchronously on removal, then waits with no timeout for the release
                // task, but only if its status is exactly Running.
                RemoveUpnpRulesAsync().Wait();
                if (this.removeRulesTask != null)
                {
                    if (this.removeRulesTask.Status == TaskStatus.Running)
                    {
                        try
                        {
                            this.removeRulesTask.Wait();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // The null-conditional call means having no subscribers is harmless.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
