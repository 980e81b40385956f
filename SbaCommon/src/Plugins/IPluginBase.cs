/*
 * Base contract for plugins; PluginManager.GetPlugin finds plugins by exact, case-sensitive Name
 * match.
 */
namespace SbaCommon.Plugins
{
    public interface IPluginBase
    {
        string Name { get; }
    }
}
