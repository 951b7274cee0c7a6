/*
 * Contract behavior that attaches an AddNamespaceOperationBehaviorAttribute to every operation of
 * the contract, on both the client and the dispatch side. Each of those operation behaviors
 * replaces its operation's formatter, so the names reach every request and reply without any setup
 * per operation.
 */
using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Camera.OnvifProtocol.Communication.Events
{
    internal class AddNamespaceContractBehavior : Attribute, IContractBehavior
    {
        private readonly XmlQualifiedName[] customNamespaces;

        /// <summary>
        /// This array is shared by reference with every operation behavior created below, not
        /// copied.
        /// </summary>
        public AddNamespaceContractBehavior(XmlQualifiedName[] customNamespaces)
        {
            this.customNamespaces = customNamespaces;
        }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // ToList turns the operation collection into a List so ForEach can be used. Each
            // operation gets its own behavior instance, and all of them share the same array.
            contractDescription.Operations.ToList().ForEach(operation =>
            operation.Behaviors.Add(new AddNamespaceOperationBehaviorAttribute(customNamespaces)));
        }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            contractDescription.Operations.ToList().ForEach(operation =>
            operation.Behaviors.Add(new AddNamespaceOperationBehaviorAttribute(customNamespaces)));
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }
    }
}
