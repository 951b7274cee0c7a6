// Stand-in for Open.NAT's port mapping: a forwarded port on a router.
using System.Net;

namespace Open.Nat
{
    /// <summary>
    /// The transport a mapping forwards.
    /// </summary>
    public enum Protocol
    {
        Tcp = 0,
        Udp
    }

    /// <summary>
    /// A port forwarded from the router's public side to a private address and port.
    /// </summary>
    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort, string description)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Description = description;
        }

        public Protocol Protocol { get; private set; }

        public IPAddress PrivateIP { get; internal set; }

        public int PrivatePort { get; private set; }

        public int PublicPort { get; private set; }

        public string Description { get; private set; }
    }
}
