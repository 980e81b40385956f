/*
 * Hosts an uninstall endpoint on a local named pipe. Each call first checks the login token, then
 * asks every registered service plugin to unconfigure itself with that same token. A plugin that
 * throws is logged and skipped, so the remaining plugins still run.
 */
using System;
using System.ServiceModel;
using SbaCommon;
using SbaCommon.Plugins;

namespace SbaServiceCore
{
	/// <summary>
	/// With PerCall, a fresh instance serves each request, so no state carries over between calls.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public class UninstallUnconfigure : IUninstallUnconfigure
	{
		public static ServiceHost CreateServiceHost()
		{
		    NetNamedPipeBinding binding = UninstallUnconfigureConsts.GetBinding();
		    Uri address = new Uri("net.pipe://localhost/Sba/Uninstall");

			var svcHost = new ServiceHost(typeof(UninstallUnconfigure));
			svcHost.AddServiceEndpoint(typeof(IUninstallUnconfigure), binding, address);

		    return svcHost;
		}

		public int Uninstall(string loginToken)
		{
			Consts.ErrorCodes errorCode = AdminSettings.AdminUserSettings.IsLoginValid(loginToken);
			// An invalid token returns its error code before any plugin is touched.
			if (errorCode != Consts.ErrorCodes.Success)
			{
				return (int)errorCode;
			}

			PluginManager<IServicePlugin> pluginManager = PluginManager<IServicePlugin>.Instance;

			foreach (string pluginName in pluginManager.GetPluginNames())
			{
				try
				{
					pluginManager.GetPlugin(pluginName).Unconfigure(loginToken);
					Logger.WriteDebug("Uninstalled SBA Service plug-in: " + pluginName);
				}
				catch (Exception exception)
				{
					Logger.WriteDebug("Error while uninstalling SBA service plug-ins.", exception);
				}
			}

			// Returns 0 even if some plugins threw; those failures show up only in the debug log.
			return 0;
		}
	}
}
