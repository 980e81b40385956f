/*
 * Returns the two installers embedded in the assembly as byte arrays. Every property read copies
 * the whole manifest resource into a new array.
 */
using System.IO;

namespace OEM_Installer.Properties
{
    /// <summary>
    /// The installers this program carries, embedded in its assembly.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Sba3_1
        {
            // The full resource name read here is OEM_Installer.Payloads.Sba3_1, with no file
            // extension.
            get { return ReadPayload("Sba3_1"); }
        }

        internal static byte[] Companion
        {
            get { return ReadPayload("Companion"); }
        }

        private static byte[] ReadPayload(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("OEM_Installer.Payloads." + name))
            using (var payload = new MemoryStream())
            {
                stream.CopyTo(payload);
                return payload.ToArray();
            }
        }
    }
}
