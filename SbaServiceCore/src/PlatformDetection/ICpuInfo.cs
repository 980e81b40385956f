/*
 * Defines a CPU description struct with explicit marshaling, and an interface that returns it.
 * Strings marshal as BSTRs, so the struct can be filled across an interop boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace SbaServiceCore.PlatformDetection
{
    /// <summary>
    /// With sequential layout, reordering or retyping any field misaligns it with the producer's
    /// memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CpuInfo
    {
        [MarshalAs(UnmanagedType.U2)]
        public UInt16 Architecture;
        public Int32 NumCpus;
        [MarshalAs(UnmanagedType.BStr)]
        public string ProcessorId;
        [MarshalAs(UnmanagedType.BStr)]
        public string Manufacturer;
        [MarshalAs(UnmanagedType.BStr)]
        public string Caption;
        public UInt16 DataWidth;
        public UInt32 NumCores;
        public UInt32 NumThreads;
        [MarshalAs(UnmanagedType.BStr)]
        public string ProcessorType;
        [MarshalAs(UnmanagedType.BStr)]
        public string Version;
        [MarshalAs(UnmanagedType.BStr)]
        public string CpuId;
    }

    public interface ICpuInfo
    {
        CpuInfo GetCpuInfo();
    }
}
