// Stand-in for Open.NAT's router device: the members Camera.UI calls on a found router. Nothing
// here implements a router (discovery finds none).
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Open.Nat
{
    /// <summary>
    /// A NAT router found on the network.
    /// </summary>
    public abstract class NatDevice
    {
        /// <summary>
        /// The router's address and port.
        /// </summary>
        public abstract IPEndPoint DeviceAddress { get; }

        /// <summary>
        /// This machine's address on the router's network.
        /// </summary>
        public abstract IPAddress LocalAddress { get; }

        public abstract Task<IPAddress> GetExternalIPAsync();

        public abstract Task CreatePortMapAsync(Mapping mapping);

        public abstract Task DeletePortMapAsync(Mapping mapping);

        public abstract Task<IEnumerable<Mapping>> GetAllMappingsAsync();
    }
}
