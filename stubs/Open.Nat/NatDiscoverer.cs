// Stand-in for Open.NAT's router discovery. A router is a device this build does not reach:
// discovery finds none and ends in NatDeviceNotFoundException, as the library's does when no
// router answers.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
    /// <summary>
    /// Looks for NAT routers on the network.
    /// </summary>
    public class NatDiscoverer
    {
        /// <summary>
        /// Finds no router: the task fails with NatDeviceNotFoundException.
        /// </summary>
        public Task<IEnumerable<NatDevice>> DiscoverDevicesAsync(CancellationTokenSource cts)
        {
            var discovery = new TaskCompletionSource<IEnumerable<NatDevice>>();
            discovery.SetException(new NatDeviceNotFoundException());
            return discovery.Task;
        }

        /// <summary>
        /// Releases the port mappings made in this process; with no router found there are none.
        /// </summary>
        public static Task ReleaseAllAsync()
        {
            return Task.FromResult(0);
        }
    }
}
