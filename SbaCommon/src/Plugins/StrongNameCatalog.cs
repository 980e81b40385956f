using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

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
                // SequenceEqual. A file that carries the key must also carry a signature made with it.
                if (assemblyName != null && 
                    assemblyName.GetPublicKey() != null && 
                    assemblyName.GetPublicKey().SequenceEqual(publicKey) &&
                    HasValidStrongNameSignature(file, publicKey))
                {
                    // The assembly is loaded only after its key and signature match, so other
                    // files are never loaded into MEF.
                    _aggregateCatalog.Catalogs.Add(new AssemblyCatalog(file));
                }
           }
        }
    
        /// <summary>
        /// Hashes the file as a strong-name signer does (the headers with the checksum and the
        /// certificate table entry zeroed, then every section's data without the signature blob)
        /// and checks the signature blob against that hash with the public key. The public key
        /// starts with a 12-byte header naming the hash algorithm; only SHA1 is accepted.
        /// </summary>
        private static bool HasValidStrongNameSignature(string file, byte[] publicKey)
        {
            const int Sha1AlgorithmId = 0x8004;
            try
            {
                byte[] image = File.ReadAllBytes(file);
                int peHeader = BitConverter.ToInt32(image, 0x3C);
                int sectionCount = BitConverter.ToUInt16(image, peHeader + 6);
                int optionalHeader = peHeader + 24;
                int sectionTable = optionalHeader + BitConverter.ToUInt16(image, peHeader + 20);
                int dataDirectories = optionalHeader + (BitConverter.ToUInt16(image, optionalHeader) == 0x20B ? 112 : 96);

                // Maps an address in the loaded image to its offset in the file.
                Func<int, int> fileOffset = address =>
                {
                    for (int section = sectionTable; section < sectionTable + sectionCount * 40; section += 40)
                    {
                        int start = BitConverter.ToInt32(image, section + 12);
                        if (address >= start && address < start + BitConverter.ToInt32(image, section + 16))
                        {
                            return address - start + BitConverter.ToInt32(image, section + 20);
                        }
                    }
                    throw new BadImageFormatException("Address outside every section", file);
                };
                int cliHeader = fileOffset(BitConverter.ToInt32(image, dataDirectories + 14 * 8));
                int signatureSize = BitConverter.ToInt32(image, cliHeader + 36);
                if (signatureSize == 0 || BitConverter.ToInt32(publicKey, 4) != Sha1AlgorithmId)
                {
                    return false;
                }
                int signatureStart = fileOffset(BitConverter.ToInt32(image, cliHeader + 32));

                byte[] headers = new byte[sectionTable + sectionCount * 40];
                Array.Copy(image, headers, headers.Length);
                Array.Clear(headers, optionalHeader + 64, 4);
                Array.Clear(headers, dataDirectories + 4 * 8, 8);

                using (var sha1 = SHA1.Create())
                using (var rsa = new RSACryptoServiceProvider())
                {
                    sha1.TransformBlock(headers, 0, headers.Length, null, 0);
                    for (int section = sectionTable; section < headers.Length; section += 40)
                    {
                        int start = BitConverter.ToInt32(image, section + 20);
                        int end = start + BitConverter.ToInt32(image, section + 16);
                        if (signatureStart >= start && signatureStart < end)
                        {
                            sha1.TransformBlock(image, start, signatureStart - start, null, 0);
                            start = signatureStart + signatureSize;
                        }
                        sha1.TransformBlock(image, start, end - start, null, 0);
                    }
                    sha1.TransformFinalBlock(new byte[0], 0, 0);

                    // The blob holds the signature least significant byte first.
                    byte[] signature = new byte[signatureSize];
                    Array.Copy(image, signatureStart, signature, 0, signatureSize);
                    Array.Reverse(signature);
                    rsa.ImportCspBlob(publicKey.Skip(12).ToArray());
                    return rsa.VerifyHash(sha1.Hash, CryptoConfig.MapNameToOID("SHA1"), signature);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is BadImageFormatException ||
                                       ex is CryptographicException || ex is IOException)
            {
                return false;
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
