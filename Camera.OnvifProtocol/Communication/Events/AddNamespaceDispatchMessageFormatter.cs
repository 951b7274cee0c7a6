/*
 * Dispatch-side counterpart of the client formatter. Incoming requests go to the wrapped formatter
 * untouched. Each reply it serializes is passed, with the stored qualified names, to
 * CreateMessageWithAdditionalNamespaces before being returned.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Camera.OnvifProtocol.Communication.Events
{
    internal class AddNamespaceDispatchMessageFormatter : IDispatchMessageFormatter
    {
        private readonly XmlQualifiedName[] customNamespaces;

        private readonly IDispatchMessageFormatter formatter;

        public AddNamespaceDispatchMessageFormatter(IDispatchMessageFormatter formatter, XmlQualifiedName[] customNamespaces)
        {
            this.formatter = formatter;
            this.customNamespaces = customNamespaces;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            formatter.DeserializeRequest(message, parameters);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            // The inner formatter serializes the result and out parameters first, and only the
            // resulting message is given the extra names.
            return formatter.SerializeReply(messageVersion, parameters, result).CreateMessageWithAdditionalNamespaces(customNamespaces);
        }
    }
}
