/*
 * On Windows 7, mounts another user's NtUser.Dat hive from a target profile folder under
 * HKEY_USERS. It rewrites the Control Panel\Desktop WallPaper value so that a source folder path
 * in it becomes the target path, then unmounts the hive. SeRestorePrivilege and SeBackupPrivilege
 * are enabled before the load and reverted in the innermost finally block. Registry keys are
 * closed before RegUnLoadKey runs. Failures are logged through ErrorAndTraceHandler and give a
 * false result instead of an exception.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Data;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Security;

namespace DIHelper
{
    public class Win7_WallpaperManager
    {
        /// <summary>
        /// Predefined Win32 handle value for HKEY_USERS, passed as the parent key to RegLoadKey and
        /// RegUnLoadKey.
        /// </summary>
        public const uint HKEY_USERS = 0x80000003;

        /// <summary>
        /// Load the selected hive into the registry.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegLoadKey(uint hKey, string lpSubKey, string lpFile);

        /// <summary>
        /// UnLoad the selected hive from the registry.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegUnLoadKey(uint hKey, string lpSubKey);
        
        /// <summary>
        /// Update the user's wallpaper path in registry.
        /// </summary>
        public static bool UpdateWallpaperPathForUserProfileInRegistry_Win7Only(string source, string target, User user)
        {
            ErrorAndTraceHandler.LogTrace("In GetWallpaperForUserProfileInRegistry...");
            // Any other Windows version returns false before privileges are touched or the hive is
            // loaded.
            if (!Utility.IsWindows7())
            {
                return false;
            }

            // Public profiles are skipped and report no change.
            if (user.UserTypeEnumeration == User.UserType.eUserTypePublic || user.UserTypeEnumeration == User.UserType.eUserTypePublic)
            {
                return false;
            }

            string wallpaperPath = null;
            bool isWallpaperChanged = false;
            string userRegistryFile = System.IO.Path.Combine(target, "NtUser.Dat");
            // Mount name under HKEY_USERS, e.g. user u1 gives u1_NTUSER.
            string hiveName = user.Name + "_NTUSER";

            Privilege restorePrivilege = null;
            Privilege backupPrivilege = null;
            Microsoft.Win32.RegistryKey hiveKey = null;
            Microsoft.Win32.RegistryKey desktopKey = null;
            // Set only after a successful load, so the finally block unloads only a hive that this
            // call mounted.
            bool loaded = false;
            try
            {
                //Load required priviledges
                restorePrivilege = new Privilege("SeRestorePrivilege");
                // RegLoadKey and RegUnLoadKey need both privileges enabled on the calling token.
                restorePrivilege.Enable();

                backupPrivilege = new Privilege("SeBackupPrivilege");
                backupPrivilege.Enable();

                ErrorAndTraceHandler.LogTrace(string.Format("Before RegLoadKey. Name: {0}, Path: {1}", hiveName, userRegistryFile));
                int result = RegLoadKey(HKEY_USERS, hiveName, userRegistryFile);
                ErrorAndTraceHandler.LogTrace("After RegLoadKey... Result: " + result);

                // A nonzero result is a Win32 error code. Loaded stays false, so no unload is
                // tried.
                if (result != 0)
                {
                    ErrorAndTraceHandler.LogTrace("RegLoadKey failed with result code " + result);
                    return false;
                }

                loaded = true;
                // When the profile belongs to the running user, the hive is loaded and unloaded
                // with nothing written, and false is returned.
                if (Environment.UserName != user.Name)
                {
                    //Get Wallpaper path from registry
                    hiveKey = Microsoft.Win32.Registry.Users.OpenSubKey(hiveName, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);
                    // OpenSubKey returns null when the key is missing, which ends the call with
                    // false after the finally cleanup.
                    if (hiveKey == null)
                    {
                        ErrorAndTraceHandler.LogTrace("Failed to open subkey " + hiveName);
                        return false;
                    }

                    desktopKey = hiveKey.OpenSubKey(@"Control Panel\Desktop", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);

                    if (desktopKey == null)
                    {
                        ErrorAndTraceHandler.LogTrace(string.Format("Failed to open subkey {0}\\Control Panel\\Desktop", hiveName));
                        return false;
                    }

                    // A missing or non-string value gives null, which skips the write.
                    wallpaperPath = desktopKey.GetValue("WallPaper") as string;
                    ErrorAndTraceHandler.LogTrace("Current Wallpaper path : " + wallpaperPath);
                    if (!String.IsNullOrEmpty(wallpaperPath))
                    {
                        // Lowercasing both sides makes the match case-insensitive. The value is
                        // written back lowercased even when nothing is replaced.
                        wallpaperPath = wallpaperPath.ToLower();

                        //Logs
                        string logMsg = "FormMain::Wallpaper path before updation {0} {1} {0} Source Path: {2} {0} Target Path: {3}";
                        object[] args = new object[] { System.Environment.NewLine, wallpaperPath, source, target };
                        ErrorAndTraceHandler.LogTrace(string.Format(logMsg, args));

                        //Checking whether profile has custom wallpaper
                        if (wallpaperPath.Contains(source.ToLower()))
                        {
                            wallpaperPath = wallpaperPath.Replace(source.ToLower(), target.ToLower());
                        }

                        //Log After
                        ErrorAndTraceHandler.LogTrace("FormMain::Wallpaper path after updation " + wallpaperPath);

                        //Update new wallpaper path
                        desktopKey.SetValue("WallPaper", wallpaperPath);
                        // Set whenever a non-empty value was written, whether or not the source
                        // path matched.
                        isWallpaperChanged = true;
                    }

                    // Nulling after close keeps the finally block from closing these keys again.
                    desktopKey.Close();
                    desktopKey = null;
                    hiveKey.Close();
                    hiveKey = null;
                }
            }
            catch (Exception exp)
            {
                // The exception is not rethrown. The method returns whatever isWallpaperChanged
                // held at that point.
                ErrorAndTraceHandler.LogTrace("Error in getting wallpaper path for user, " + user.FullName + ". Details: " + exp.Message);
            }
            finally
            {
                try
                {
                    // Both keys are closed before RegUnLoadKey, because the unload fails while
                    // handles into the hive are open.
                    if (loaded)
                    {
                        if (hiveKey != null)
                        {
                            hiveKey.Close();
                            hiveKey = null;
                        }
                        if (desktopKey != null)
                        {
                            desktopKey.Close();
                            desktopKey = null;
                        }
                        ErrorAndTraceHandler.LogTrace("Before RegUnloadKey. Name: " + hiveName);
                        // The result is only logged. A failed unload leaves the hive mounted and
                        // does not change the return value.
                        int unloadKeyRetVal = RegUnLoadKey(HKEY_USERS, hiveName);
                        ErrorAndTraceHandler.LogTrace("After RegUnloadKey. Result: " + unloadKeyRetVal);
                    }
                }
                catch (Exception exp)
                {
                    ErrorAndTraceHandler.LogTrace("Failed to unload key. Name: " + hiveName + ". Details: " + exp.Message);
                }
                finally
                {
                    // This sits in an inner finally, so privileges are reverted even if unloading
                    // throws. The null checks cover a failure before a Privilege was constructed.
                    if (restorePrivilege != null)
                    {
                        restorePrivilege.Revert();
                        restorePrivilege = null;
                    }
                    if (backupPrivilege != null)
                    {
                        backupPrivilege.Revert();
                        backupPrivilege = null;
                    }
                }
            }
            ErrorAndTraceHandler.LogTrace("Out GetWallpaperForUserProfileInRegistry...");
            return isWallpaperChanged;
        }
    }
}
