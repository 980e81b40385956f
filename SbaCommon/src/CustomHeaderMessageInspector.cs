/*
 * Adds a fixed set of HTTP headers to every outgoing service reply. Requests pass through
 * untouched, and no correlation state is carried between the two callbacks.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace SbaCommon
{
    public class CustomHeaderMessageInspector : IDispatchMessageInspector
    {
        private readonly Dictionary<string, string> _requiredHeaders;

        public CustomHeaderMessageInspector(Dictionary<string, string> headers)
        {
            // A null map is treated as empty, so replies then get no extra headers.
            _requiredHeaders = headers ?? new Dictionary<string, string>();
        }

        // not used yet
        public object AfterReceiveRequest(
             ref Message request,
             IClientChannel channel,
             InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            HttpResponseMessageProperty httpResponseProperty =
                reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
            foreach (var kvp in _requiredHeaders)
            {
                // If the property is null or not an HttpResponseMessageProperty, the
                // null-conditional skips every header.
                httpResponseProperty?.Headers.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
