/*
 * Read-only external access settings: UPnP, router and external IP addresses, and the port
 * mappings.
 */
using System.Collections.Generic;

namespace Camera.Common.PortForwarding
{
    public interface IPortForwardingSettings
	{
        bool IsExternalAccessEnabled { get; }
		bool IsUpnpEnabled { get; }
		string RouterIpAddress { get; }
		bool IsAutoExternalIpAddress { get; }
		string ExternalIpAddress { get; }

		IList<IPortMap> Mappings { get; }
	}
}
