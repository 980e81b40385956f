/*
 * Returns the installer packages embedded in the assembly as byte arrays. Each property read opens
 * the manifest resource again and copies all of it into a new array.
 */
using System.IO;

namespace Companion_Installer.Properties {
    /// <summary>
    /// The installer packages this program carries, embedded in its assembly.
    /// </summary>
    internal static class Resources {
        internal static byte[] Sba4 {
            get { return ReadPayload("Sba4.msi"); }
        }

        internal static byte[] IUM {
            get { return ReadPayload("IUM.msi"); }
        }

        private static byte[] ReadPayload(string name) {
            // The name must match the embedded resource's full name exactly, for example
            // Companion_Installer.Payloads.Sba4.msi.
            using(Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Companion_Installer.Payloads." + name))
            using(var payload = new MemoryStream()) {
                stream.CopyTo(payload);
                return payload.ToArray();
            }
        }
    }
}
