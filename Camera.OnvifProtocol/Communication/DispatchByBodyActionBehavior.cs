/*
 * Installs a custom operation selector on the service side of a WCF contract, so incoming messages
 * are routed to operations by the first element of their SOAP body; the client, binding and
 * validation hooks do nothing.
 */
using System;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;


namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Dispatch by a body action behavior.
    /// </summary>
    class DispatchByBodyActionBehavior : Attribute, IContractBehaviorAttribute, IContractBehavior
    {
        /** IContractBehaviorAttribute membership */
        public Type TargetContract { get; private set; }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {}

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime) {}

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            // Replaces operation selection for every operation of this endpoint's contract.
            dispatchRuntime.OperationSelector = new DispatchByBodyActionOperationSelector();
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint) { }
    }
}
