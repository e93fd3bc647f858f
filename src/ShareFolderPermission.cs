using System.Security.Principal;
using System;
using System.IO;

namespace DIHelper
{
    public class ShareFolderPermission
    {
         public void CopySharedPermissions(string srcPath, string destPath)
        {
            string sharedFolderUNC = string.Empty, sharedFolderName = string.Empty;

            // Only a folder that is already shared is processed; if it is not shared, or the share
            // lookup fails, nothing is created or changed.
            if (IsFolderShared(srcPath, out sharedFolderUNC, out sharedFolderName))
            {
                ErrorAndTraceHandler.LogTrace("Folder is shared with name " + sharedFolderName);
                // The destination folder must exist before a share can point at it.
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }
                SetSharePermissions(sharedFolderName, srcPath, destPath);
            }
            ErrorAndTraceHandler.LogTrace("Out CopySharedPermissions()");
        }

        public void RemoveShare(string path)
        {
            string shareName = string.Empty;

            try
            {
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_share WHERE path ='" + path.Replace("\\", "\\\\").Replace("'", "\\'") + "'");

                System.Management.ManagementObjectCollection collection = searcher.Get();

                if (collection != null)
                {
                    // Every share on the path is deleted, not only the first, so a folder shared
                    // under several names loses all of them.
                    foreach (System.Management.ManagementObject managementObj in collection)
                    {
                        //	If more than one share exists.
                        shareName = managementObj["Name"] as string;
                        ErrorAndTraceHandler.LogTrace("RemoveShare with name: " + shareName);
                        managementObj.InvokeMethod("delete", null, null);
                        ErrorAndTraceHandler.LogTrace("Trying to remove share with name " + shareName);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorAndTraceHandler.LogTrace(string.Format("Error in Remove share; Message :: {0}", e.Message));
            }
        }

        /// <summary>
        /// Creates a shared folder with given permissions and path for the current account.
        /// </summary>
        /// <param name="sharedFolderName"></param>
        /// <param name="srcPath"></param>
        /// <param name="destPath"></param>
        private void SetSharePermissions(string sharedFolderName, string srcPath, string destPath)
        {
            try
            {
                ErrorAndTraceHandler.LogTrace("Inside SetSharePermissions...");
                //	Get the shared folder management object from already shared folder.
                System.Management.ManagementObject sharedFolderObject = GetSharedFolderObject(sharedFolderName);

                if (sharedFolderObject == null)
                {
                    ErrorAndTraceHandler.LogTrace("The shared folder with given name does not exist");
                    return;
                }
                //	Get the security settings object of the shared folder.
                System.Management.ManagementBaseObject securitySettingsOfFolder =
                        sharedFolderObject.InvokeMethod("GetSecurityDescriptor", null, null);

                if (securitySettingsOfFolder == null)
                {
                    ErrorAndTraceHandler.LogTrace(String.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Error extracting security descriptor of the shared path {0}.",
                    sharedFolderName));
                    return;
                }

                // A ReturnValue of 0 means the descriptor was read; any other code stops the
                // operation before anything is changed.
                Int32 returnCode = Convert.ToInt32(securitySettingsOfFolder.Properties["ReturnValue"].Value);
                if (returnCode != 0)
                {
                    ErrorAndTraceHandler.LogTrace(String.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Error extracting security descriptor of the shared path {0}. Error Code{1}.",
                    sharedFolderName, returnCode.ToString()));
                    return;
                }
                //	Get discretionary access control list.
                //	Discretionary ACL determines permissions that are granted or denied to a user or group.
                //	System ACL determine which security events are audited for users and groups.
                System.Management.ManagementBaseObject securityDescriptor =
                 securitySettingsOfFolder.Properties["Descriptor"].Value as System.Management.ManagementBaseObject;

                //	Get all DACL (Discretionary Access Control List) properties in the array.
                //	Add the user as a new entry to the array.
                Int32 arraySizeCounter = 0;
                // A share without a DACL returns null here rather than an empty array.
                System.Management.ManagementBaseObject[] dacl = securityDescriptor.Properties["DACL"].Value as System.Management.ManagementBaseObject[];
                if (dacl == null)
                {
                    //	If no dacl present create 1 sized array of object.
                    dacl = new System.Management.ManagementBaseObject[1];
                }
                else
                {
                    //	If dacl is present increment the size of ManagementBaseObject array by 1.
                    arraySizeCounter = dacl.Length;
                    // Array.Resize copies the existing entries into a new array one longer; the
                    // extra slot stays null until the user's entry is stored in it below.
                    Array.Resize<System.Management.ManagementBaseObject>(ref dacl, dacl.Length + 1);
                }

                //	Get the current user's account details
                System.Management.ManagementObject machineAccountDetails = GetUserAccountObject();

                //	Get security identifier details of the current user.
                System.Management.ManagementObject securityIdentifier =
                    new System.Management.ManagementObject("Win32_SID.SID='" + (string)machineAccountDetails.Properties["SID"].Value + "'");
                securityIdentifier.Get();

                //	Create trustee using security identifer of the current used.
                System.Management.ManagementObject trustee = CreateTrustee(securityIdentifier);

                //	Create access control list entry object.
                System.Management.ManagementObject accessControlEntry = CreateAccessControlEntry(trustee, false);

                // The new entry goes in the last slot: index 0 when there was no DACL, otherwise
                // the old length, so with 3 existing entries the resized array has 4 and the
                // user's entry lands at index 3 after the untouched originals.
                dacl[arraySizeCounter] = accessControlEntry;
                securityDescriptor.Properties["DACL"].Value = dacl;

                //	Get the security descriptor, add the ACL entry to it.
                //	Get the folder create parameters.
                System.Management.ManagementBaseObject folderParameters = sharedFolderObject.GetMethodParameters("SetSecurityDescriptor");
                folderParameters["Descriptor"] = securityDescriptor;
                // The updated descriptor is written back to the existing share before it is
                // removed, and the same descriptor object is then passed to Create, so the new
                // share gets the old entries plus the current user.
                sharedFolderObject.InvokeMethod("SetSecurityDescriptor", folderParameters, null);

                //	Revoke the share folder.
                RemoveShare(srcPath);

                //	Share the folder with new permissions.
                try
                {
                    CreateSharedFolderWithUserPermissions(securityDescriptor, sharedFolderName, destPath);
                }
                catch
                {
                    // The old share is already removed, so the source folder is shared again
                    // before the failure is logged below.
                    CreateSharedFolderWithUserPermissions(securityDescriptor, sharedFolderName, srcPath);
                    throw;
                }

            }
            catch (Exception exception)
            {
                ErrorAndTraceHandler.LogError(String.Format(
                    "Error in setting the shared permission, Exception Type: {0}, Message :: {1}",
                    exception.GetType(), exception.Message));
            }

            ErrorAndTraceHandler.LogTrace("Outside SetSharePermissions...");
        }
        /// <summary>
        /// Method is to check whether the given directory is shared or not.
        /// </summary>
        /// <param name="local">Folder to be checked</param>
        /// <param name="unc">UNC path of the local directory</param>
        /// <param name="sharedName">shared name of users fo local folder</param>
        /// <returns></returns>
        private bool IsFolderShared(string local, out string unc, out string sharedName)
        {
            ErrorAndTraceHandler.LogTrace("Inside IsFolderShared...");
            bool isShared = false;
            unc = string.Empty;
            sharedName = string.Empty;
            try
            {
                // The exception is caught below, so an empty path gives false rather than reaching
                // the caller.
                if (string.IsNullOrEmpty(local))
                {
                    throw new ArgumentNullException("local");
                }
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_share WHERE path ='" + local.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                System.Management.ManagementObjectCollection collection = searcher.Get(); // WMI collection of Win32_Share where path = local
                // Only the first share found is used; further shares on the same path are just
                // logged below.
                foreach (System.Management.ManagementObject managementObj in collection)
                {
                    sharedName = managementObj["Name"] as string;
                    // The UNC path is built as \\MACHINE\ShareName, for example \\PC01\Data.
                    unc = @"\\" + System.Environment.MachineName + @"\" + sharedName;
                    isShared = true;
                    break;
                }
                if (collection.Count > 1)
                {
                    ErrorAndTraceHandler.LogTrace(string.Format("Found multiple instance of folder {1}{0}sharedName: {2}{0}unc: {3}"
                                                                    , Environment.NewLine, local, sharedName, unc));
                }
            }
            catch (Exception e)
            {
                ErrorAndTraceHandler.LogTrace(string.Format("Error in checking the folder is shared or not; Message::{0}", e.Message));
            }
            ErrorAndTraceHandler.LogTrace(string.Format("Outside IsFolderShared for folder {1}{0}sharedName: {2}{0}unc: {3}"
                                        , Environment.NewLine, local, sharedName, unc));
            return isShared;
        }

