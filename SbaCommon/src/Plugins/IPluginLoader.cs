using System.Collections.Generic;
using System.IO;

namespace SbaCommon.Plugins
{
    /// <summary>
    ///     Used testing- Loader does not need to be a singleton
    /// </summary>
    public interface IPluginLoader<out T> where T : IPluginBase
    {
        /// <summary>
        /// Called by PluginManager.LoadPlugins with the Plugins folder under the base directory.
        /// </summary>
        IEnumerable<T> LoadPlugins(DirectoryInfo pluginPath);
        /// <summary>
        /// Should return a catalog holding only assemblies signed with the same key as this
        /// library.
        /// </summary>
        StrongNameCatalog GetCatalog(DirectoryInfo pluginPath);
    }
}
