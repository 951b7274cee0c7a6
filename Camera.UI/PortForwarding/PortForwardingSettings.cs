/*
 * Holds the port-forwarding configuration: external access and UPnP switches, router and external
 * addresses, and the list of port mappings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Camera.Common.PortForwarding;

namespace Camera.UI.PortForwarding
{
    /// <summary>
    /// Declares PortMap as the concrete type a data-contract serializer may meet behind the
    /// IPortMap entries in Mappings.
    /// </summary>
    [KnownType(typeof(PortMap))]
    public class PortForwardingSettings : IPortForwardingSettings
    {
        public string Version { get; set; }

        public bool IsExternalAccessEnabled { get; set; }

        public bool IsUpnpEnabled { get; set; }

        public string RouterIpAddress { get; set; }

        public bool IsAutoExternalIpAddress { get; set; }

        public string ExternalIpAddress { get; set; }

        public IList<IPortMap> Mappings { get; set; }
    }
}
