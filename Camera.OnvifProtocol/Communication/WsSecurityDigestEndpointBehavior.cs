/*
 * An endpoint behaviour that works on the service side only: it adds a message inspector built
 * from the users combiner to each endpoint it is attached to, and leaves the binding, client and
 * validation hooks empty.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Camera.Common;

namespace Camera.OnvifProtocol.Communication
{
    /// <summary>
    /// Puts the WS-Security UsernameToken check (WsSecurityDispatchMessageInspector) in front of
    /// every request an endpoint receives.
    /// </summary>
    internal class WsSecurityDigestEndpointBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Shared by every inspector this behaviour creates.
        /// </summary>
        private readonly ICameraUsersCombiner usersCombiner;

        public WsSecurityDigestEndpointBehavior(ICameraUsersCombiner usersCombiner)
        {
            this.usersCombiner = usersCombiner;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // A new inspector for each endpoint dispatcher; WCF runs it on every incoming message
            // before the operation is called.
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new WsSecurityDispatchMessageInspector(usersCombiner));
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
