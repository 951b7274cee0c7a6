/*
 * Static helpers for the ONVIF service. They build a machine identifier from WMI values, clone
 * objects and load embedded XML, rebuild WCF messages and fault codes, decide whether a request
 * came from outside the local network through port forwarding, stop and start media profiles in
 * bulk, and match event topics against ONVIF topic filters. The helpers keep no shared state; each
 * one reads only its arguments, WMI and the host's network interfaces. IsExternalClient builds on
 * GetOnvifPortMap and IsLanIp, which runs CheckMask for each adapter address. IsFilterMatched
 * hands each pipe-separated alternative to IsSingleFilterMached.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Collections.Generic;
using System.Management;
using Camera.Common;
using Camera.Common.PortForwarding;
using log4net;
using Shared;

namespace Camera.OnvifProtocol
{
    internal static class Extensions
    {
        /// <summary>
        /// Joins the base board serial and the product UUID, hashes the result with ToHash, and
        /// writes each element as an invariant-culture number with no separator, so elements 12 and
        /// 3 give "123".
        /// </summary>
        public static string GetDeviceId()
        {
            var hashedData = (GetBaseBoardId() + GetUUID()).ToHash();
            return string.Concat(hashedData.Select(item => item.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Deep copy made by an XmlSerializer round trip through memory. The serializer uses the
        /// runtime type of obj, so a derived instance comes back as the derived type. Only members
        /// that XmlSerializer handles survive the copy, and a null obj throws at GetType.
        /// </summary>
        internal static T Clone<T>(this T obj)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(stream, obj);
                // Rewinds the stream; without this, Deserialize would start reading at the end of
                // the written data.
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }

        public static T LoadFromXml<T>(string pathToXml)
        {
            var serializer = new DataContractSerializer(typeof(T));
            var assembly = Assembly.GetExecutingAssembly();
            // Backslashes become dots to match manifest resource naming, so "Config\Profiles"
            // resolves to "Camera.OnvifProtocol.Config.Profiles.xml". A name with no matching
            // resource gives a null stream.
            var stream = assembly.GetManifestResourceStream(string.Format("Camera.OnvifProtocol.{0}.xml", pathToXml.Replace("\\", ".")));
            using (stream)
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        public static Uri ReplaceAddressAndPort(this Uri currentUri, string newAddress, int newPort)
        {
            var uriBuilder = new UriBuilder(currentUri);
            uriBuilder.Host = newAddress;
            uriBuilder.Port = newPort;
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Returns the caller's remote address from RemoteEndpointMessageProperty. The result is
        /// null when the context, the properties or that property is missing, or when the property
        /// has another type.
        /// </summary>
        public static string GetClientIp(this OperationContext operationContext)
        {
            if (operationContext == null) return null;
            var messageProperty = operationContext.IncomingMessageProperties;
            RemoteEndpointMessageProperty endpointProperty;

            return messageProperty != null 
                ? (messageProperty.ContainsKey(RemoteEndpointMessageProperty.Name) 
                    ? (endpointProperty = (messageProperty[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty)) != null 
                        ? endpointProperty.Address 
                        : null
                    : null) 
                : null;
        }

        /// <summary>
        /// Finds the forwarding mapping whose local port equals the ONVIF service port. Returns
        /// null when there are no mappings or none match; session and its settings must be
        /// non-null.
        /// </summary>
        public static IPortMap GetOnvifPortMap(this CameraSession session)
        {
            var portMaps = session.PortForwardingSettings.Mappings;
            return portMaps != null
                ? portMaps.FirstOrDefault(item => item.LocalPort == session.Information.Port)
                : null;
        }

        /// <summary>
        /// Same lookup as GetOnvifPortMap, keyed on the RTSP port instead.
        /// </summary>
        public static IPortMap GetRtspPortMap(this CameraSession session)
        {
            var portMaps = session.PortForwardingSettings.Mappings;
            return portMaps != null
                ? portMaps.FirstOrDefault(item => item.LocalPort == session.Information.RtspPort)
                : null;
        }

        public static bool IsExternalClient(this CameraSession session, OperationContext requestContext)
        {
            if ((session?.PortForwardingSettings == null) || !session.PortForwardingSettings.IsExternalAccessEnabled) return false;
            if (session.GetOnvifPortMap() == null) return false;
            // Via is the address the client sent the request to, not the client's own address, so
            // the checks below compare the host name it used.
            Uri via = requestContext != null ? requestContext.IncomingMessageProperties?.Via : null;
            if (via == null) return false;
            var ip = via.Host;

            var isExternal = false;
            // This check runs before the external-address match, so when both addresses are equal
            // the request counts as internal.
            if (session.Information.IpAddress == ip) return false;
            if (session.PortForwardingSettings.ExternalIpAddress == ip) return true;
            try
            {
                // A host outside every local IPv4 subnet counts as external. IPAddress.Parse
                // throws on host names such as "camera.local", and the empty catch then leaves the
                // result false.
                isExternal = !IsLanIp(IPAddress.Parse(ip));
            }
            catch { }
            return isExternal;
        }

        /// <summary>
        /// Returns true if the address lies in the subnet of any IPv4 unicast address on any
        /// adapter. IPv6 entries are skipped, and an IPv6 target never matches because CheckMask
        /// needs equal byte lengths.
        /// </summary>
        private static bool IsLanIp(IPAddress address)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var ipInfo in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ipInfo.IPv4Mask == null) continue;
                    if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (CheckMask(ipInfo.Address, ipInfo.IPv4Mask, address)) return true;
                }
            }
            return false;
        }

        private static bool CheckMask(IPAddress address, IPAddress mask, IPAddress target)
        {
            if (mask == null) return false;
            var addressBytes = address.GetAddressBytes();
            var maskBytes = mask.GetAddressBytes();
            var targetBytes = target.GetAddressBytes();
            if (addressBytes.Length != maskBytes.Length) return false;
            if (maskBytes.Length != targetBytes.Length) return false;
            for (var i = 0; i < addressBytes.Length; i++)
            {
                var maskByte = maskBytes[i];
                if ((addressBytes[i] & maskByte) != (targetBytes[i] & maskByte)) return false;
            }
            return true;
        }

        internal static Message CreateCopy(this Message message, XmlDictionaryReader body)
        {
            // CreateMessage already sets the action from the argument, so the loop copies every
            // header except Action, compared case-insensitively.
            var copy = Message.CreateMessage(message.Version, message.Headers.Action, body);
            for (var i = 0; i < message.Headers.Count; i++)
            {
                if (message.Headers[i].Name.ToUpper() != "ACTION")
                    copy.Headers.CopyHeaderFrom(message, i);
            }
            copy.Properties.CopyProperties(message.Properties);

            return copy;
        }

        /// <summary>
        /// Builds a nested fault code chain in which the first tuple is the outermost code. Item1
        /// is the name and Item2 the namespace. Reversing makes the last tuple the innermost
        /// subcode, so (Sender, InvalidArgVal) gives Sender with subcode InvalidArgVal. An empty
        /// array returns null.
        /// </summary>
        internal static FaultCode CreateFaultCode(params Tuple<string, string>[] faults)
        {
            FaultCode subcode = null;
            faults.Reverse().ToList().ForEach(
                fault =>
                    subcode = subcode == null
                        ? new FaultCode(fault.Item1, fault.Item2)
                        : new FaultCode(fault.Item1, fault.Item2, subcode));

            return subcode;
        }

        internal static Message CreateMessage(this Message oldMessage, Stream bodyStream)
        {
            // The reader is not closed here, so bodyStream must stay open while the new message is
            // in use.
            var bodyReader = XmlReader.Create(bodyStream);
            var newMessage = Message.CreateMessage(oldMessage.Version, oldMessage.Headers.Action, bodyReader);
            for (var i = 0; i < oldMessage.Headers.Count; i++)
            {
                if (oldMessage.Headers[i].Name.ToUpper() != "ACTION")
                    newMessage.Headers.CopyHeaderFrom(oldMessage.Headers, i);
            }

            newMessage.Properties.CopyProperties(oldMessage.Properties);
            return newMessage;
        }

        internal static string GetCpuName()
        {
            // Returns the Name of the last Win32_Processor instance enumerated, or an empty string
            // if there are none.
            var searcher = new ManagementObjectSearcher("Select * From Win32_processor");
            var management = searcher.Get();
            var cpuName = "";
            foreach (var o in management)
            {
                var wmi = (ManagementObject)o;
                cpuName = wmi["Name"].ToString();
            }
            return cpuName;
        }

        internal static IList<IMediaProfile> StopAllProfilesWithAudioEncoderToken(this IStreamingController controller,
            string audioEncoderToken)
        {
            // Collects started profiles with an audio source and encoder whose encoder token
            // matches by IsEqual. The list is materialized before stopping so that Stop cannot
            // disturb the query. The stopped profiles are returned so a caller can restart them
            // with StartProfiles. An exception from Stop escapes and leaves the later profiles
            // running.
            var profiles = controller.StreamingConfiguration.StreamingSessionConfiguration.Profiles
                .Where(profile =>
                    profile.HasAudioSource
                    && profile.HasAudioEncoder
                    && profile.IsStarted
                    && profile.AudioEncoderConfiguration.Token.IsEqual(audioEncoderToken))
                .ToList();

            profiles.ForEach(controller.Stop);

            return profiles;
        }

        internal static IList<IMediaProfile> StopAllProfilesWithVideoEncoderToken(this IStreamingController controller,
            string videoEncoderToken)
        {
            // Video counterpart of the audio selection above, with the same ordering and return
            // rules.
            var profiles = controller.StreamingConfiguration.StreamingSessionConfiguration.Profiles
                .Where(profile =>
                    profile.HasVideoSource
                    && profile.HasVideoEncoder
                    && profile.IsStarted
                    && profile.VideoEncoderConfiguration.Token.IsEqual(videoEncoderToken))
                .ToList();

            profiles.ForEach(controller.Stop);

            return profiles;
        }

        public static bool CanStart(this IMediaProfile profile)
        {
            // A profile can start with a complete video pair or a complete audio pair; a null
            // profile cannot.
            if (profile == null) return false;
            if (profile.HasVideoSource && profile.HasVideoEncoder) return true;
            return profile.HasAudioSource && profile.HasAudioEncoder;
        }

        internal static void StartProfiles(this IStreamingController controller, IList<IMediaProfile> profiles,
            out IList<Exception> exceptions)
        {
            // Each start is tried separately, and failures are collected rather than ending the
            // loop. When every profile starts, exceptions is an empty list.
            var errors = new List<Exception>();

            profiles.ToList()
                .ForEach(item =>
                {
                    try
                    {
                        controller.Start(item);
                    }
                    catch (Exception err)
                    {
                        errors.Add(err);
                    }
                });
            exceptions = errors;
        }

        private static string GetBaseBoardId()
        {
            var boards = new ManagementObjectSearcher("Select * From Win32_BaseBoard")
                .Get()
                .Cast<ManagementObject>()
                .ToList();
            var result = "";
            foreach (var board in boards)
            {
                // Returns the SerialNumber of the last board enumerated, or an empty string when
                // WMI reports none.
                result = (string)board["SerialNumber"];
            }
            return result;
        }
        private static string GetUUID()
        {
            var result = string.Empty;
            using (ManagementObjectCollection objectCollection = new ManagementClass("Win32_ComputerSystemProduct").GetInstances())
            {
                foreach (ManagementObject managementObject in objectCollection)
                {
                    // Only the first product instance is read; the break skips any others.
                    result = managementObject.Properties["UUID"].Value.ToString();
                    break;
                }
            }
            return result;
        }

        //see spec onvif
        public static bool IsFilterMatched(this string eventTopicName, string filter)
        {
            // A null, empty or whitespace filter matches every topic.
            if (String.IsNullOrWhiteSpace(filter)) return true;

            //WS-Topic Subset
            //The topic is composed of multiple subparts or levels that are separated by slash(“/”), for example,
            //root-topic/subtopic1/subtopic2.  Note that the root-topic is also a subpart. Each subpart name shall
            //match the NCName[4] definition in Ref. [W3C XML-ns],

            if(string.Equals(eventTopicName,filter,StringComparison.OrdinalIgnoreCase)) return true;
            //Multiple filters shall be separated by pipe(“|”)
            if (filter.Contains('|'))
            {
                // The topic matches if any one of the pipe-separated alternatives matches.
                return filter.Split('|').Any(eventTopicName.IsSingleFilterMached);
            }
            return IsSingleFilterMached(eventTopicName, filter);
        }

        //http://www.onvif.org/ver10/doc/onvif.profileS.html#section_Topic_Filter_Expressions_Handling
        private static bool IsSingleFilterMached(this string eventTopicName, string filter)
        {
            var filterLevels = filter.Split('/');
            var topicLevels = eventTopicName.Split('/');
            
            if (!string.Equals(filterLevels[0], topicLevels[0], StringComparison.OrdinalIgnoreCase))
            {
                //Event sources shall only report Event topics that match the complete leading part of the standard topic expression (Root-topic part).
                return false;
            }
            // A filter with only a root level matches only through the exact comparison in
            // IsFilterMatched; here it fails.
            if (filterLevels.Length < 2) return false;
            if (topicLevels.Length < 2) return false;
            // Each filter level must equal the topic's level there or be a wildcard; wildcard
            // levels may run past the topic's end, as in "tns1:VideoSource/MotionAlarm//.".
            //Wildcards ("*") are supported as the final topic level
            return filterLevels.Skip(1)
                    .Select((level, i) => string.IsNullOrEmpty(level.TrimExtraSymbols().Trim('*')) || i + 1 < topicLevels.Length && topicLevels[i + 1].IsEqual(level))
                    .All(match => match);
        }
    }
}
