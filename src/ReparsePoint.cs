using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DIHelper
{
    /// <summary>
    /// Tells reparse points, such as junctions, apart from plain folders, and reads a junction's
    /// target.
    /// </summary>
    public class ReparsePoint
    {
        private const uint FILE_SHARE_READ_WRITE_DELETE = 0x00000007;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const int MAXIMUM_REPARSE_DATA_BUFFER_SIZE = 16 * 1024;
        private const string NonInterpretedPathPrefix = @"\??\";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// True when the path exists and carries the reparse point attribute; false for a missing
        /// path.
        /// </summary>
        public static bool Exists(string path)
        {
            return (Directory.Exists(path) || File.Exists(path)) && IsReparsePoint(path);
        }

        /// <summary>
        /// As Exists(path); for a junction, targetPath receives the folder it points to, otherwise
        /// it stays empty.
        /// </summary>
        public static bool Exists(string path, out string targetPath)
        {
            targetPath = String.Empty;
            if (!Exists(path))
            {
                return false;
            }

            using (SafeFileHandle handle = CreateFile(path, 0, FILE_SHARE_READ_WRITE_DELETE, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    ErrorAndTraceHandler.LogTrace("ReparsePoint.Exists(). CreateFile failed for " + path + " with error " + Marshal.GetLastWin32Error());
                    return true;
                }

                IntPtr pBuffer = Marshal.AllocHGlobal(MAXIMUM_REPARSE_DATA_BUFFER_SIZE);
                try
                {
                    int iBytesReturned;
                    if (!DeviceIoControl(handle, FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, pBuffer, MAXIMUM_REPARSE_DATA_BUFFER_SIZE, out iBytesReturned, IntPtr.Zero))
                    {
                        ErrorAndTraceHandler.LogTrace("ReparsePoint.Exists(). DeviceIoControl failed for " + path + " with error " + Marshal.GetLastWin32Error());
                        return true;
                    }

                    // REPARSE_DATA_BUFFER: ReparseTag (4 bytes), ReparseDataLength and Reserved
                    // (2 each), then SubstituteNameOffset and SubstituteNameLength (2 each), the
                    // print name fields (4 bytes) and the path buffer at byte 16.
                    uint uReparseTag = (uint)Marshal.ReadInt32(pBuffer, 0);
                    if (uReparseTag == IO_REPARSE_TAG_MOUNT_POINT)
                    {
                        int iOffset = Marshal.ReadInt16(pBuffer, 8);
                        int iLength = Marshal.ReadInt16(pBuffer, 10);
                        byte[] nameBytes = new byte[iLength];
                        Marshal.Copy(new IntPtr(pBuffer.ToInt64() + 16 + iOffset), nameBytes, 0, iLength);
                        targetPath = Encoding.Unicode.GetString(nameBytes);
                        if (targetPath.StartsWith(NonInterpretedPathPrefix))
                        {
                            targetPath = targetPath.Substring(NonInterpretedPathPrefix.Length);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuffer);
                }
            }
            return true;
        }

        /// <summary>
        /// True when the existing file or folder carries the reparse point attribute.
        /// </summary>
        public static bool IsReparsePoint(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
    }
}
