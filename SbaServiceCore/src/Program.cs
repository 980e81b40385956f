/*
 * Runs the service as a console process. It opens each service host, starts the event websocket,
 * then loads and starts the plugins, and blocks on standard input. Shutdown stops the started
 * plugins, closes the opened hosts, then stops the websocket server. A host that fails to open is
 * logged and skipped. An exception while loading or starting plugins is logged and ends plugin
 * start-up, but the service keeps running.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SbaCommon;
using SbaCommon.Localization;
using SbaCommon.Plugins;
using SbaServiceCore.AdminSettings;
using SbaServiceCore.UiEventLogger;
using SbaServiceCore.WebSocket;

namespace SbaServiceCore
{
    /// <summary>
    /// Starts the service: opens every host, starts the event websocket, loads and starts the
    /// plugins, and runs until a line is read from standard input or input ends.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Logger.ConfigureConsoleLogger();
            // Runs before the first localized message below is written.
            LocalizedUtils.SetupLocalization(args);

            Logger.WriteInfo(LocalizedMessagesId.SbaService_Starting);
            var hosts = new List<ServiceHost>();
            // Each host is made through a factory so OpenHost can log a failing Open and carry on
            // with the rest.
            var hostFactories = new Func<ServiceHost>[]
            {
                LocaleSetter.CreateWebServiceHost,
                () => AdminUserSettings.CreateServiceHost(false),
                () => AdminUserSettings.CreateWebServiceHost(false),
                UninstallUnconfigure.CreateServiceHost,
                EventLogging.CreateWebServiceHost
            };
            foreach (Func<ServiceHost> createHost in hostFactories)
            {
                OpenHost(createHost, hosts);
            }

            EventWebSocket.StartWebSocketServer();

            Logger.WriteInfo(LocalizedMessagesId.SbaServicePlugins_Starting);
            PluginManager<IServicePlugin> pluginManager = PluginManager<IServicePlugin>.Instance;
            var plugins = new List<IServicePlugin>();
            // One try covers the whole loop. An exception on one plugin leaves the later ones
            // unstarted, but plugins already started stay in the list and are stopped at shutdown.
            try
            {
                pluginManager.LoadPlugins();
                foreach (string pluginName in pluginManager.GetPluginNames())
                {
                    IServicePlugin plugin = pluginManager.GetPlugin(pluginName);
                    Logger.WriteDebug("Loaded SBA Service plug-in: " + pluginName);
                    plugin.Start(false);
                    plugins.Add(plugin);
                    Logger.WriteDebug("Started SBA Service plug-in: " + pluginName + ", state " + plugin.State);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError(LocalizedMessagesId.CriticalError, ex);
            }

            Logger.WriteInfo(LocalizedMessagesId.SbaServicePlugins_Started);
            Logger.WriteInfo(LocalizedMessagesId.SbaService_Started);

            // Returns on the first line typed or at end of input (ReadLine gives null), then
            // shutdown begins.
            Console.ReadLine();

            Logger.WriteInfo(LocalizedMessagesId.SbaService_Stopping);
            foreach (IServicePlugin plugin in plugins)
            {
                plugin.Stop();
            }

            foreach (ServiceHost host in hosts)
            {
                host.Close();
            }

            EventWebSocket.StopWebSocketServer();
            Logger.WriteInfo(LocalizedMessagesId.SbaService_Stopped);
        }

        /// <summary>
        /// A host that fails to open is logged and left out; the service goes on without it.
        /// </summary>
        private static void OpenHost(Func<ServiceHost> createHost, List<ServiceHost> hosts)
        {
            ServiceHost host = createHost();
            // Read before Open so the failure log can name the address. The host needs at least
            // one endpoint, or this indexing throws outside the try.
            Uri address = host.Description.Endpoints[0].Address.Uri;
            try
            {
                host.Open();
                hosts.Add(host);
                Logger.WriteDebug("Opened SBA service component: " + address);
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error opening SBA service component: " + address, ex);
                host.Abort();
            }
        }
    }
}
