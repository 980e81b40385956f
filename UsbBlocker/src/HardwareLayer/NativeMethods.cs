/*
 * Declares P/Invoke signatures and marshalling layouts for the Windows SetupAPI and Configuration
 * Manager device functions, plus single imports from newdev, winspool and kernel32. The SetupDi
 * calls share a device information set handle returned by SetupDiGetClassDevs, which must be
 * released with SetupDiDestroyDeviceInfoList, and they pick a device by SP_DEVINFO_DATA. The CM_
 * calls take the DevInst value from that structure and return a CONFIGRET code, where 0 means
 * success. Most imports set SetLastError, so Marshal.GetLastWin32Error can read the native error
 * after a failed call.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbBlocker.HardwareLayer
{
    public static class NativeMethods
    {
        /// <summary>
        /// status receives the node's DN_ flags, and probNum receives the problem code when the
        /// node has one.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern int CM_Get_DevNode_Status(out uint status, out uint probNum, uint devInst, int flags);

        /// <summary>
        /// parentDevInst is passed by ref but only written; on success it holds the parent node's
        /// DevInst.
        /// </summary>
        [DllImport("setupapi.dll")]
        internal static extern int CM_Get_Parent(ref uint parentDevInst, uint devInst, int ulFlags);

        /// <summary>
        /// Binds the same native CM_Request_Device_Eject as the next declaration, but takes the
        /// veto type as a raw pointer so IntPtr.Zero can be passed when the reason is not wanted.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "CM_Request_Device_Eject")]
        internal static extern int CM_Request_Device_Eject_NoUi(uint devInst, IntPtr pVetoType, StringBuilder pszVetoName, int ulNameLength, int ulFlags);

        /// <summary>
        /// On a veto, pVetoType receives the reason and pszVetoName receives the blocking
        /// component's name, up to ulNameLength characters, so the StringBuilder needs at least
        /// that capacity.
        /// </summary>
        [DllImport("setupapi.dll")]
        internal static extern int CM_Request_Device_Eject(uint devInst, out PNP_VETO_TYPE pVetoType, StringBuilder pszVetoName, int ulNameLength, int ulFlags);
        /// <summary>
        /// The native veto code is read straight into this enum: TypeUnknown is 0, as is Ok, and
        /// the members after it take 1 upward, so they must stay in this order.
        /// </summary>
        internal enum PNP_VETO_TYPE
        {
            Ok,
            TypeUnknown = Ok,
            LegacyDevice,
            PendingClose,
            WindowsApp,
            WindowsService,
            OutstandingOpen,
            Device,
            Driver,
            IllegalDeviceRequest,
            InsufficientPower,
            NonDisableable,
            LegacyDriver
        }

        /// <summary>
        /// cbSize must be set to the marshalled size of this struct before any SetupDi call fills
        /// it, or the call fails. DevInst is the value the CM_ functions take.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst; // DEVINST handle
            IntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiRemoveDevice(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Runs the DIF_ code given in InstallFunction for one device of the set, using any
        /// parameters stored for it earlier by SetupDiSetClassInstallParams.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiCallClassInstaller
               (UInt32 InstallFunction, IntPtr DeviceInfoSet,
                ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Leads every class-install parameter block; InstallFunction must match the DIF_ code the
        /// parameters belong to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SP_CLASSINSTALL_HEADER
        {
            public Int32 cbSize;           // size=8
            public Int32 InstallFunction;
        }

        /// <summary>
        /// The header is followed by the requested state change, its scope and the hardware
        /// profile, all 32-bit fields with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public Int32 StateChange;
            public Int32 Scope;
            public Int32 HwProfile;
            /// <summary>
            /// Allocating the header here keeps the field from being null when the object is
            /// marshalled.
            /// </summary>
            public SP_PROPCHANGE_PARAMS()
            {
                ClassInstallHeader = new SP_CLASSINSTALL_HEADER();
            }
        }
        /// <summary>
        /// NeedReboot is marshalled as a 4-byte BOOL and set true when a restart is needed. Passing
        /// IntPtr.Zero for DriverInfoData lets Windows pick the best matching driver.
        /// </summary>
        [DllImport("newdev.dll", SetLastError = true)]
        public static extern bool DiInstallDevice
              (IntPtr hParent,
               IntPtr lpInfoSet,
               ref SP_DEVINFO_DATA DeviceInfoData,
               IntPtr DriverInfoData,
               uint Flags,
               [MarshalAs(UnmanagedType.Bool)] ref bool NeedReboot);

        [DllImport("setupapi.dll")]
        internal static extern int CM_Setup_DevNode(uint devInst, uint flag);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiUnremoveDevice(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// ClassInstallParams is a raw pointer, so a parameter object such as SP_PROPCHANGE_PARAMS
        /// must first be copied to unmanaged memory, with its size passed in
        /// ClassInstallParamsSize.
        /// </summary>
        [DllImport("setupapi", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiSetClassInstallParams(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            IntPtr ClassInstallParams,
            int ClassInstallParamsSize);

        [DllImport("setupapi", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiChangeState(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1), not zero, on failure. ClassGuid is a pointer, so
        /// IntPtr.Zero together with the matching flag requests all classes.
        /// </summary>
        [DllImport("Setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(
            IntPtr ClassGuid,
            string Enumerator,
            IntPtr hwndParent,
            uint Flags);

        [DllImport(@"setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr hDevInfo);

        /// <summary>
        /// Returns false with ERROR_NO_MORE_ITEMS once MemberIndex passes the last device, which
        /// ends an enumeration loop that starts at 0.
        /// </summary>
        [DllImport(@"setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, UInt32 MemberIndex,
        ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Called with a null buffer and size 0, this fails but sets RequiredSize, giving the byte
        /// count to allocate for a second call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(
        IntPtr DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        uint Property,
        out UInt32 PropertyRegDataType,
        byte[] PropertyBuffer,
        uint PropertyBufferSize,
        out UInt32 RequiredSize
        );

        /// <summary>
        /// Returns an int rather than bool, so callers test it for non-zero; RequiredSize counts
        /// characters, including the terminator.
        /// </summary>
        [DllImport("SetupAPI.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int SetupDiGetClassDescription(
            ref Guid ClassGuid,
            StringBuilder classDescription,
            int ClassDescriptionSize,
            ref int RequiredSize);

        /// <summary>
        /// When DeviceInstanceIdSize is too small, RequiredSize reports the characters needed,
        /// terminator included.
        /// </summary>
        [DllImport("Setupapi", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInstanceId(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            StringBuilder DeviceInstanceId,
            int DeviceInstanceIdSize,
            out int RequiredSize);

        /// <summary>
        /// hMachine is IntPtr.Zero for the local machine. Unlike CM_Get_DevNode_Status, the results
        /// are ref parameters and must be initialised.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int CM_Get_DevNode_Status_Ex(
            ref uint pulStatus,
            ref uint pulProblemNumber,
            uint dnDevInst,
            uint ulFlags,
            IntPtr hMachine);

        /// <summary>
        /// The explicit ANSI export, with pDeviceID marshalled as a single-byte string. pdnDevInst
        /// is an int, as in CM_Reenumerate_DevNode, not the uint used elsewhere.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern int CM_Locate_DevNodeA(ref int pdnDevInst, String pDeviceID, int ulFlags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int CM_Reenumerate_DevNode(int pdnDevInst, int ulFlags);

        /// <summary>
        /// The three strings are inline fixed buffers of 256 characters, so cbSize must be the
        /// marshalled size of the whole class. DriverVersion packs the four version parts into one
        /// 64-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SP_DRVINFO_DATA
        {
            public int cbSize;
            public int DriverType;
            private IntPtr Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string MfgName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProviderName;
            public System.Runtime.InteropServices.ComTypes.FILETIME DriverDate;
            public long DriverVersion;
        }

        /// <summary>
        /// Capability indices for DeviceCapabilities below; the short backing type matches the
        /// native WORD parameter.
        /// </summary>
        public enum DeviceCapabilitiesFlags : short
        {
            DC_FIELDS = 1,
            DC_PAPERS = 2,
            DC_PAPERSIZE = 3,
            DC_MINEXTENT = 4,
            DC_MAXEXTENT = 5,
            DC_BINS = 6,
            DC_DUPLEX = 7,
            DC_SIZE = 8,
            DC_EXTRA = 9,
            DC_VERSION = 10,
            DC_DRIVER = 11,
            DC_BINNAMES = 12,
            DC_ENUMRESOLUTIONS = 13,
            DC_FILEDEPENDENCIES = 14,
            DC_TRUETYPE = 15,
            DC_PAPERNAMES = 16,
            DC_ORIENTATION = 17,
            DC_COPIES = 18,
            DC_BINADJUST = 19,
            DC_EMF_COMPLIANT = 20,
            DC_DATATYPE_PRODUCED = 21,
            DC_COLLATE = 22,
            DC_MANUFACTURER = 23,
            DC_MODEL = 24,
            DC_PERSONALITY = 25,
            DC_PRINTRATE = 26,
            DC_PRINTRATEUNIT = 27,
            DC_PRINTERMEM = 28,
            DC_MEDIAREADY = 29,
            DC_STAPLE = 30,
            DC_PRINTRATEPPM = 31,
            DC_COLORDEVICE = 32,
            DC_NUP = 33,
        };

        /// <summary>
        /// With outputBuffer set to IntPtr.Zero, it returns only the count or size needed for the
        /// capability; it returns -1 on failure.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern int DeviceCapabilities(string device, string port, DeviceCapabilitiesFlags capability, IntPtr outputBuffer, IntPtr deviceMode);

        /// <summary>
        /// Bound by explicit name to the Unicode export. propertyBuffer is memory the caller
        /// allocates, and requiredSize reports the bytes needed when propertyBufferSize is too
        /// small.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDevicePropertyW", SetLastError = true)]
        public static extern bool SetupDiGetDevicePropertyW(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            [In] ref DEVPROPKEY propertyKey,
            out uint propertyType,
            IntPtr propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize,
            uint flags);
        /// <summary>
        /// Matches the native layout: a format GUID plus a property id within it, which together
        /// select one property.
        /// </summary>
        public struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        /// <summary>
        /// Returns the string's length in characters, not counting the terminator.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int lstrlen(string lpString);
    }
}
