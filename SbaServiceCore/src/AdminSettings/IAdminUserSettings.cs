/*
 * Declares the admin web contract over WCF. Callers can check whether an admin password exists and
 * fetch the security question indexes. They can set, change or reset the password with security
 * answers, and log in or out. Every call is a JSON POST, and one OPTIONS handler catches all
 * paths.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SbaServiceCore.AdminSettings
{
    [ServiceContract(Namespace = "Sba")]
    public interface IAdminUserSettings
    {
        /// <summary>
        /// The UriTemplate "*" matches any path, so OPTIONS requests to every operation land here.
        /// </summary>
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        [OperationContract]
        void GetOptions();

        /// <summary>
        /// With the bare body style, the response is the JSON boolean itself, with no wrapper
        /// object.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/IsAdminPasswordConfigured", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        bool IsAdminPasswordConfigured();

        [WebInvoke(Method = "POST", UriTemplate = "/GetSecurityQuestionIndexes", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        int[] GetSecurityQuestionIndexes();

        /// <summary>
        /// With a wrapped request, the JSON body is an object keyed by parameter name, e.g.
        /// {"passwordHash": ..., "securityQuestionAnswers": [...]}, while the response stays
        /// unwrapped.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "/SetAdminPassword", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        AdminCallResponse SetAdminPassword(string passwordHash, SecurityQuestionAnswer[] securityQuestionAnswers);

        [WebInvoke(Method = "POST", UriTemplate = "/ChangeAdminPassword", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        AdminCallResponse ChangeAdminPassword(string oldPasswordHash, string newPasswordHash, SecurityQuestionAnswer[] securityQuestionAnswers);

        [WebInvoke(Method = "POST", UriTemplate = "/ResetForgottenAdminPassword", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        AdminCallResponse ResetForgottenAdminPassword(string newPasswordHash, SecurityQuestionAnswer[] securityQuestionAnswers);

        [WebInvoke(Method = "POST", UriTemplate = "/Login", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        AdminCallResponse Login(string passwordHashOrToken);

        [WebInvoke(Method = "POST", UriTemplate = "/Logout", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        int Logout(string loginToken);
    }
}
