/*
 * Applies static IPv4 settings and DNS servers to Windows network adapters through the WMI class
 * Win32_NetworkAdapterConfiguration. Each method fetches every adapter configuration and keeps
 * only the IP-enabled ones. For DNS, it also keeps only the adapter whose Caption equals the given
 * name. It then fills in the parameters of a WMI method and invokes it. The two methods share no
 * state and can be called in any order.
 */
using System;
using System.Linq;
using System.Management;

namespace  Camera.OnvifProtocol
{
    static class NetworkConfigurationHelper
    {
        public static void SetIP(string ipAddress, string subnetMask, string gateway)
        {
            ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
            using (ManagementObjectCollection moCollections = managementClass.GetInstances())
            {
                // Every IP-enabled adapter is changed, not one chosen adapter, so all of them
                // receive the same address, mask and gateway.
                foreach (ManagementObject managementObject in moCollections.Cast<ManagementObject>().Where(managementObject => (bool) managementObject["IPEnabled"]))
                {
                    using (ManagementBaseObject objNewIP = managementObject.GetMethodParameters("EnableStatic"))
                    {
                        // EnableStatic runs only when both an address and a mask are given, since it
                        // needs both values.
                        if (!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(subnetMask))
                        {
                            if (!string.IsNullOrEmpty(ipAddress))
                            {
                                objNewIP["IPAddress"] = new[] {ipAddress};
                            }
                            if (!string.IsNullOrEmpty(subnetMask))
                            {
                                objNewIP["SubnetMask"] = new[] {subnetMask};
                            }
                            managementObject.InvokeMethod("EnableStatic", objNewIP, null);
                        }
                    }

                    // The gateway step runs independently of the address step, so a gateway can be
                    // applied alone; a null or empty gateway leaves the gateways unchanged.
                    if (!string.IsNullOrEmpty(gateway))
                    {
                        using (ManagementBaseObject gws = managementObject.GetMethodParameters("SetGateways"))
                        {
                            gws["DefaultIPGateway"] = new[] {gateway};
                            // The cost array pairs one metric with each gateway entry, so the
                            // single gateway gets a cost of 1.
                            gws["GatewayCostMetric"] = new[] {1};
                            managementObject.InvokeMethod("SetGateways", gws, null);
                        }
                    }
                }
            }
        }

        public static void SetNameservers(string nic, string dnsServers)
        {
            ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
            using (var adapterConfigurations = managementClass.GetInstances())
            {
                // The Caption must be exactly equal to nic; if no adapter matches, the loop body
                // never runs and nothing changes.
                foreach (var instanceOfManagementObject in adapterConfigurations.Cast<ManagementObject>().Where(objMO => (bool)objMO["IPEnabled"] && objMO["Caption"].Equals(nic)))
                {
                    using (var newDNS = instanceOfManagementObject.GetMethodParameters("SetDNSServerSearchOrder"))
                    {
                        newDNS["DNSServerSearchOrder"] = dnsServers.Split(',');
                        instanceOfManagementObject.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                    }
                }
            }
        }
    }
}
