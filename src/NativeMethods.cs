/*
 * Reports the operating system's processor architecture by filling a SYSTEM_INFO structure through
 * GetNativeSystemInfo and mapping its architecture code to the Reflection ProcessorArchitecture
 * enum.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obvilix.Configuration
{
    /// <summary>
    /// Calls into kernel32 that the helper classes share.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Only wProcessorArchitecture is read, but the whole native layout is declared so the call
        /// writes into a structure of the right size. The IntPtr and UIntPtr fields take the
        /// process's pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [DllImport("kernel32.dll")]
        private static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// The processor architecture of the OS, also when a 32-bit process runs on 64-bit Windows.
        /// </summary>
        public static ProcessorArchitecture GetProcessorArchitecture()
        {
            SYSTEM_INFO systemInfo = new SYSTEM_INFO();
            GetNativeSystemInfo(ref systemInfo);
            // Codes 9, 6, 0 and 5 map as the cases show, and any other code gives None rather than
            // an exception.
            switch (systemInfo.wProcessorArchitecture)
            {
                case 9:
                    return ProcessorArchitecture.Amd64;
                case 6:
                    return ProcessorArchitecture.IA64;
                case 0:
                    return ProcessorArchitecture.X86;
                case 5:
                    return ProcessorArchitecture.Arm;
                default:
                    return ProcessorArchitecture.None;
            }
        }
    }
}
