namespace UsbBlocker.HardwareLayer
{
    public static class WinConstants
    {
        /// <summary>
        /// A Windows Structure must start on a 4 Byte boundry.  
        /// That means all Windows Structures have a size divisible by 4. 
        /// The C# Compiler pads the AddValue member so that the total size of the structure is 4 bytes. 
        /// All Windows Structures must be 1 Byte aligned.
        /// </summary>
        public const int SetupApiStructPack = 1;

        /// <summary>
        /// DefineWindows Constants
        /// </summary>
        public const int MAX_PATH = 260;
        public const int LINE_LEN = 256;
        public const uint DIGCF_PRESENT = 0x00000002;
        public const uint DIGCF_ALLCLASSES = 0x00000004;
        public const int DIF_PROPERTYCHANGE = 0x00000012;

        public const int DICS_FLAG_GLOBAL = 0x00000001;
        public const int DICS_FLAG_CONFIGSPECIFIC = 0x00000002;

        public const int DICS_ENABLE = 0x00000001;
        public const int DICS_DISABLE = 0x00000002;

        public const int DICS_PROPCHANGE = 3;
        public const int DICS_STOP = 5;
        public const int DICS_START = 4;

        public const uint SPDRP_DEVICEDESC = 0x00000000; // DeviceDesc (R/W) 
        public const uint SPDRP_HARDWAREID = 0x00000001; // HardwareID (R/W) 
        public const uint SPDRP_COMPATIBLEIDS = 0x00000002; // CompatibleIDs (R/W) 
        public const uint SPDRP_SERVICE = 0x00000004; // Service (R/W) 
        public const uint SPDRP_CLASS = 0x00000007; // Class (R--tied to ClassGUID) 
        public const uint SPDRP_CONFIGFLAGS = 0x0000000A; // ConfigFlags (R/W) 
        public const uint SPDRP_CAPABILITIES = 0x0000000F; // Capabilities (R-only) 

        public const int CM_PROB_DEVICE_NOT_THERE = 24;
        public const int CM_PROB_REGISTRY = 0x13;

        /// <summary>
        /// Bit in the devnode status flags that says the problem value is valid.
        /// </summary>
        public const int DN_HAS_PROBLEM = 0x00000400;

        public const int CM_PROB_FAILED_INSTALL = 28;
        public const int CM_PROB_DISABLED = 22;
        public const int CM_PROB_NOT_CONFIGURED = 1;
        public const int CM_PROB_DISABLED_SERVICE = 32;
        public const uint CR_SUCCESS = 0;

        public const int CM_LOCATE_DEVNODE_NORMAL = 0;
        public const int CM_REENUMERATE_ASYNCHRONOUS = 0x00000004;
        public const int CM_REENUMERATE_SYNCHRONOUS = 0x00000001;
        public const int CM_REENUMERATE_RETRY_INSTALLATION = 0x00000002;

        public const uint CM_DEVCAP_UNIQUEID = 0x00000010;

        /// <summary>
        /// SetupDiGetClassDevs returns -1 on failure; the returned handle is compared as Int64 so
        /// the check holds for both 32 and 64 bit processes.
        /// </summary>
        public const long INVALID_HANDLE_VALUE = -1;

        public const uint CR_NO_SUCH_DEVNODE = 13;
    }
}
