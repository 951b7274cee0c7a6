using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml;

namespace Camera.OnvifProtocol.Communication.Events
{
    internal static class EventExtensions
    {
        /// <summary>
        /// A copy of the message whose body element also declares the given prefixes
        /// (name = prefix, namespace = URI), so topic texts such as "tns1:VideoSource/MotionAlarm"
        /// resolve in the receiver. A message without a body comes back unchanged.
        /// </summary>
        internal static Message CreateMessageWithAdditionalNamespaces(this Message message, XmlQualifiedName[] namespaces)
        {
            if (message.IsEmpty || namespaces == null || namespaces.Length == 0)
                return message;

            var body = new XmlDocument();
            using (var reader = message.GetReaderAtBodyContents())
            {
                reader.MoveToContent();
                body.Load(reader);
            }

            foreach (var item in namespaces.Where(item => !string.IsNullOrEmpty(item.Name)))
            {
                if (body.DocumentElement.GetAttributeNode("xmlns:" + item.Name) == null)
                    body.DocumentElement.SetAttribute("xmlns:" + item.Name, item.Namespace);
            }

            var result = Message.CreateMessage(message.Version, message.Headers.Action, new XmlNodeReader(body.DocumentElement));
            result.Headers.Clear();
            result.Headers.CopyHeadersFrom(message);
            result.Properties.CopyProperties(message.Properties);
            return result;
        }

        /// <summary>
        /// Reads a WS-Notification time: an xs:duration ("PT60S") is taken as is, an absolute
        /// xs:dateTime as the time left until then.
        /// </summary>
        internal static TimeSpan GetTimeSpanFromIso8601Time(this string time)
        {
            var text = time.Trim();
            if (text.StartsWith("P", StringComparison.Ordinal) || text.StartsWith("-P", StringComparison.Ordinal))
                return XmlConvert.ToTimeSpan(text);
            return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Utc) - DateTime.UtcNow;
        }
    }
}
