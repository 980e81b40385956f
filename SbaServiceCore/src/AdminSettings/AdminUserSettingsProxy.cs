/*
 * Client for the admin service over the localhost named pipe, implementing the same interface.
 * Each call builds a fresh channel, makes one request and closes it, so no connection or state is
 * kept between calls. Status codes from the service come back unchanged. Any exception during
 * create, call or close aborts the channel and is rethrown as SbaException with the original as
 * inner exception.
 */
using System;
using System.ServiceModel;
using SbaCommon;

namespace SbaServiceCore.AdminSettings
{
    public class AdminUserSettingsProxy : IAdminUserSettings
    {
        /// <summary>
        /// No remote call is made; the service's own GetOptions does nothing either.
        /// </summary>
        public void GetOptions()
        {
            //Nothing needed.
        }

        public bool IsAdminPasswordConfigured()
        {
            // Binding and address come from AdminUserSettingsPipeConsts, the same values
            // CreateServiceHost listens on, so they must stay in step.
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                // The channel proxy also implements ICommunicationObject, which is what the Close
                // and Abort casts rely on.
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.IsAdminPasswordConfigured();
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                // proxy stays null when CreateChannel itself threw, leaving nothing to abort;
                // Abort is used because a faulted channel cannot be closed gracefully.
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                // Errors from the call and from Close both land here, so a closing failure also
                // surfaces as SbaException.
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        /// <summary>
        /// An empty array means the service has no password configured.
        /// </summary>
        public int[] GetSecurityQuestionIndexes()
        {
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.GetSecurityQuestionIndexes();
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        /// <summary>
        /// The service expects 64-character hashes, so callers hash before calling; a rejection
        /// returns as InvalidInput in the response, not as an exception.
        /// </summary>
        public AdminCallResponse SetAdminPassword(string passwordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.SetAdminPassword(passwordHash, securityQuestionAnswers);
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        /// <summary>
        /// An empty newPasswordHash keeps the password; the service calls InvalidateAllTokens
        /// before generating the token returned here.
        /// </summary>
        public AdminCallResponse ChangeAdminPassword(string oldPasswordHash, string newPasswordHash,
            SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.ChangeAdminPassword(oldPasswordHash, newPasswordHash, securityQuestionAnswers);
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        /// <summary>
        /// Maps to ForgotAdminPassword on the service; answers must follow the order from
        /// GetSecurityQuestionIndexes.
        /// </summary>
        public AdminCallResponse ResetForgottenAdminPassword(string newPasswordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.ResetForgottenAdminPassword(newPasswordHash, securityQuestionAnswers);
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        /// <summary>
        /// A 64-character argument is checked as a password hash, anything else as a token; a
        /// failed check returns LoginInvalid and counts toward throttling.
        /// </summary>
        public AdminCallResponse Login(string passwordHashOrToken)
        {
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.Login(passwordHashOrToken);
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        /// <summary>
        /// Returns the service's int status directly, not an AdminCallResponse.
        /// </summary>
        public int Logout(string loginToken)
        {
            var factory = AdminUserSettingsPipeConsts.GetBinding();
            IAdminUserSettings proxy = null;
            try
            {
                proxy = ChannelFactory<IAdminUserSettings>.CreateChannel(factory,
                    new EndpointAddress(AdminUserSettingsPipeConsts.WcfEndPoint));
                var ret = proxy.Logout(loginToken);
                ((ICommunicationObject) proxy).Close();
                return ret;
            }
            catch (Exception ex)
            {
                if (proxy != null)
                {
                    ((ICommunicationObject) proxy).Abort();
                }
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }
    }
}
