namespace SbaCommon
{
    public class CustomHeaderMessageInspector : System.ServiceModel.Dispatcher.IDispatchMessageInspector
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _requiredHeaders;

        public CustomHeaderMessageInspector(System.Collections.Generic.Dictionary<string, string> headers)
        {
            // A null map is replaced by an empty one so BeforeSendReply can always enumerate it.
            this._requiredHeaders = headers ?? new System.Collections.Generic.Dictionary<string, string>();
        }

        // not used yet
        public object AfterReceiveRequest(
             ref System.ServiceModel.Channels.Message request,
             System.ServiceModel.IClientChannel channel,
             System.ServiceModel.InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            // The cast yields null for replies without an HTTP response property, and the
            // null-conditional call then skips every header.
            System.ServiceModel.Channels.HttpResponseMessageProperty httpResponseProperty = reply.Properties[System.ServiceModel.Channels.HttpResponseMessageProperty.Name] as
                                                                                System.ServiceModel.Channels.HttpResponseMessageProperty;
            foreach (var kvp in _requiredHeaders)
            {
                httpResponseProperty?.Headers.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
