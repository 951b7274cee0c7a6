/*
 * Wraps another client formatter. Replies pass through to it unchanged. Each request message it
 * builds is passed, with the stored qualified names, to CreateMessageWithAdditionalNamespaces, and
 * that call's result is sent instead.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Camera.OnvifProtocol.Communication.Events
{
    internal class AddNamespaceClientMessageFormatter : IClientMessageFormatter
    {
        private readonly XmlQualifiedName[] customNamespaces;

        private readonly IClientMessageFormatter formatter;

        public AddNamespaceClientMessageFormatter(IClientMessageFormatter formatter, XmlQualifiedName[] customNamespaces)
        {
            this.formatter = formatter;
            this.customNamespaces = customNamespaces;
        }

        public object DeserializeReply(Message message, object[] parameters)
        {
            return formatter.DeserializeReply(message, parameters);
        }

        public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
        {
            // The inner formatter builds the complete request first, so the names are applied only
            // to the finished message.
            return formatter.SerializeRequest(messageVersion, parameters).CreateMessageWithAdditionalNamespaces(customNamespaces);
        }
    }
}
