/*
 * Wraps a Win32 handle so that releasing it calls kernel32 CloseHandle. The base class treats zero
 * and -1 as invalid, so those values are never closed.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace DIHelper
{
     internal sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [DllImport("kernel32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern bool CloseHandle(IntPtr handle);
        
        private SafeTokenHandle()
            : base(true) { }

        internal SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeTokenHandle InvalidHandle
        {
            // Each access builds a new wrapper around zero, and the base class reports it as
            // invalid, so no CloseHandle call is made for it.
            get { return new SafeTokenHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
