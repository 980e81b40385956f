/*
 * Data contract returned by the admin password operations: an ErrorCodes value carried as an int,
 * plus a login token that is empty on error results and set by the token constructor, which pairs
 * it with Success.
 */
using System.Runtime.Serialization;
using static SbaCommon.Consts;

namespace SbaServiceCore.AdminSettings
{
    [DataContract]
    public class AdminCallResponse
    {
        [DataMember]
        public int StatusCode { get; set; }

        [DataMember]
        public string LoginToken { get; set; }

        public AdminCallResponse()
        {
        }


        public AdminCallResponse(ErrorCodes errorCode)
        {
            StatusCode = (int) errorCode;
            LoginToken = string.Empty;
        }


        public AdminCallResponse(string loginToken)
        {
            StatusCode = (int) ErrorCodes.Success;
            LoginToken = loginToken;
        }
    }
}
