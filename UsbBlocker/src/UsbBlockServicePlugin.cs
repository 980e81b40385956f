/*
 * Exposes USB blocking to a plugin host that finds it through MEF as an IServicePlugin. Start asks
 * UsbBlocking for three WCF service hosts, opens them in order and records the result in State.
 * Stop closes or aborts each host, empties the list and releases UsbBlocking's shared instance, so
 * the next Start builds a fresh instance and starts blocking again. All three hosts wrap one
 * UsbBlocking object. Unconfigure passes the login token to UsbBlocking unchanged.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ServiceModel;
using SbaCommon;
using SbaCommon.Plugins;

namespace UsbBlocker
{
    [Export(typeof(IServicePlugin))]
    public class UsbBlockServicePlugin : IServicePlugin
    {
        /// <summary>
        /// Holds every host created by Start so Stop can close each of them; Stop empties it, so a
        /// later Start builds new hosts.
        /// </summary>
        private readonly List<ServiceHost> _hosts;

        public string Name
        {
            get
            {
                return "UsbBlocker";
            }
        }

        public PluginState State { get; private set; }

        public UsbBlockServicePlugin()
        {
            State = PluginState.Loaded;
            _hosts = new List<ServiceHost>();
        }

        /// <summary>
        /// Never throws: any failure while creating or opening a host is logged and sets State to
        /// Error. Hosts added before the failure stay in _hosts, so a later Stop can still close
        /// them.
        /// </summary>
        public void Start(bool setupForTest)
        {
            try
            {
                // When no shared instance exists, this first call builds it and starts blocking;
                // the next two calls reuse it.
                _hosts.Add(UsbBlocking.CreateServiceHost(setupForTest));
                _hosts.Add(UsbBlocking.CreateServiceNotificationHost(setupForTest));
                _hosts.Add(UsbBlocking.CreateHttpsServiceHost(setupForTest));
                foreach (var host in _hosts)
                {
                    Logger.WriteDebug(
                        string.Format("Opening Usbblocker component: {0}", host.Description.ConfigurationName));
                    // If any host fails to open, State becomes Error and hosts already opened
                    // stay open.
                    host.Open();
                }
                State = PluginState.Running;
            }
            catch (System.Exception ex)
            {
                Logger.WriteDebug("Error starting UsbBlocker Service", ex);
                State = PluginState.Error;
            }
        }
        /// <summary>
        /// If closing any host throws, the loop ends there, _hosts keeps all its entries, the
        /// shared instance is not released and State becomes Error.
        /// </summary>
        public void Stop()
        {
            try
            {
                foreach (var host in _hosts)
                {
                    Logger.WriteDebug(
                        string.Format("Closing SBA service component: {0}", host.Description.ConfigurationName));

                    // A host that faulted, or failed to open, can only be aborted.
                    if (host.State == CommunicationState.Faulted)
                    {
                        host.Abort();
                    }
                    else
                    {
                        host.Close();
                    }
                }
                // The hosts are shut first and the shared instance second, so no open host is left
                // serving a disposed UsbBlocking object.
                _hosts.Clear();
                UsbBlocking.ReleaseSingletonServiceHost();
                State = PluginState.Stopped;
            }
            catch (System.Exception ex)
            {
                Logger.WriteDebug("Error stopping UsbBlocker Service", ex);
                State = PluginState.Error;
            }
        }

        /// <summary>
        /// Works whether or not Start has run, because UsbBlocking builds its instance on demand.
        /// </summary>
        public void Unconfigure(string loginToken)
        {
            UsbBlocking.Unconfigure(loginToken);
        }
    }
}
