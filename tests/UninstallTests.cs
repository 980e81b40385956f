/*
 * Checks that UninstallUnconfigure, given a token from the shared in-process service, resets the
 * USB policy of the MEF-loaded plugin. The test loads plugins, expects UsbBlocker as the only one,
 * sets a policy, runs the uninstall and expects a None policy afterwards.
 */
using SbaCommon.Plugins;
using SbaServiceCore;
using UsbBlocker;
using Xunit;
using static SbaCommon.Consts;

namespace SbaTests
{
    [Collection(InProcessServiceCollection.Name)]
    public class UninstallTests
    {
        private readonly ServiceFixture _service;

        public UninstallTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void UninstallWithAValidTokenUnconfiguresThePluginMefLoaded()
        {
            PluginManager<IServicePlugin> plugins = PluginManager<IServicePlugin>.Instance;
            plugins.LoadPlugins();
            Assert.Equal(new[] { "UsbBlocker" }, plugins.GetPluginNames());
            string token = _service.Login();
            // Other = true makes the policy non-empty, so the final None check shows the uninstall
            // changed it.
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.SetPolicy(token, new UsbPolicy { Other = true }));

            Assert.Equal(0, new UninstallUnconfigure().Uninstall(token));

            Assert.True(_service.Usb.GetPolicy().None);
        }
    }
}
