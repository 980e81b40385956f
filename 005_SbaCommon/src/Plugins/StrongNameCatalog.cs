using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SbaCommon.Plugins
{
    /// <summary>
    /// For verifying full trust
    /// </summary>
    public class StrongNameCatalog : ComposablePartCatalog
    {
        private readonly AggregateCatalog _aggregateCatalog = new AggregateCatalog();
    
        /// <summary>
        /// Locations the and adds the given path if and only if the assembly has a strong name
        /// and that strong name is the same as the assembly that is calling this object
        /// </summary>
        /// <param name="path">The directory, assembly(dll) or other file can give valuable info here
        /// </param>
        public StrongNameCatalog(string path)
        {
            // Add-ons must carry exactly this library's public key; an unsigned library gives null
            // here, and the key check on each file then always fails.
            var publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();

            // Only the top level of the folder is scanned, and any file type is tried.
            foreach(var file in Directory.GetFiles(path))
            {
                AssemblyName assemblyName = null;

                // Non-assembly files throw here, so each file is tried on its own and one bad file
                // cannot stop the scan.
                try
                {
                    assemblyName = AssemblyName.GetAssemblyName(file);
                }

                catch(System.ArgumentException)
                {
                    // this file has an invalid format for an AssemblyName
                }
                catch (System.BadImageFormatException)
                {
                    // this is an error in a managed dll, of which we're looking for, so ignore it
                }

                // Unsigned assemblies have a null public key and are skipped instead of failing
                // SequenceEqual.
                if (assemblyName != null && 
                    assemblyName.GetPublicKey() != null && 
                    assemblyName.GetPublicKey().SequenceEqual(publicKey))
                {
                    // The assembly is loaded only after its key matches, so unmatched files are
                    // never loaded into MEF.
                    _aggregateCatalog.Catalogs.Add(new AssemblyCatalog(file));
                }
           }
        }
    
        /// <summary>
        ///     Full trust object may contain assembly definitions from different catalogs.
        /// </summary>
        public override IQueryable<ComposablePartDefinition> Parts
        {
            get { return _aggregateCatalog.Parts; }
        }
    
        /// <summary>
        /// Gets the exports in all of the aggregate catalog's definition
        /// </summary>
        /// <param name="definition">The full trust definition.</param>
        public override IEnumerable<Tuple<ComposablePartDefinition, ExportDefinition>> GetExports(ImportDefinition definition)
        {
            return _aggregateCatalog.GetExports(definition);
        }
    }
}
