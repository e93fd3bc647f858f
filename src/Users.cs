using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using System.Security.Principal;


namespace DIHelper
{
    /// <summary>
    /// Class to detect users on a machine.
    /// </summary>
    public class Users
    {
        private ArrayList users;
        private string m_DefaultProfilesDirectory = "";

        /// <summary>
        /// A zero handle tells the WTS functions to act on the local server.
        /// </summary>
        static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        // used for Win32 api call
        internal enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        // used for Wts api call
        private struct WTS_PROCESS_INFO
        {
            public int SessionId;
            public int ProcessId;
            public IntPtr pProcessName;
            public IntPtr pUserSid;
        }

        // Wts api call
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern private bool WTSEnumerateProcesses(
            IntPtr hServer,
            int Reserved,
            int Version,
            ref IntPtr ppProcessInfo,
            ref int pCount);
        
        // Wts api call
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern private void WTSFreeMemory(IntPtr pMemory);
        
        // Win32 api call
        [DllImport("advapi32.DLL", SetLastError = true, 
            CharSet=CharSet.Unicode)]
        static extern private bool LookupAccountSid(
            string lpSystemName, 
            IntPtr lpSid, 
            StringBuilder lpName, 
            ref int cchName, 
            StringBuilder lpReferencedDomainName, 
            ref int cchReferencedDomainName, 
            out SID_NAME_USE peUse);
        
        // Win32 api call
        [DllImport("advapi32.dll", SetLastError = true, CharSet=CharSet.Unicode)]
        static extern private bool ConvertStringSidToSid(
            StringBuilder lbBuffer,
            out IntPtr ptrSid);

        // Win32 api call
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern private IntPtr LocalFree(IntPtr hMem);