        /// <summary>
        /// Returns the shared folder object with the given name.
        /// </summary>
        /// <param name="sharedFolderName"></param>
        /// <returns></returns>
        private System.Management.ManagementObject GetSharedFolderObject(string sharedFolderName)
        {
            System.Management.ManagementObject sharedFolder = null;
            try
            {
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                "Select * from Win32_LogicalShareSecuritySetting where Name = '" + sharedFolderName.Replace("\\", "\\\\").Replace("'", "\\'") + "'");

                System.Management.ManagementObjectCollection sharedFoldersCollection = searcher.Get();

                // Win32_LogicalShareSecuritySetting is looked up by share name, which the security
                // methods need; null is returned when no match is found or the query fails.
                if (sharedFoldersCollection.Count > 0)
                {
                    foreach (System.Management.ManagementObject folderObject in sharedFoldersCollection)
                    {
                        sharedFolder = folderObject;
                        break;
                    }
                }
            }
            catch (Exception exp)
            {
                ErrorAndTraceHandler.LogTrace(string.Format("Errro in getting shared folder object {0}", exp.Message));
            }
            return sharedFolder;
        }

        /// <summary>
        /// Returns the local user account object
        /// </summary>
        /// <returns></returns>
        private System.Management.ManagementObject GetUserAccountObject()
        {
            System.Management.ManagementObject userAccount = null;
            try
            {
                // The account is matched on both user name and domain so the SID belongs to the
                // running user.
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                string.Format("select * from Win32_Account where Name = '{0}' and Domain='{1}'",
                    System.Environment.UserName.Replace("\\", "\\\\").Replace("'", "\\'"),
                    System.Environment.UserDomainName.Replace("\\", "\\\\").Replace("'", "\\'")));

                System.Management.ManagementObjectCollection accountsCollection = searcher.Get();

                if (accountsCollection.Count > 0)
                {
                    foreach (System.Management.ManagementObject accountObject in accountsCollection)
                    {
                        userAccount = accountObject;
                        break;
                    }
                }
            }
            catch (Exception exp)
            {
                ErrorAndTraceHandler.LogTrace(string.Format("Error in getting the user account object, {0}", exp.Message));
            }
            return userAccount;
        }

        /// <summary>
        /// Returns the SID of the given user account object.
        /// </summary>
        /// <param name="userAccountObject"></param>
        /// <returns></returns>
        private System.Management.ManagementObject GetAccountSecurityIdentifier(System.Management.ManagementBaseObject userAccountObject)
        {
            // Loading Win32_SID fills BinaryRepresentation and SidLength, which the trustee needs
            // alongside the SID string.
            System.Management.ManagementObject securityIdentifier =
                    new System.Management.ManagementObject("Win32_SID.SID='" + (string)userAccountObject.Properties["SID"].Value + "'");
            securityIdentifier.Get();
            return securityIdentifier;
        }

        /// <summary>
        /// TRustee represents some object in the system that can perform action on some other object.
        /// </summary>
        /// <param name="securityIdentifierOfUser"></param>
        /// <returns></returns>
        private System.Management.ManagementObject CreateTrustee(System.Management.ManagementObject securityIdentifierOfUser)
        {
            System.Management.ManagementClass trusteeObject = new System.Management.ManagementClass("Win32_Trustee");
            System.Management.ManagementObject trustee = trusteeObject.CreateInstance();

            trustee.Properties["Domain"].Value = Environment.UserDomainName; //	Get the Logged in user domain.
            trustee.Properties["Name"].Value = Environment.UserName;         //	Get the logged in user name.
            // The trustee carries the SID both as bytes and as text, together with its length.
            trustee.Properties["SID"].Value = securityIdentifierOfUser.Properties["BinaryRepresentation"].Value;
            trustee.Properties["SidLength"].Value = securityIdentifierOfUser.Properties["SidLength"].Value;
            trustee.Properties["SIDString"].Value = securityIdentifierOfUser.Properties["SID"].Value;
            return trustee;
        }

        /// <summary>
        /// Creates access control list entry for given trustee. allowed or denied entry can be specified.
        /// </summary>
        /// <param name="trustee"></param>
        /// <param name="deny"></param>
        /// <returns></returns>
        private System.Management.ManagementObject CreateAccessControlEntry(System.Management.ManagementObject trustee, Boolean deny)
        {
            System.Management.ManagementClass accessControlEntry = new System.Management.ManagementClass("Win32_ACE");
            if (accessControlEntry == null)
            {
                return null;
            }
            System.Management.ManagementObject aceObject = accessControlEntry.CreateInstance();
            // The value is written as uint so it matches the unsigned type WMI expects for the
            // mask; AceFlags 0 means the entry is not inherited by child objects.
            aceObject.Properties["AccessMask"].Value = 2032127u;
            aceObject.Properties["AceFlags"].Value = 0u;
            // AceType 0 is an allow entry and 1 a deny entry; the only caller passes false, so an
            // allow entry is always added.
            aceObject.Properties["AceType"].Value = (uint)(deny ? 1 : 0); //	Provide deny for 1. else allow.
            aceObject.Properties["Trustee"].Value = trustee;

            return aceObject;
        }

        /// <summary>
        /// Shares a folder with given security permissions and network access path.
        /// </summary>
        private void CreateSharedFolderWithUserPermissions(System.Management.ManagementBaseObject securityDescriptor,
            string sharedFolderName, string destPath)
        {
            System.Management.ManagementClass sharingObject = new System.Management.ManagementClass("Win32_Share");

            //	create the sharing parameter object.
            System.Management.ManagementBaseObject sharingParameters = sharingObject.GetMethodParameters("Create");
            sharingParameters["Name"] = sharedFolderName;
            sharingParameters["Path"] = destPath;
            // Type 0 asks for a plain disk drive share.
            sharingParameters["Type"] = 0;
            sharingParameters["Access"] = securityDescriptor;

            System.Management.ManagementBaseObject returnValue = sharingObject.InvokeMethod("Create", sharingParameters, null);
            // Any nonzero ReturnValue is treated as failure; SetSharePermissions then shares the
            // source folder again and logs the exception.
            if ((uint)returnValue.Properties["ReturnValue"].Value != 0)
            {
                ErrorAndTraceHandler.LogTrace("CreateSharedFolderWithUserPermissions failed : " + returnValue.Properties["ReturnValue"].Value);
                throw new Exception("Unable to share directory.");
            }
        }
    }
}
