/*
 * Loads plugins of type T from a folder with MEF. A catalog is built over the folder, and a new
 * container composes this object so the ImportMany field receives every export of T. That
 * collection is then returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;

namespace SbaCommon.Plugins
{
    class MefPluginLoader<T> : IPluginLoader<T> where T : IPluginBase
    {
        [ImportMany]
        private IEnumerable<T> _plugins;

        public IEnumerable<T> LoadPlugins(DirectoryInfo pluginPath)
        {
            try
            {
                var catalog = GetCatalog(pluginPath);
                var container = new CompositionContainer(catalog);
                container.ComposeParts(this);

                return _plugins;
            }
            catch (CompositionException ex)
            {
                Logger.WriteDebug("Error composing plugins.", ex);
                // The CompositionException is only logged at Debug; the thrown ArgumentException
                // carries no inner exception.
                throw new ArgumentException("Error composing plugins.");
            }
        }

        public StrongNameCatalog GetCatalog(DirectoryInfo pluginPath)
        {
            // Thrown before any composition, so this ArgumentException escapes LoadPlugins
            // unchanged.
            if (pluginPath == null || !pluginPath.Exists)
            {
                Logger.WriteDebug("Unable to find Plugin folder at " + pluginPath);
                throw new ArgumentException("LoadPlugins received null or invalid plugin directory.");
            }

            return new StrongNameCatalog(pluginPath.FullName);
        }
    }
}
