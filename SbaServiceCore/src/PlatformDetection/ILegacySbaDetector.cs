/*
 * Defines interop-marshaled details of a legacy install: whether it is installed, its directory
 * and its path.
 */
using System.Runtime.InteropServices;

namespace SbaServiceCore.PlatformDetection
{
    [StructLayout(LayoutKind.Sequential)]
    public struct AppInfo
    {
        /// <summary>
        /// I1 marshals the bool as one byte instead of the default four-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool IsAppInstalled;
        [MarshalAs(UnmanagedType.BStr)]
        public string AppInstallDirectory;
        [MarshalAs(UnmanagedType.BStr)]
        public string AppPath;
    }

    public interface ILegacySbaDetector
    {
        AppInfo GetLegacySbaAppInfo();
    }
}
