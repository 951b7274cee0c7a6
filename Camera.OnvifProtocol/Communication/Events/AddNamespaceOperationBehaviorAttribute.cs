/*
 * Operation behavior that replaces an operation's formatter with a namespace-adding wrapper around
 * it, on whichever side, client or dispatch, applies it. The wrapper keeps the original formatter
 * and delegates to it, so normal serialization stays the same and only the produced message is
 * changed afterwards.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Camera.OnvifProtocol.Communication.Events
{
    internal class AddNamespaceOperationBehaviorAttribute : Attribute, IOperationBehavior
    {
        private readonly XmlQualifiedName[] customNamespaces;

        public AddNamespaceOperationBehaviorAttribute(XmlQualifiedName[] customNamespaces)
        {
            this.customNamespaces = customNamespaces;
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
            // The current formatter is read before it is replaced, so whatever formatter is
            // installed at this point becomes the one that gets wrapped.
            clientOperation.Formatter = new AddNamespaceClientMessageFormatter(clientOperation.Formatter, customNamespaces);
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Formatter = new AddNamespaceDispatchMessageFormatter(dispatchOperation.Formatter, customNamespaces);
        }

        public void Validate(OperationDescription operationDescription)
        {
        }
    }
}
