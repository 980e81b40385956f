using System.Collections.Generic;

namespace SbaCommon.Plugins
{
    /// <summary>
    ///     This interface is used to expose plugin attributes.  Note that it does
    ///     not have a "Start" method, for example (stopping and starting the plugin 
    ///     is handled externally).
    /// </summary>
    public interface IPluginManager<T> where T : IPluginBase
    {
        /// <summary>
        /// Must run before GetPluginNames or GetPlugin; calling it again replaces the earlier set.
        /// </summary>
        void LoadPlugins();
        IEnumerable<string> GetPluginNames();
        /// <summary>
        /// Returns default(T) when nothing matches.
        /// </summary>
        T GetPlugin(string name);
        /// <summary>
        /// Gives -1 before loading, which tells it apart from a load that found nothing.
        /// </summary>
        int PluginCount { get; }
    }
}
