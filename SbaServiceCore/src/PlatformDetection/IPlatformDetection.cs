/*
 * Internal WCF web contract that reports the platform type and the legacy install path as JSON
 * strings. A catch-all OPTIONS handler serves requests on any path.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SbaServiceCore.PlatformDetection
{
    [ServiceContract(Namespace = "Sba")]
    internal interface IPlatformDetection
    {
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        [OperationContract]
        void GetOptions();

        [WebInvoke(Method = "POST", UriTemplate = "/GetSbaType", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        string GetSbaType();

        /// <summary>
        /// With the bare body style, the JSON string comes back directly, with no wrapper object.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/GetLegacySbaPath", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        string GetLegacySbaPath();
    }
}
