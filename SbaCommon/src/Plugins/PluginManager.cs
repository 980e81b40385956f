using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SbaCommon.Plugins
{
    /// <summary>
    ///     Singleton type class.  This is the primary interface for talking to plugins.
    /// </summary>
    public sealed class PluginManager<T> : IPluginManager<T> where T : IPluginBase
    {
        /// <summary>
        /// Stays null until LoadPlugins runs; GetPluginNames and GetPlugin throw while it is null,
        /// and PluginCount reports -1.
        /// </summary>
        private IEnumerable<T> _plugins;
        private IPluginLoader<T> _pluginLoader;
        /// <summary>
        /// Kept from the last LoadPlugins call but never read in this class.
        /// </summary>
        private StrongNameCatalog _pluginDirectoryCatalog;

        /// <summary>
        /// Lazy gives thread-safe, one-time construction, so all callers for a given T share one
        /// manager and one loader.
        /// </summary>
        private static readonly Lazy<PluginManager<T>> LazyInstance
            = new Lazy<PluginManager<T>>(() => new PluginManager<T>());

        public static PluginManager<T> Instance
        {
            get { return LazyInstance.Value; }
        }

        private PluginManager()
        {
            // MEF loader by default; SetPluginLoader can replace it before LoadPlugins runs.
            _pluginLoader = new MefPluginLoader<T>();
        }

        public int PluginCount
        {
            // -1 means "not loaded yet", which keeps it apart from a load that found zero plugins
            // (0).
            get { return _plugins != null ? _plugins.Count() : -1; }

        }

        public void SetPluginLoader(IPluginLoader<T> loader)
        {
            if (loader == null)
            {
                // A null loader is refused here so LoadPlugins never dereferences null later.
                throw new SbaException(new ArgumentException("Setting plugin loader to null."));
            }

            _pluginLoader = loader;
        }

        /// <summary>
        ///     Load plugins.
        /// </summary>
        public void LoadPlugins()
        {
            // Always the "Plugins" folder under the application base directory, not the current
            // working directory.
            var pluginDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            var pluginDirectoryInfo = new DirectoryInfo(pluginDirectory);
            // Calling LoadPlugins again replaces the earlier set rather than merging with it.
            _plugins = _pluginLoader.LoadPlugins(pluginDirectoryInfo);
            _pluginDirectoryCatalog = _pluginLoader.GetCatalog(pluginDirectoryInfo);
        }

        /// <summary>
        ///     Gets list of plugin names.
        /// </summary>
        /// <returns>List of plugin names.</returns>
        public IEnumerable<string> GetPluginNames()
        {
            if (_plugins == null)
            {
                throw new SbaException(new InvalidOperationException("Must load plugins before accessing."));
            }

            // ToList takes a copy, so callers never re-run the loader's enumeration.
            return _plugins.Select(p => p.Name).ToList();
        }

        /// <summary>
        ///     Get a plugg by name. 
        /// </summary>
        /// <param name="name">The name of the plugin to retrieve.</param>
        /// <returns>The plugin matching name specified.  Null if not found.</returns>
        /// <exception cref="SbaException">Exception if method is called before loading plugins.</exception>
        public T GetPlugin(string name)
        {
            if (_plugins == null)
            {
                throw new SbaException(new InvalidOperationException("Must load plugins before accessing."));
            }

            if (string.IsNullOrEmpty(name))
            {
                // Null or empty names never match, because plugins with empty names are skipped
                // below.
                return default(T);
            }
    
            var plugin = default(T);

            // Ordinal, case-sensitive match; if names repeat, the first plugin in loader order
            // wins.
            foreach(var p in _plugins.Where(p => !string.IsNullOrEmpty(p.Name) && string.Equals(p.Name, name)))
            {
                plugin = p;
                break;
            }

            return plugin;
        }
    }
}
