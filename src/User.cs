using System;
using System.Text;
using System.Management;
using System.Security.Principal;

namespace DIHelper
{
    /// <summary>
    /// Object to hold user information.
    /// </summary>
    public class User : IComparable
    {
        /// <summary>
        /// ENUMERATION user type
        /// </summary>
        public enum UserType
        {
            /// <summary>
            /// Default type not assigned.
            /// </summary>
            eUserTypeDefault = -1,

            /// <summary>
            /// All users
            /// </summary>
            eUserTypePublic = -2, 

            /// <summary>
            /// Enumeration not initialized.
            /// </summary>
            eUserTypeUnknown = 0, 

            /// <summary>
            /// Normal user with local profile
            /// </summary>
            eUserTypeFull = 1, 

            /// <summary>
            /// User with no profile
            /// </summary>
            eUserTypeNoProfile = 2, 

            /// <summary>
            /// User with roaming profile
            /// </summary>
            eUserTypeRoaming = 3
        };

        private string sName;                   // User name
        private string sDomain;                 // Domain name

        private string sCurrentProfile;         // Current profile path (from registry)
        private string sDefaultProfile;         // Default profile path (on the disk)
        private string sSID;                    // Security ID of the user

        private UserType eUserType;             // Type of user

        /// <summary>
        /// Constructor
        /// </summary>
        public User(
            string domain, 
            string userName, 
            string defaultProfile, 
            string currentProfile,
            string sid,
            UserType ut)
        {
            this.sDomain = domain;
            this.sName = userName;

            this.sDefaultProfile = defaultProfile;
            this.sCurrentProfile = currentProfile;
            this.sSID = sid;
            this.eUserType = ut;
        }

        /// <summary>
        /// Property for user name
        /// </summary>
        public string Name
        {
            get
            {
                return sName;
            }
            set
            {
                sName = value;
            }
        }

        /// <summary>
        /// Property for SID of the user.
        /// Returns: Security ID string
        /// </summary>
        public string SID
        {
            get
            {
                return sSID;
            }
            set
            {
                sSID = value;
            }
        }

        /// <summary>
        /// property for user's domain
        /// </summary>
        public string Domain  
        {
            get
            {
                return sDomain;
            }
            set
            {
                sDomain = value;
            }
        }

        /// <summary>
        /// Returns: Fully Qualified User Name of the user.
        /// </summary>        
        public string FullName
        {
            get
            {
                // A null or empty domain yields the bare name with no leading backslash, e.g.
                // "Bob" rather than "\Bob"; otherwise "CORP\Bob".
                if (!String.IsNullOrEmpty(sDomain))
                    return sDomain + "\\" + sName;
                else
                    return sName;
            }
        }

        /// <summary>
        /// property for the current profile of the user
        /// </summary>
        public string CurrentProfile
        {
            get
            {
                return sCurrentProfile;
            }
            set
            {
                sCurrentProfile = value;
            }
        }

        /// <summary>
        /// property for the default profile of the user
        /// </summary>
        public string DefaultProfile
        {
            get
            {
                return sDefaultProfile;
            }
            set
            {
                sDefaultProfile = value;
            }
        }

        /// <summary>
        /// property for enumerating the user type.
        /// </summary>
        public UserType UserTypeEnumeration
        {
            get
            {
                return eUserType;
            }
            set
            {
                eUserType = value;
            }
        }

        /// <summary>
        /// Sorting of the list based on the name of the user.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // A non-User argument always compares as greater, so this instance sorts before it. A
            // null Name on this instance throws NullReferenceException.
            if(obj is User)
            {
                User that = (User) obj;
                // Uses the culture-sensitive String.CompareTo, so the sort order depends on the
                // current culture and is case-insensitive at the first level.
                return this.Name.CompareTo(that.Name);
            }

            return 1;
        }

        /// <summary>
        /// Checks whether this user is currently logged on to the system.
        /// </summary>
        /// <param name="domain">user's domain</param>
        /// <param name="user">username</param>
        /// <param name="errMsg">Error message for any error while executing this function.</param>
        /// <returns></returns>
        public bool IsUserLoggedIn(
            string domain,
            string user,
            out string errMsg
            )
        {
            ManagementClass mgmtObjClass;
            bool bCurrentlyLoggedOn = false;
            // errMsg stays empty on success, so an empty string means the check completed.
            errMsg = String.Empty;

            // Initialize WMI classes
            mgmtObjClass = new ManagementClass("Win32_Process");
            ManagementObjectCollection colProcesses = null;

            try
            {
                // Get all available process instances.
                colProcesses = mgmtObjClass.GetInstances();
                foreach (ManagementObject objProcess in colProcesses)
                {
                    // Get the process name
                    string processName = objProcess["Name"].ToString();

                    // If the process name if explorer.exe 
                    // then it indicates the user is logged in.
                    if (processName.Equals("explorer.exe"))
                    {

                        // Check who owns this process
                        string[] arrArgs = new string[2];
                        // GetOwner fills the argument array in place: index 0 receives the owner's
                        // user name and index 1 the domain.
                        objProcess.InvokeMethod("GetOwner", arrArgs);
                        // The comparison is exact and case-sensitive, so "bob" does not match
                        // "Bob" even though Windows account names are case-insensitive.
                        if ((arrArgs[0] == user) && (arrArgs[1] == domain))
                        {
                            bCurrentlyLoggedOn = true;
                        }
                    }
                    objProcess.Dispose();
                }
            }
            catch
            {
                // On any failure during the enumeration, the result found so far is returned, and
                // the current-identity check below is skipped.
                errMsg = String.Format(LocalResourceManager.Instance().GetString("IDS_77"));
                return bCurrentlyLoggedOn;
            }
            finally
            {
                if (colProcesses != null)
                    colProcesses.Dispose();
                mgmtObjClass.Dispose();
            }

            string userName = domain + "\\" + user;
            // This covers the caller's own account even when no explorer.exe owned by it was
            // found, for example when the shell is not running.
            if (WindowsIdentity.GetCurrent().Name == userName)
            {
                bCurrentlyLoggedOn = true;
            }

            return bCurrentlyLoggedOn;
        }
    }
}
