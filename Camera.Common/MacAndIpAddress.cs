/*
 * An immutable record of one network interface's addresses and identity. It can only be created
 * inside this assembly. The array properties hold the references passed to the constructor.
 */
using System.Net.NetworkInformation;

namespace Camera.Common
{
	public class MacAndIpAddress
	{
		internal MacAndIpAddress(string mac, string ipAddress, string[] gatewayAddresses, string[] dnsAddresses, int prefixLength,
			NetworkInterfaceType nicType, string name, string description, int osIndex)
		{
			this.Mac = mac;
			this.IpAddress = ipAddress;
			this.GatewayAddresses = gatewayAddresses;
			DnsAddresses = dnsAddresses;
			PrefixLength = prefixLength;
			NicType = nicType;
			Name = name;
			Description = description;
			// This is a number assigned by the operating system, kept alongside the interface name
			// and description.
			OsIndex = osIndex;
		}

		public string Mac { get; private set; }

		public string IpAddress { get; private set; }

		public string[] GatewayAddresses { get; private set;  }

		public string[] DnsAddresses { get; }

		public int PrefixLength { get; }

		public NetworkInterfaceType NicType { get; }

		public string Name { get; }

		public string Description { get; }

		public int OsIndex { get; }
	}
}
