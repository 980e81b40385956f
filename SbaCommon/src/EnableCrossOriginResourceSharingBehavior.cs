using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace SbaCommon
{
    /// <summary>
    /// Endpoint behaviour that lets browser pages call a web endpoint from another origin: every
    /// reply, the OPTIONS preflight included, carries the CORS headers through
    /// CustomHeaderMessageInspector.
    /// </summary>
    public class EnableCrossOriginResourceSharingBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            var requiredHeaders = new Dictionary<string, string>
            {
                { "Access-Control-Allow-Origin", "*" },
                { "Access-Control-Allow-Methods", "POST,GET,OPTIONS" },
                { "Access-Control-Allow-Headers", "Content-Type,Accept" }
            };

            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CustomHeaderMessageInspector(requiredHeaders));
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