        /// Property that sets or Gets the profiles directory for the current user.
        public string DefaultProfilesDirectory
        {
            get
            {
                return m_DefaultProfilesDirectory;
            }
            set
            {
                m_DefaultProfilesDirectory = value;
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Users()
        {
            users = new ArrayList();
        }

        /// <summary>
        /// Fills the list of users on the machine from the registry.
        /// </summary>
        public bool GetAllUsersFromSystem()
        {
            bool bResult = false;

            // This is read before the registry walk because every added user's default profile
            // path is combined with it.
            string sDefaultUserPath = XMLConfig.GetDefaultUserPath();
            RegistryKey regKeyMain = Registry.LocalMachine;
            // This opens read-only and is closed after the walk. A null result, meaning the key is
            // missing, makes the method return false.
            RegistryKey regProfileList = regKeyMain.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList");

            if (regProfileList != null)
            {
                // Go through the list of users
                // The sub keys contains SID of the user.
                foreach(string userKeyValue in regProfileList.GetSubKeyNames())
                {
                    {
                        // A key longer than 10 characters holds a user SID, e.g.
                        //"S-1-5-21-1111111111-2222222222-3333333333-1001"
                        if (userKeyValue.Length > 10)
                        {
                            // This value is replaced by the out parameter, and the native SID it
                            // receives is released with LocalFree once the account is looked up.
                            IntPtr ptrSID = new System.IntPtr();
                            StringBuilder sb = new StringBuilder(userKeyValue);
                            
                            // convert the SID string to the SID pointer
                            bResult = Users.ConvertStringSidToSid(sb,  out ptrSID);

                            if (bResult)
                            {
                                // With zero sizes, the first call fails and only reports the
                                // required lengths, including the terminator, in cchName and
                                // cchRefDomainName.
                                int cchName =0; int cchRefDomainName = 0;
                                SID_NAME_USE sidType = new SID_NAME_USE();
                                StringBuilder sbName = new StringBuilder();
                                StringBuilder sbRefDomainName = new StringBuilder();
                                
                                // Get the buffer length required
                                Users.LookupAccountSid(null, ptrSID, sbName,
                                    ref cchName, sbRefDomainName, ref cchRefDomainName, out sidType);

                                // get the buffers and get the name and domain name
                                // for the user corresponding to the SID
                                sbName = new StringBuilder(cchName);
                                // Both buffers must be rebuilt with the reported capacities before
                                // the second call; otherwise the name cannot be written.
                                sbRefDomainName = new StringBuilder(cchRefDomainName);

                                // If the account cannot be resolved, for example a deleted
                                // account, the buffers stay empty and the placeholders below are
                                // used.
                                Users.LookupAccountSid(null, ptrSID, sbName,
                                    ref cchName, sbRefDomainName, 
                                    ref cchRefDomainName, out sidType);
                                Users.LocalFree(ptrSID);

                                // Placeholders keep every listed SID addable, so a profile whose
                                // account no longer resolves still appears in the list.
                                if (sbName.Length == 0)
                                {
                                    sbName.Append("UNKNOWN-USER");
                                }
                                if (sbRefDomainName.Length == 0)
                                { 
                                    sbRefDomainName.Append("UNKNOWN-DOMAIN");
                                }

                                // get the current profile path for this user
                                // from the registry.
                                RegistryKey regUserKey = regProfileList.OpenSubKey(userKeyValue);
                                try
                                {
                                    // Find the profile path 
                                    foreach (string key in regUserKey.GetValueNames())
                                    {
                                        // Profiles that are in use 
                                        // are stored under the SID.
                                        if (key == "ProfileImagePath")
                                        {
                                            // The default profile path is built from the last
                                            // folder name of this path under the configured
                                            // default-user path. For example, "C:\Users\bob" under
                                            // "D:\Defaults" gives "D:\Defaults\bob".
                                            string profilePath = regUserKey.GetValue(key).ToString();

                                            // Create the directory object
                                            DirectoryInfo di = new DirectoryInfo(profilePath);

                                            AddUser(sbRefDomainName.ToString(), sbName.ToString(),
                                                Path.Combine(sDefaultUserPath, di.Name),
                                                profilePath,
                                                userKeyValue,
                                                User.UserType.eUserTypeFull);
                                        }
                                    }
                                }
                                finally
                                {
                                    // regUserKey can be null if the subkey vanished between
                                    // enumeration and opening; in that case GetValueNames above
                                    // throws before this point.
                                    if (regUserKey != null)
                                        regUserKey.Dispose();
                                }
                            }
                        }
                    }
                }

                // The sort uses User.CompareTo, so entries are ordered by account name only, and
                // users with the same name in different domains stay adjacent.
                if (users.Count > 0)
                    users.Sort();
                regProfileList.Close();
            }
            else
                bResult = false;

            // The result reflects only the last SID conversion attempted, not whether any user was
            // added. It is false when no key passed the length filter.
            return bResult;
        }


        /// <summary>
        /// Adds a user to the users list.
        /// </summary>
        /// <param name="u">User object</param>
        /// <returns>True on success; else return false.</returns>
        private bool AddUser(User u)
        {
            users.Add(u);
            ErrorAndTraceHandler.LogTrace("User = " + u.Domain + "\\" + u.Name);
            ErrorAndTraceHandler.LogTrace("Default Profile path = " + u.DefaultProfile);
            ErrorAndTraceHandler.LogTrace("Current Profile path = " + u.CurrentProfile);

            return true;
        }


        /// <summary>
        /// Adds a user to the users list.
        /// </summary>
        /// <param name="domain">use's domain</param>
        /// <param name="userName">user name</param>
        /// <param name="defaultProfile">default user profile</param>
        /// <param name="currentProfile">current user profile</param>
        /// <param name="sid">user's SID</param>
        /// <param name="type">user type</param>
        /// <returns>true on success; else returns false</returns>
        private bool AddUser(
            String domain, 
            String userName, 
            String defaultProfile, 
            String currentProfile, 
            String sid,
            User.UserType type)
        {
            User u = new User(domain, userName, defaultProfile, currentProfile, sid, type);
            users.Add(u);
            ErrorAndTraceHandler.LogTrace("User = " + u.Domain + "\\" + u.Name);
            ErrorAndTraceHandler.LogTrace("Default Profile path = " + u.DefaultProfile);
            ErrorAndTraceHandler.LogTrace("Current Profile path = " + u.CurrentProfile);

            return true;
        }

        /// <summary>
        /// Returns the number of users on the system.
        /// </summary>
        /// <returns>No of users.</returns>
        public int UserCount()
        {
            return users.Count;
        }

        /// <summary>
        /// Checks whether the user is currently logged on to the system.
        /// </summary>
        /// <param name="domain">user's domain</param>
        /// <param name="user">user name</param>
        /// <returns>true if the user is logged on; else return false</returns>
        public bool IsUserLoggedIn(
            string domain,
            string user
            )
        {
            bool bCurrentlyLoggedOn = false;
            string target = domain + "\\" + user;

            if (WindowsIdentity.GetCurrent().Name == target)
            {
                ErrorAndTraceHandler.LogTrace(WindowsIdentity.GetCurrent().Name +
                    " is currently logged on");
                bCurrentlyLoggedOn = true;
            }

            // Users of other sessions, such as fast user switching or remote desktop, are found as
            // the owners of the processes running in any session.
            IntPtr pProcessInfo = IntPtr.Zero;
            int iCount = 0;
            if (!bCurrentlyLoggedOn && Users.WTSEnumerateProcesses(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref pProcessInfo, ref iCount))
            {
                int iSize = Marshal.SizeOf(typeof(WTS_PROCESS_INFO));
                for (int i = 0; i < iCount && !bCurrentlyLoggedOn; i++)
                {
                    WTS_PROCESS_INFO processInfo = (WTS_PROCESS_INFO)Marshal.PtrToStructure(
                        new IntPtr(pProcessInfo.ToInt64() + i * iSize), typeof(WTS_PROCESS_INFO));
                    int cchName = 256; int cchRefDomainName = 256;
                    StringBuilder sbName = new StringBuilder(cchName);
                    StringBuilder sbRefDomainName = new StringBuilder(cchRefDomainName);
                    SID_NAME_USE sidType;
                    if (processInfo.pUserSid != IntPtr.Zero &&
                        Users.LookupAccountSid(null, processInfo.pUserSid, sbName, ref cchName,
                            sbRefDomainName, ref cchRefDomainName, out sidType) &&
                        sbRefDomainName.ToString() + "\\" + sbName.ToString() == target)
                    {
                        ErrorAndTraceHandler.LogTrace(target + " is logged on in session " + processInfo.SessionId);
                        bCurrentlyLoggedOn = true;
                    }
                }
                Users.WTSFreeMemory(pProcessInfo);
            }

            return bCurrentlyLoggedOn;
        }

        /// <summary>
        /// Returns the list of users with default and current profile
        /// pointers
        /// </summary>
        /// <returns>List of users.</returns>
        public ArrayList GetUsers()
        {
            // This returns the internal list itself, so changes made by callers affect this
            // instance.
            return users;
        }


        /// <summary>
        /// Returns: default profile directory 
        /// (typically C:\DOCUMENTS AND SETTINGS)
        /// </summary>
        /// <returns>Profiles Directory</returns>
        public string GetDefaultProfilesDirectory()
        {
            RegistryKey regKeyMain = Registry.LocalMachine;
            using (RegistryKey regProfileList = regKeyMain.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList"))
            {
                if (regProfileList != null)
                {
                    // Go through the values of the profile list key
                    foreach (string key in regProfileList.GetValueNames())
                    {
                        if (key == "ProfilesDirectory")
                        {
                            // The value is returned as stored, which may hold unexpanded environment
                            // variables such as %SystemDrive%.
                            return regProfileList.GetValue(key).ToString();
                        }
                    }
                }
            }

            // An empty string means the key or the value is missing.
            return "";
        }


        /// <summary>
        /// Returns: Directory for the All Users Profile
        /// (typically C:\DOCUMENTS AND SETTINGS\ALLUSERS)
        /// </summary>
        /// <returns>Path of AllUsers profile.</returns>
        public string GetAllUsersProfileDirectory()
        {
            RegistryKey regKeyMain = Registry.LocalMachine;
            using (RegistryKey regProfileList = regKeyMain.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList"))
            {
                if (regProfileList != null)
                {
                    // Go through the values of the profile list key
                    foreach (string key in regProfileList.GetValueNames())
                    {
                        if (key == "AllUsersProfile")
                        {
                            // As with ProfilesDirectory, the value may be unexpanded; it is often just
                            // a folder name rather than a full path.
                            return regProfileList.GetValue(key).ToString();
                        }
                    }
                }
            }

            return "";
        }

        
        /// <summary>
        /// This method gets localized "Everyone" group name.
        /// XP and Windows Server 2003 have built-in Everyone group 
        /// to include all computer accounts and authenticated accounts.
        /// This method is specialized in the "Everyone" group and is not
        /// generalized for other groups.
        /// </summary>
        /// <returns></returns>
        public static string GetEveryoneUserLocalizedName()
        {
            // A well-known SID is looked up so that the name comes back in the system's language
            // instead of a hard-coded "Everyone".
            SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount nTAccount = everyoneSid.Translate(typeof(NTAccount)) as NTAccount;

            // If Translate fails to map the SID it throws, so nTAccount is not null here in
            // practice.
            return nTAccount.ToString();
        }
    }
}
