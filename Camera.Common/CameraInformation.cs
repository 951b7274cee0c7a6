/*
 * Holds a read-only snapshot of a camera's identity and network settings: the constructor copies
 * fifteen values into properties that outside code can only read, and no member changes them
 * afterwards.
 */
namespace Camera.Common
{
    public class CameraInformation
    {
        /// <summary>
        /// The parameters come in a different order than the properties are declared, and
        /// neighbouring parameters often share a type (port and rtspPort are both int, most others
        /// are string), so a call that swaps two of them still compiles; pass them by name when
        /// editing call sites.
        /// </summary>
        public CameraInformation(string cameraName,
            string firmwareVersion,
            string location,
            string deviceId,
            string hardwareId,
            string mac,
            string ipAddress,
            int port,
            int rtspPort,
            string model,
            string manufacturer,
            string gatewayIp,
            string dnsIp,
            string ntpIp, 
            int prefixLength)
        {
            CameraName = cameraName;
            FirmwareVersion = firmwareVersion;
            Location = location;
            DeviceId = deviceId;
            HardwareId = hardwareId;
            Mac = mac;
            IpAddress = ipAddress;
            Port = port;
            RtspPort = rtspPort;
            Model = model;
            Manufacturer = manufacturer;
            GatewayIp = gatewayIp;
            DnsIp = dnsIp;
            NtpIp = ntpIp;
            PrefixLength = prefixLength;
        }
        
        public string FirmwareVersion { get; private set; }
        public string Location { get; private set; }
        public string DeviceId { get; private set; }
        public string HardwareId { get; private set; }
        public string Mac { get; private set; }
        public string CameraName { get; private set; }
        public string IpAddress { get; private set; }
        public string GatewayIp { get; private set; }
        public string DnsIp { get; }
        public string NtpIp { get; }
        public int PrefixLength { get;}
        public int Port { get; private set; }
        public int RtspPort { get; private set; }
        public string Model { get; private set; }
        public string Manufacturer { get; private set; }
    }
}
