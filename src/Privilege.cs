using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DIHelper
{
    /// <summary>
    /// Enables one privilege, such as SeBackupPrivilege, in the process token until Revert puts
    /// back the state that Enable found.
    /// </summary>
    public class Privilege
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, out SafeTokenHandle TokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out LUID lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(SafeTokenHandle TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, out TOKEN_PRIVILEGES PreviousState, out int ReturnLength);

        private string m_sPrivilegeName;
        private SafeTokenHandle m_hToken;
        private TOKEN_PRIVILEGES m_PreviousState;

        public Privilege(string privilegeName)
        {
            m_sPrivilegeName = privilegeName;
        }

        /// <summary>
        /// Throws a Win32Exception when the token can't be opened or the privilege isn't held.
        /// </summary>
        public void Enable()
        {
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out m_hToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            TOKEN_PRIVILEGES newState = new TOKEN_PRIVILEGES();
            if (!LookupPrivilegeValue(null, m_sPrivilegeName, out newState.Luid))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            newState.PrivilegeCount = 1;
            newState.Attributes = SE_PRIVILEGE_ENABLED;
            int iReturnLength;
            bool bRes = AdjustTokenPrivileges(m_hToken, false, ref newState, Marshal.SizeOf(typeof(TOKEN_PRIVILEGES)), out m_PreviousState, out iReturnLength);
            // AdjustTokenPrivileges succeeds with ERROR_NOT_ALL_ASSIGNED when the token lacks the
            // privilege.
            int iError = Marshal.GetLastWin32Error();
            if (!bRes || iError == ERROR_NOT_ALL_ASSIGNED)
            {
                throw new Win32Exception(iError);
            }
            ErrorAndTraceHandler.LogTrace("Privilege enabled: " + m_sPrivilegeName);
        }

        /// <summary>
        /// Puts back the state that Enable found and closes the token handle.
        /// </summary>
        public void Revert()
        {
            if (m_hToken == null)
            {
                return;
            }
            TOKEN_PRIVILEGES previousState;
            int iReturnLength;
            // PreviousState lists only what Enable changed, so a privilege that was already
            // enabled stays enabled.
            AdjustTokenPrivileges(m_hToken, false, ref m_PreviousState, Marshal.SizeOf(typeof(TOKEN_PRIVILEGES)), out previousState, out iReturnLength);
            m_hToken.Dispose();
            m_hToken = null;
        }
    }
}
