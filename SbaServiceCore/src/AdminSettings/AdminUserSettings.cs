/*
 * Exposes AdminLogin as a single-instance WCF service over a local named pipe and an HTTPS web
 * endpoint, logging each result at debug level. Both hosts wrap the object from GetInstance, so
 * they share one AdminLogin, one settings file and one throttling state. The constructor installs
 * a token factory on LoginTokenManager before AdminLogin is built, and each operation forwards to
 * AdminLogin unchanged. IsLoginValid lets in-process code check a token or password hash through
 * the same Login path.
 */
using System;
using System.ComponentModel.Composition;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Intel.Services.Security.Helpers;
using SbaCommon;
using static SbaCommon.Consts;

namespace SbaServiceCore.AdminSettings
{
    /// <summary>
    /// Single instance mode is what lets ServiceHost accept the already-built object passed in
    /// CreateServiceHost and CreateWebServiceHost.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class AdminUserSettings : IAdminUserSettings
    {
        private static AdminUserSettings _instance;
        private readonly AdminLogin _adminLogin;

        /// <summary>
        /// Filled by MEF composition when available; the constructor falls back to
        /// LoginTokenFactory when it is still null.
        /// </summary>
        [Import(typeof(ILoginTokenFactory))]
        private ILoginTokenFactory _tokenFactory;

        private AdminUserSettings(bool setupForTesting)
        {
            if (_tokenFactory == null)
            {
                _tokenFactory = new LoginTokenFactory();
            }
            LoginTokenManager.Instance.SetTokenFactory(_tokenFactory);

            var serviceDataFile = ServiceDataFile.Instance;
            var throttling = Throttling.Instance;
            _adminLogin = new AdminLogin(serviceDataFile, throttling);
        }

        /// <summary>
        /// Created on the first host request and reused afterwards, so the second host gets the
        /// same instance.
        /// </summary>
        private static AdminUserSettings GetInstance(bool setupForTesting)
        {
            if (_instance != null)
            {
                return _instance;
            }
            _instance = new AdminUserSettings(setupForTesting);
            return _instance;
        }

        public static ServiceHost CreateServiceHost(bool setupForTesting)
        {
            var binding = AdminUserSettingsPipeConsts.GetBinding();
            var serviceAddress = new Uri(AdminUserSettingsPipeConsts.WcfEndPoint);

            var host = new ServiceHost(GetInstance(setupForTesting));
            host.AddServiceEndpoint(typeof (IAdminUserSettings), binding, serviceAddress);
            return host;
        }

        public static ServiceHost CreateWebServiceHost(bool setupForTesting)
        {
            var binding = AdminUserSettingsWebConsts.GetBinding();
            var serviceAddress = new Uri(AdminUserSettingsWebConsts.WcfEndPoint);

            var host = new ServiceHost(GetInstance(setupForTesting));
            var serviceEndpoint = host.AddServiceEndpoint(typeof(IAdminUserSettings), binding, serviceAddress);
            // WebHttpBehavior makes the endpoint callable with plain HTTP requests, and the
            // cross-origin behavior is attached to the same endpoint.
            serviceEndpoint.Behaviors.Add(new WebHttpBehavior());
            serviceEndpoint.Behaviors.Add(new EnableCrossOriginResourceSharingBehavior());

            return host;
        }

        /// <summary>
        /// Needs one of the host methods to have run, since only GetInstance sets _instance. It
        /// goes through Login, so a failed check counts toward throttling and a 64-character
        /// argument is checked as a password hash.
        /// </summary>
        public static ErrorCodes IsLoginValid(string loginToken)
        {
            var response = _instance.Login(loginToken);
            return (ErrorCodes) response.StatusCode;
        }

        public void GetOptions()
        {
        }

        public bool IsAdminPasswordConfigured()
        {
            var ret = _adminLogin.IsAdminPasswordConfigured();
            Logger.WriteDebug("AdminUserSettings.IsAdminPasswordConfigured returned: " + ret);
            return ret;
        }

        public int[] GetSecurityQuestionIndexes()
        {
            return _adminLogin.GetSecurityQuestionIndexes();
        }

        public AdminCallResponse SetAdminPassword(string passwordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var ret = _adminLogin.SetAdminPassword(passwordHash, securityQuestionAnswers);
            Logger.WriteDebug("AdminUserSettings.SetAdminPassword returned: " + ret.StatusCode);
            return ret;
        }

        public AdminCallResponse ChangeAdminPassword(string oldPasswordHash, string newPasswordHash,
            SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var ret = _adminLogin.ChangeAdminPassword(oldPasswordHash, newPasswordHash, securityQuestionAnswers);
            Logger.WriteDebug("AdminUserSettings.ChangeAdminPassword returned: " + ret.StatusCode);
            return ret;
        }

        public AdminCallResponse ResetForgottenAdminPassword(string newPasswordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var ret = _adminLogin.ForgotAdminPassword(newPasswordHash, securityQuestionAnswers);
            Logger.WriteDebug("AdminUserSettings.ResetForgottenAdminPassword returned: " + ret.StatusCode);
            return ret;
        }

        public AdminCallResponse Login(string passwordHashOrToken)
        {
            var ret = _adminLogin.Login(passwordHashOrToken);
            Logger.WriteDebug("AdminUserSettings.Login returned: " + ret.StatusCode);
            return ret;
        }

        public int Logout(string loginToken)
        {
            var ret = _adminLogin.Logout(loginToken);
            Logger.WriteDebug("AdminUserSettings.Logout returned: " + ret);
            return ret;
        }
    }
}
