/*
 * Walks the connected disk resources that mpr.dll reports and maps each one that has a local drive
 * name to its NETRESOURCE data. WNetResource opens an enumeration and reads batches into one
 * unmanaged buffer until WNetEnumResource returns nonzero. A finally block then frees the buffer
 * and closes the handle, and a failed open is logged and gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DIHelper
{
    /// <summary>
    /// Lists the network drives that are connected, from mpr.dll.
    /// </summary>
    public class DrivesManager
    {
        private const int RESOURCE_CONNECTED = 1;
        private const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// The NETRESOURCE structure of mpr.dll.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NetResource
        {
            /// <summary>
            /// Field order and types must match the native structure, because Marshal.SizeOf of
            /// this layout is the stride used to step through the enumeration buffer.
            /// </summary>
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetOpenEnum(int dwScope, int dwType, int dwUsage, IntPtr lpNetResource, out IntPtr lphEnum);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

        [DllImport("mpr.dll")]
        private static extern int WNetCloseEnum(IntPtr hEnum);

        /// <summary>
        /// Returns the connected network drives keyed by their root, e.g. "Z:\", as
        /// DirectoryInfo.Root.FullName gives it.
        /// </summary>
        public static Dictionary<string, NetResource> WNetResource()
        {
            Dictionary<string, NetResource> networkDrives = new Dictionary<string, NetResource>();
            IntPtr hEnum;
            int iResult = WNetOpenEnum(RESOURCE_CONNECTED, RESOURCETYPE_DISK, 0, IntPtr.Zero, out hEnum);
            if (iResult != 0)
            {
                ErrorAndTraceHandler.LogTrace("WNetOpenEnum() failed with error " + iResult);
                return networkDrives;
            }

            // The same 16384-byte buffer is reused for every batch, so each batch's entries are
            // copied out before the next call.
            int iBufferSize = 16384;
            IntPtr pBuffer = Marshal.AllocHGlobal(iBufferSize);
            try
            {
                // Each call fills the buffer with as many entries as fit; ERROR_NO_MORE_ITEMS or
                // any other error ends the walk.
                while (true)
                {
                    // -1 asks for as many entries as fit, and on return iCount holds how many were
                    // written. iSize is reset each time because the call can change it.
                    int iCount = -1;
                    int iSize = iBufferSize;
                    iResult = WNetEnumResource(hEnum, ref iCount, pBuffer, ref iSize);
                    if (iResult != 0)
                    {
                        break;
                    }
                    for (int i = 0; i < iCount; i++)
                    {
                        // Entry i starts at i times the marshaled struct size. With 8-byte
                        // pointers that size is 48 bytes, so the third entry (i = 2) begins at
                        // byte 96.
                        IntPtr pEntry = new IntPtr(pBuffer.ToInt64() + i * Marshal.SizeOf(typeof(NetResource)));
                        NetResource netResource = (NetResource)Marshal.PtrToStructure(pEntry, typeof(NetResource));
                        if (!String.IsNullOrEmpty(netResource.lpLocalName))
                        {
                            // The backslash turns a local name such as Z: into the root form Z:\.
                            // A repeated name overwrites the earlier entry, and entries without a
                            // local name are skipped.
                            networkDrives[netResource.lpLocalName + "\\"] = netResource;
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
                WNetCloseEnum(hEnum);
            }
            return networkDrives;
        }
    }
}
