/*
 * Describes one local-to-remote port mapping over TCP or UDP.
 */
namespace Camera.Common.PortForwarding
{

    public interface IPortMap
    {
        int LocalPort { get; }
        int RemotePort { get; }
        PortMapType MapType { get; }
    }

    public enum PortMapType
    {
        Tcp = 0,
        Udp,
    }
}
