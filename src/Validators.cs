/*
 * Checks whether a source folder and a target location are acceptable, including whether the
 * target drive has room for the source's contents. Each private check takes a path, returns true
 * when it passes, returns a localized message through its out parameter when it fails, and logs
 * that failure. DoValidations_Block_A runs per-path checks and stops at the first failure.
 * DoValidations_Block_B runs checks on a source/target pair. Both record failures in a shared
 * dictionary that maps a path to a list of ScanResultInfo entries. Block_B treats entries already
 * in that dictionary as earlier source errors and skips its target checks, so running Block_A
 * first on the same dictionary changes what Block_B checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;



namespace DIHelper
{
    /// <summary>
    /// Static helper class with no state of its own; every result goes back through return values,
    /// out messages, the caller's dictionary and the error log.
    /// </summary>
    public class Validators
    {
        /// <summary>
        /// Runs the single-path checks in a fixed order and stops at the first one that fails, so
        /// at most one entry is added for this path per call. A true result means errors exist: an
        /// early return gives true, and an exception gives true because the finally block has just
        /// added an entry. Otherwise the method returns whether the dictionary holds any entry,
        /// including entries from earlier calls. bIsSource adds the root-drive and must-exist
        /// checks; bIsNewProfileTargetPath adds only the root-drive check, with its own message.
        /// </summary>
        public static bool DoValidations_Block_A(string path, ref Dictionary<string, List<ScanResultInfo>> dictionaryScanResult, bool bIsSource, bool bIsNewProfileTargetPath = false)
        {
            bool isError = false;
            string sErrorMessage = "";
            // One ScanResultInfo is built up front and filled in by the finally block only if a
            // check failed.
            ScanResultInfo sInfo = new ScanResultInfo();
            try
            {
                // Runs first and also enforces the 247-character limit. On a drive that is not
                // ready it passes, so IsDriveReady further down reports that case instead.
                if (isError = !IsDriveFormatNTFS(path, out sErrorMessage)) { return isError; }
                // Only sources and new-profile targets may not be a bare drive root or a mapped
                // network drive name; other targets may be.
                if (bIsSource || bIsNewProfileTargetPath)
                {
                    if (isError = !IsPathNotRootDrive(path, out sErrorMessage))
                    {
                        if (bIsNewProfileTargetPath)
                        {
                            // Replaces the generic root-drive message with the new-profile
                            // wording, formatted with the path and a newline.
                            sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_219"), path, Environment.NewLine);
                        }
                        return isError;
                    }
                }
                if (isError = !IsPathLengthValid(path, out sErrorMessage)) { return isError; }
                if (bIsSource)
                {
                    // A source must already exist; a target may be missing because Block_B checks
                    // whether it can be created.
                    if (isError = !DirectoryExists(path, out sErrorMessage)) { return isError; }
                }
                if (isError = !IsAbsolutePath(path, out sErrorMessage)) { return isError; }
                if (isError = !IsNotUNCPath(path, out sErrorMessage)) { return isError; }
                if (isError = !IsDriveReady(path, out sErrorMessage)) { return isError; }
                if (isError = !IsDriveTypeFixedOrRemovable(path, out sErrorMessage)) { return isError; }
                if (isError = !IsNotSystemDirectory(path, out sErrorMessage)) { return isError; }
            }
            catch (Exception e)
            {
                // Any exception from a check, for example from building a DriveInfo for a path
                // with no root, becomes a failure whose message wraps the exception text.
                isError = true;
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_42"), e.Message);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the failing check's
                // message is always stored under the path key.
                if (isError)
                {
                    sInfo.ErrorMsg = sErrorMessage;
                    if (dictionaryScanResult.ContainsKey(path))
                    {
                        dictionaryScanResult[path].Add(sInfo);
                    }
                    else
                    {
                        dictionaryScanResult.Add(path, new List<ScanResultInfo>() { sInfo });
                    }
                }
            }

            // Reached only when no check failed or an exception was caught; the result then
            // reflects every entry in the dictionary, not just this call.
            return dictionaryScanResult.Count != 0;
        }

        /// <summary>
        /// Checks a source/target pair and records each failure under the source or the target key,
        /// so one call can add several entries. Source checks and target checks keep separate flags
        /// (isErrorFound and isError), and each chain stops at its first failure while the other
        /// chain goes on. bIsRemoveFolderRedirectionOperation drops both target junction checks.
        /// bSkipSourceValidation drops every source check and the free-space check. Returns true
        /// when the dictionary holds any entry after the checks.
        /// </summary>
        public static bool DoValidations_Block_B(string source, string target, ref Dictionary<string, List<ScanResultInfo>> dictionaryScanResult, bool bIsRemoveFolderRedirectionOperation, bool bSkipSourceValidation = false)
        {
            bool isErrorFound = false;
            bool isError = false;
            bool bIsValidationForSource = false;
            string sErrorMessage = "";
            bool bSourceHasError = false;
            // A non-empty dictionary on entry is taken to mean the source already failed,
            // typically through Block_A, and every target check below is skipped.
            if (dictionaryScanResult.Count != 0)
            {
                bSourceHasError = true;
            }
            try
            {

                //Source validations
                //1) Source is not junctioned
                if (!bSkipSourceValidation)
                {
                    bIsValidationForSource = true;
                    // A source that is itself a reparse point fails; the error is recorded under
                    // the source key.
                    if (isErrorFound = !IsNotJunctioned(source, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }

                //Target validations
                //1)Target is not junctioned
                if (!bSourceHasError && !bIsRemoveFolderRedirectionOperation)
                {
                    // Target junction check; only this one and the target-parent check further
                    // down are skipped for folder-redirection removal.
                    bIsValidationForSource = false;
                    if (isError = !IsNotJunctioned(target, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }

                //2) New location path: We can create target folder, otherwise return error
                if (!bSourceHasError && !isError)
                {
                    bIsValidationForSource = false;
                    // A target that already exists skips the creatability check and goes straight
                    // to the write-access check.
                    if (!Directory.Exists(target))
                    {
                        if (isError = !DirectoryCanBeCreated(target, out sErrorMessage))
                        {
                            // Create error entry
                            AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                        }
                    }
                }

                //3) New location path: Write access OK
                if (!bSourceHasError && !isError)
                {
                    bIsValidationForSource = false;
                    // Also runs for a target that does not exist yet; IsWriteAccessAllowed then
                    // inspects the parent folder.
                    if (isError = !IsWriteAccessAllowed(target, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }


                // Source validations
                //1) Parents of source folder does not have a junction
                if (!isErrorFound && !bSkipSourceValidation)
                {
                    // Runs only if the source itself was not a junction, keeping to one source
                    // error per call.
                    bIsValidationForSource = true;
                    if (isErrorFound = !IsParentNotJunctioned(source, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }

                // The inner test repeats bSourceHasError, so the outer condition only adds the
                // redirection-removal exclusion.
                if (!bSourceHasError && !bIsRemoveFolderRedirectionOperation)
                {
                    //Target Validations
                    //2) Parents of Target folder does not have a junction
                    if (!bSourceHasError && !isError)
                    {
                        bIsValidationForSource = false;
                        if (isError = !IsParentNotJunctioned(target, out sErrorMessage))
                        {
                            // Create error entry
                            AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                        }
                    }
                }


                // Source validations
                //1) Source should not be equal to target
                if (!isErrorFound && !bSkipSourceValidation)
                {
                    bIsValidationForSource = true;
                    // Compares the strings as given, ignoring case; no separators are trimmed
                    // before the comparison.
                    if (isErrorFound = !IsSourceNotEqualToTarget(source, target, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }

                // Source validations
                //2) Source should not be a parent of target
                if (!bSourceHasError && !isErrorFound && !bSkipSourceValidation)
                {
                    bIsValidationForSource = true;
                    // Example: source C:\Data with target C:\Data\Sub. The walk visits C:\Data\Sub
                    // and then C:\Data, which matches the source, so IDS_21 is recorded under the
                    // source key. Unlike the equality check, this one is skipped when the
                    // dictionary already had entries.
                    if (isErrorFound = !IsSourceNotIncludedInTarget(source, target, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }

                // Target validations
                //3) target: we have space available (do this last)
                if (!bSourceHasError && !isError && !bSkipSourceValidation)
                {
                    bIsValidationForSource = false;
                    // Needs both a source to measure and a clean target, and walks the whole
                    // source tree, so it is skipped after any target failure or when source
                    // validation is off.
                    if (isError = !IsTargetLargeEnough(source, target, out sErrorMessage))
                    {
                        // Create error entry
                        AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
                    }
                }
            }
            catch (IOException ex)
            {
                // For IOExceptions the inner exception's message, when present, is appended to the
                // outer message before it is wrapped in the IDS_42 text.
                String sErrorDescription = String.Format("{0} {1}", ex.Message, (ex.InnerException != null) ? ex.InnerException.Message : "");
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_42"), sErrorDescription);

                // The key follows bIsValidationForSource as set by the step that threw, so an
                // exception is filed under the path that step was checking.
                AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
            }
            catch (Exception ex)
            {
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_42"), ex.Message);

                AddErrorToDictionary(source, target, dictionaryScanResult, bIsValidationForSource, sErrorMessage);
            }
            return dictionaryScanResult.Count != 0;

        }

        /// <summary>
        /// Appends one message to the list for the chosen key, creating the list on first use, so
        /// repeated failures for a path collect in order.
        /// </summary>
        private static void AddErrorToDictionary(string source, string target, Dictionary<string, List<ScanResultInfo>> dictionaryScanResult, bool bIsValidationForSource, string sErrorMessage)
        {
            string key = bIsValidationForSource ? source : target;
            ScanResultInfo sInfo = new ScanResultInfo();
            sInfo.ErrorMsg = sErrorMessage;
            if (dictionaryScanResult.ContainsKey(key))
            {
                dictionaryScanResult[key].Add(sInfo);
            }
            else
            {
                dictionaryScanResult.Add(key, new List<ScanResultInfo>() { sInfo });
            }
        }        

        /// <summary>
        /// Fails when the path exactly matches, ignoring case, a mapped network drive name or a
        /// local drive's root name. The network mappings are checked first, and their failure
        /// reuses the network-path message IDS_29.
        /// </summary>
        private static bool IsPathNotRootDrive(string path, out string sErrorMessage)
        {
            bool isValid = true;
            sErrorMessage = "";
            // Only the keys of the returned mapping are used; each is compared with the whole path
            // string.
            Dictionary<string, DrivesManager.NetResource> networkDriveMappings = DrivesManager.WNetResource();
            foreach (string networkDriveMapping in networkDriveMappings.Keys)
            {
                if (networkDriveMapping.Equals(path, StringComparison.CurrentCultureIgnoreCase))
                {
                    sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_29"), path, Environment.NewLine);
                    isValid = false;
                    break;
                }
            }
            if (isValid)
            {
                // DriveInfo.Name includes the trailing backslash, such as C:\, so C:\ is rejected
                // here while C: without a backslash does not match.
                DriveInfo[] localDrives = DriveInfo.GetDrives();
                foreach (DriveInfo localDrive in localDrives)
                {
                    if (localDrive.Name.Equals(path, StringComparison.CurrentCultureIgnoreCase))
                    {
                        sErrorMessage = LocalResourceManager.Instance().GetString("IDS_30");
                        isValid = false;
                        break;
                    }
                }
            }

            if (!isValid)
            {
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return isValid;

        }

        /// <summary>
        /// Appending a backslash makes Path.GetDirectoryName return the path itself without its
        /// trailing separator, so the path's own length is tested. Example: C:\Data becomes
        /// C:\Data\ and then C:\Data, 7 characters, which passes. For a root such as C:\ the result
        /// is null and the check passes.
        /// </summary>
        private static bool IsPathLengthValid(string path, out string sErrorMessage)
        {
            bool isValid = true;
            sErrorMessage = "";
            string parentFolder = "";
            string fullPath = path;
            if (!fullPath.EndsWith(@"\"))
            {
                fullPath += @"\";
            }
            parentFolder = Path.GetDirectoryName(fullPath);

            // Fails at 247 characters or more; a null or empty result never fails.
            if (!String.IsNullOrEmpty(parentFolder) && parentFolder.Length >= 247)
            {
                sErrorMessage = LocalResourceManager.Instance().GetString("IDS_41");
                isValid = false;
            }
            if (!isValid)
            {
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return isValid;

        }
        /// <summary>
        /// Folder must exist
        /// </summary>
        /// <param name="path"></param>
        /// <param name="sErrorMessage"></param>
        /// <returns>Return true if the folder exists, otherwise it will return false.</returns>
        private static bool DirectoryExists(string path, out string sErrorMessage)
        {
            sErrorMessage = "";
            bool isValid = Directory.Exists(path);
            if (!isValid)
            {
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_27"), path, Environment.NewLine);
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return isValid;

        }

        /// <summary>
        /// Absolute path is required.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="sErrorMessage"></param>
        /// <returns>Return true if the path is absolute path, otherwise it will return false.</returns>
        private static bool IsAbsolutePath(string path, out string sErrorMessage)
        {
            sErrorMessage = "";
            // Path.IsPathRooted also accepts forms such as \folder or C:folder, so this check does
            // not require a drive letter together with a leading separator.
            bool isValid = Path.IsPathRooted(path);
            
            if (!isValid)
            {
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_28"), path);
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return isValid;

        }

        /// <summary>
        /// Path must not be a UNC path or lie on a mapped network drive.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="sErrorMessage"></param>
        /// <returns>Return true if the path is a local path, otherwise it will return false.</returns>
        private static bool IsNotUNCPath(string path, out string sErrorMessage)
        {
            sErrorMessage = "";
            // A leading double backslash marks a UNC path without any lookup.
            bool isNetworkPath = path.StartsWith(@"\\");
            if (!isNetworkPath)
            {
                Dictionary<string, DrivesManager.NetResource> networkDriveMappings = DrivesManager.WNetResource();
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                // For a local-looking path its root, such as Z:\, is compared with the mapped
                // network drive names, so any path on a mapped drive fails.
                DirectoryInfo dirRootInfo = dirInfo.Root;
                if (dirRootInfo != null)
                {
                    foreach (string networkDriveMapping in networkDriveMappings.Keys)
                    {
                        if (networkDriveMapping.Equals(dirRootInfo.FullName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_29"), path, Environment.NewLine);
                            isNetworkPath = true;
                            break;
                        }
                    }
                }
            }

            if (isNetworkPath)
            {
                // Formatted again here so both the UNC case and the mapped-drive case end with the
                // same message.
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_29"), path, Environment.NewLine);
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return !isNetworkPath;

        }

        private static bool IsDriveReady(string path, out string sErrorMessage)
        {
            sErrorMessage = "";
            // Only the path's root decides the result; the folder itself need not exist.
            string driveRoot = Path.GetPathRoot(path);
            DriveInfo drive = new DriveInfo(driveRoot);

            bool isValid = drive.IsReady;
            if (!isValid)
            {
                sErrorMessage = LocalResourceManager.Instance().GetString("IDS_24");
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }

            return isValid;

        }

        /// <summary>
        /// Doubles as a length check: a path of 247 characters or more fails with IDS_41 before the
        /// drive is examined. A drive that is not ready passes, leaving that case to IsDriveReady.
        /// </summary>
        private static bool IsDriveFormatNTFS(string path, out string sErrorMessage)
        {
            bool isValid = false;
            sErrorMessage = "";
            if (!String.IsNullOrEmpty(path) && path.Length >= 247)
            {
                sErrorMessage = LocalResourceManager.Instance().GetString("IDS_41");
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
                return false;
            }


            string driveRoot = Path.GetPathRoot(path);
            DriveInfo drive = new DriveInfo(driveRoot);

            if (!drive.IsReady)
            {
                return true;
            }
            else
            {
                // A switch on a string compares ordinally, so only the exact uppercase NTFS
                // passes; FAT32, exFAT and others fail with IDS_25.
                switch (drive.DriveFormat)
                {
                    case "NTFS":
                        isValid = true;
                        break;

                    default:
                        sErrorMessage = LocalResourceManager.Instance().GetString("IDS_25");
                        break;
                }
                if (!isValid)
                {
                    ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
                }

                return isValid;
            }


        }

        private static bool IsDriveTypeFixedOrRemovable(string path, out string sErrorMessage)
        {
            bool isValid = false;
            sErrorMessage = "";


            string driveRoot = Path.GetPathRoot(path);
            DriveInfo drive = new DriveInfo(driveRoot);

            // Only Fixed and Removable drives pass; Network, CDRom, Ram, NoRootDirectory and
            // Unknown all fail with IDS_26.
            switch (drive.DriveType)
            {
                case DriveType.Removable:
                case DriveType.Fixed:
                    isValid = true;
                    break;

                default:
                    sErrorMessage = LocalResourceManager.Instance().GetString("IDS_26");
                    break;
            }
            if (!isValid)
            {
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }

            return isValid;

        }

        private static string ProgramFilesx86()
        {
            // True for a 64-bit process, or for a 32-bit process under WOW64, where the
            // PROCESSOR_ARCHITEW6432 variable is set; in both cases the x86 program folder is
            // returned. On a 32-bit system the plain ProgramFiles variable is used.
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Rejects the system folder and anything under it, plus exact matches of the Windows
        /// folder and the program-files folders. A drive root has no parent and always passes.
        /// </summary>
        private static bool IsNotSystemDirectory(string path, out string sErrorMessage)
        {
            ErrorAndTraceHandler.LogTrace("IsNotSystemDirectory() - Path = " + path);
            bool isSystemDir = false;
            sErrorMessage = "";

            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The Windows folder is taken as the parent of the system folder rather than read
            // separately.
            string windowsDir = Directory.GetParent(systemDir).FullName;
            string programFiles64Dir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesx86Dir = ProgramFilesx86();

            ErrorAndTraceHandler.LogTrace("IsNotSystemDirectory() - System path = " + systemDir);
            ErrorAndTraceHandler.LogTrace("IsNotSystemDirectory() - Program Files path = " + programFiles64Dir);
            ErrorAndTraceHandler.LogTrace("IsNotSystemDirectory() - Program Files (x86) path = " + programFilesx86Dir);

            DirectoryInfo dirInfo = new DirectoryInfo(path);
            // Example: C:\Windows\System32\Logs fails by prefix and C:\Windows fails by exact
            // match, but C:\Windows\Temp passes because only the system folder is matched by
            // prefix.
            if (dirInfo.Parent != null)
            {
                // Lowercased, so matching is case-insensitive, but no trailing backslash is trimmed.
                string pathDir = dirInfo.FullName.ToLower();

                //Check if the path = C:\Windows
                //Check if the path is inside the system directory
                //Check if the path = C:\Program Files
                //Check if the path = C:\Program Files (x86)
                if (pathDir.StartsWith(systemDir.ToLower())
                    || Object.Equals(pathDir, windowsDir.ToLower())
                    || Object.Equals(pathDir, programFiles64Dir.ToLower())
                    || Object.Equals(pathDir, programFilesx86Dir.ToLower()))
                {
                    isSystemDir = true;
                }
            }

            if (isSystemDir)
            {
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_20"), Environment.NewLine);
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return !isSystemDir;
        }

        private static bool IsNotJunctioned(string path, out string sErrorMessage)
        {

            sErrorMessage = "";
            string reparsePointTargetPath = String.Empty;
            // The junction's target path is returned through the out argument but only the yes/no
            // answer is used here.
            bool isJunctioned = ReparsePoint.Exists(path, out reparsePointTargetPath);
            if (isJunctioned)
            {
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_31"), path, Environment.NewLine);
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }

            return !isJunctioned;

        }

        /// <summary>
        /// Returns true only when the source is a reparse point whose reported target is exactly
        /// destPath, compared case-sensitively with no normalization. It never sets an error
        /// message.
        /// </summary>
        private static bool IsSourceFolderJunctionedToTarget(string srcPath, string destPath, out string sErrorMessage)
        {
            sErrorMessage = "";
            string reparsePointTargetPath = String.Empty;
            bool isJunctionedtoDestPath = false;
            bool isJunctioned = ReparsePoint.Exists(srcPath, out reparsePointTargetPath);
            if (isJunctioned)
            {
                isJunctionedtoDestPath = Object.Equals(destPath, reparsePointTargetPath);
            }

            return isJunctionedtoDestPath;
        }
        /// <summary>
        /// Decides whether the target folder could be created by reading the access rules of its
        /// direct parent, inherited rules included. A Deny rule that applies to the current user,
        /// Everyone, or one of the user's groups makes it fail, whatever rights the rule covers.
        /// </summary>
        private static bool DirectoryCanBeCreated(string path, out string sErrorMessage)
        {
            bool bHasPermission = true;
            sErrorMessage = "";

            DirectoryInfo parent = null;
            string parentFullName = string.Empty;
            try
            {
                parent = Directory.GetParent(path);
                // A path with no parent, such as a drive root, is accepted without reading any
                // rules.
                if (parent == null)
                {
                    return true;
                }
                parentFullName = parent.FullName;

                DirectorySecurity security = new DirectorySecurity(parentFullName, AccessControlSections.Access);
                AuthorizationRuleCollection acl = security.GetAccessRules(true, true, typeof(NTAccount));

                foreach (FileSystemAccessRule rule in acl)
                {
                    // The loop does not stop at the first match, so every matching Deny rule is
                    // logged and the message is formatted again.
                    if (rule.AccessControlType == AccessControlType.Deny
                            && Validators.IsCurrentUserOrGroupConsiderable(rule))
                    {
                        sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_159"), path);
                        ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
                        Utility.LogFileAccessInformation(parentFullName);
                        bHasPermission = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example while reading the parent's access rules, also counts
                // as a failure with the same message, but it is logged only as a trace.
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_159"), path);
                ErrorAndTraceHandler.LogTrace("Exception in DirectoryCanBeCreated(). Details: " + ex.Message);
                bHasPermission = false;
            }
            return bHasPermission;
        }

        /// <summary>
        /// Fails when a Deny rule on the folder applies to the current user, Everyone, or one of
        /// the user's groups. A missing folder is replaced by its parent first. If neither exists
        /// the check passes, and exceptions from reading the rules reach the caller.
        /// </summary>
        private static bool IsWriteAccessAllowed(string path, out string sErrorMessage)
        {

            bool bHasPermission = true;
            sErrorMessage = "";
            try
            {
                // Errors while finding the parent are ignored, and the original path is kept.
                if (!Directory.Exists(path))
                {
                    DirectoryInfo parent = Directory.GetParent(path);
                    if (parent != null)
                    {
                        path = parent.FullName;
                    }
                }
            }
            catch (Exception)
            { }

            if (Directory.Exists(path))
            {

                DirectorySecurity security = new DirectorySecurity(path, AccessControlSections.Access);
                AuthorizationRuleCollection acl = security.GetAccessRules(true, true, typeof(NTAccount));
                foreach (FileSystemAccessRule rule in acl)
                {
                    bool bDeniesCurrentUser = (rule.AccessControlType == AccessControlType.Deny)
                         && Validators.IsCurrentUserOrGroupConsiderable(rule);
                    if (bDeniesCurrentUser)
                    {
                        ErrorAndTraceHandler.LogTrace(rule.IdentityReference.Value + ": "
                             + rule.AccessControlType + " : " + rule.FileSystemRights
                             );
                        bHasPermission = false;
                        sErrorMessage = LocalResourceManager.Instance().GetString("IDS_65");
                        ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
                        Utility.LogFileAccessInformation(path);
                        // Stops at the first matching Deny rule, after logging its identity, type
                        // and rights.
                        break;
                    }
                }
            }
            return bHasPermission;


        }

        public static bool IsCurrentUserOrGroupConsiderable(FileSystemAccessRule accessRule)
        {
            bool bCurrentUserOrGroup = false;
            string sAccessRuleValue = accessRule.IdentityReference.Value;

            //get current user name
            string sCurrentUserName = System.Environment.UserDomainName + "\\" + System.Environment.UserName;

            //get everyone group localized name
            string sEveryoneGroupLocalized = Users.GetEveryoneUserLocalizedName();

            if (sCurrentUserName.Equals(sAccessRuleValue)
                || sAccessRuleValue.Equals(sEveryoneGroupLocalized, StringComparison.CurrentCultureIgnoreCase))
            {
                bCurrentUserOrGroup = true;
            }
            else
            {
                using (WindowsIdentity currentUser = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal currentPrincipal = new WindowsPrincipal(currentUser);
                    // The principal is built from the current token, and the identity is disposed
                    // when the using block ends.
                    bCurrentUserOrGroup = currentPrincipal.IsInRole(sAccessRuleValue);
                }
            }
            return bCurrentUserOrGroup;
        }

        /// <summary>
        /// Walks from the path itself up to its drive root and fails if any folder on the way is a
        /// reparse point. Because of the appended backslash, the first folder tested is the path
        /// itself. Example: C:\A\B tests C:\A\B, C:\A and C:\, then stops when GetDirectoryName
        /// returns null for the root.
        /// </summary>
        private static bool IsParentNotJunctioned(string path, out string sErrorMessage)
        {
            bool bParentIsJunctioned = false;
            sErrorMessage = "";
            string parentFolder = "";
            string sourceFolderFullPath = path;
            if (!sourceFolderFullPath.EndsWith(@"\"))
            {
                sourceFolderFullPath += @"\";
            }
            parentFolder = Path.GetDirectoryName(sourceFolderFullPath);

            // Ends when GetDirectoryName returns null above the root, or at the first reparse
            // point found.
            while (parentFolder != null)
            {
                if (ReparsePoint.Exists(parentFolder))
                {
                    sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_45"), path, Environment.NewLine);
                    bParentIsJunctioned = true;
                    break;
                }
                sourceFolderFullPath = parentFolder;
                parentFolder = Path.GetDirectoryName(sourceFolderFullPath);
            }
            if (bParentIsJunctioned)
            {
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return !bParentIsJunctioned;

        }

        /// <summary>
        /// Public equality check, ignoring case under the invariant culture. The out message is the
        /// short IDS_22 text, while the log gets the IDS_195 format with source, target and that
        /// text.
        /// </summary>
        public static bool IsSourceNotEqualToTarget(string source, string target, out string sErrorMessage)
        {
            bool isValid = true;
            sErrorMessage = "";

            if (source.Equals(target, StringComparison.InvariantCultureIgnoreCase))
            {
                sErrorMessage = LocalResourceManager.Instance().GetString("IDS_22");
                isValid = false;
            }

            if (!isValid)
            {
                String sErrorMessages = String.Format(LocalResourceManager.Instance().GetString("IDS_195"), Environment.NewLine, source, target, sErrorMessage);
                ErrorAndTraceHandler.LogError(sErrorMessages);
            }

            return isValid;
        }



        /// <summary>
        /// Fails when the source equals the target or any of its ancestors, compared ignoring case.
        /// Example: target D:\X\Y becomes D:\X\Y\ and yields D:\X\Y, D:\X and D:\ in turn. A source
        /// of D:\X therefore fails with IDS_21.
        /// </summary>
        private static bool IsSourceNotIncludedInTarget(string source, string target, out string sErrorMessage)
        {
            bool isError = false;
            sErrorMessage = "";
            string parentFolder = "";
            string targetFolderFullPath = target + @"\";
            parentFolder = Path.GetDirectoryName(targetFolderFullPath);

            while (parentFolder != null)
            {
                if (source.Equals(parentFolder, StringComparison.CurrentCultureIgnoreCase))
                {
                    sErrorMessage = LocalResourceManager.Instance().GetString("IDS_21");
                    isError = true;
                    break;
                }
                targetFolderFullPath = parentFolder;
                parentFolder = Path.GetDirectoryName(targetFolderFullPath);
            }

            if (isError)
            {
                String sErrorMessages = String.Format(LocalResourceManager.Instance().GetString("IDS_196"), Environment.NewLine, source, target, sErrorMessage);
                ErrorAndTraceHandler.LogError(sErrorMessages);
            }
            return !isError;
        }

        private static bool IsTargetLargeEnough(string source, string target, out string sErrorMessage)
        {
            bool isValid = true;
            sErrorMessage = "";

            // GetFolderSize returns bytes; dividing by 1024 gives whole kilobytes, truncated.
            ulong ulSourceSize = GetFolderSize(source) / 1024;
            ErrorAndTraceHandler.LogTrace("Source Size = " + ulSourceSize.ToString() + " KB");

            // Adds a 5% margin in integer arithmetic. Example: 10,000 KB becomes 10,500 KB, while
            // 19 KB gets 19*5/100 = 0 extra.
            ulSourceSize += ulSourceSize * 5 / 100;
            ErrorAndTraceHandler.LogTrace("Adjusted Source Size = " + ulSourceSize.ToString() + " KB");


            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(target));

            // Free space on the target's drive root, also in whole kilobytes; the target folder
            // itself need not exist.
            ulong ulTargetAvailableSpace = (ulong)driveInfo.AvailableFreeSpace / 1024;


            ErrorAndTraceHandler.LogTrace("Target Size = " + ulTargetAvailableSpace.ToString() + " KB");

            // Equal amounts also fail. Example: an adjusted size of 2,100 KB with 2,100 KB free is
            // rejected.
            if (ulTargetAvailableSpace <= ulSourceSize)
            {
                sErrorMessage = LocalResourceManager.Instance().GetString("IDS_23");
                isValid = false;
            }

            if (!isValid)
            {
                String sErrorMessages = String.Format(LocalResourceManager.Instance().GetString("IDS_197"), Environment.NewLine, source, target, sErrorMessage);
                ErrorAndTraceHandler.LogError(sErrorMessages);
            }

            return isValid;
        }



        /// <summary>
        /// Inverted result: true means the path failed. It applies the same 247-character rule as
        /// IsPathLengthValid, so a drive root, whose GetDirectoryName result is null, is fine. Any
        /// exception, such as from invalid path characters, is reported with the same length
        /// message, and failures are logged as trace only.
        /// </summary>
        private static bool IsNotValidPath_RootDirIsOK(string path, out string sErrorMessage)
        {
            ErrorAndTraceHandler.LogTrace("IsValidPath() - Path = " + path);
            bool isError = false;
            sErrorMessage = "";
            string parentFolder = "";
            if (!isError)
            {
                try
                {
                    if (!isError)
                    {
                        string sourceFolderFullPath = path + @"\";
                        parentFolder = Path.GetDirectoryName(sourceFolderFullPath);
                        if (parentFolder != null && parentFolder.Length >= 247)
                        {
                            sErrorMessage = LocalResourceManager.Instance().GetString("IDS_41");
                            isError = true;
                        }
                    }
                }
                catch
                {
                    sErrorMessage = LocalResourceManager.Instance().GetString("IDS_41");
                    isError = true;
                }
            }
            if (isError)
            {
                ErrorAndTraceHandler.LogTrace(path + " - " + sErrorMessage);
            }
            return isError;
        }

        /// <summary>
        /// Sums file lengths in bytes recursively, skipping subfolders that are reparse points so
        /// junction targets are neither counted nor followed. Example: a folder with files of 100
        /// and 200 bytes and one ordinary subfolder holding 50 bytes returns 350.
        /// </summary>
        public static UInt64 GetFolderSize(string source)
        {
            UInt64 folderSize = 0;
            DirectoryInfo dirInfo = new DirectoryInfo(source);
            FileInfo[] files = null;
            try
            {
                files = dirInfo.GetFiles();
            }
            catch
            {
                // A folder whose file list cannot be read counts as 0, and so does its whole
                // subtree.
                return 0;
            }

            foreach (FileInfo file in files)
            {
                try
                {
                    // A file whose length cannot be read is skipped and the rest are still summed.
                    folderSize += (UInt64)file.Length;
                }
                catch
                {
                    ErrorAndTraceHandler.LogTrace("Exception in GetFiles()");
                }
            }

            DirectoryInfo[] dirs = null;
            try
            {
                dirs = dirInfo.GetDirectories();
            }
            catch
            {
                ErrorAndTraceHandler.LogTrace("Caught Exception in GetDirectories()");
                // Failing to list subfolders returns 0 for this folder, so the file sizes summed
                // above are not included either.
                return 0;
            }

            foreach (DirectoryInfo dir in dirs)
            {

                try
                {
                    // An error while testing a subfolder or summing its contents is logged, and
                    // that subfolder adds nothing.
                    if (!ReparsePoint.IsReparsePoint(dir.FullName))
                    {
                        folderSize += GetFolderSize(dir.FullName);
                    }
                }
                catch
                {
                    ErrorAndTraceHandler.LogTrace("Exception if JunctionPoint exists for = " + dir.FullName);
                }
            }
            return folderSize;
        }

        /// <summary>
        /// Inverted result: true means invalid. Runs the root-drive, length, network, NTFS,
        /// readiness and drive-type checks in that order and stops at the first failure. It does
        /// not require the folder to exist or to be an absolute path. Each failing check logs on
        /// its own, and the final message is logged once more here.
        /// </summary>
        public static bool ValidateRegDataBasePath(String path, out String sErrorMessage)
        {

            bool isInValid = false;
            sErrorMessage = "";
            try
            {
                if (isInValid = !IsPathNotRootDrive(path, out sErrorMessage)) { return isInValid; }
                if (isInValid = !IsPathLengthValid(path, out sErrorMessage)) { return isInValid; }
                if (isInValid = !IsNotUNCPath(path, out sErrorMessage)) { return isInValid; }
                // Also rejects paths of 247 characters or more; a drive that is not ready passes
                // here and fails at the next check.
                if (isInValid = !IsDriveFormatNTFS(path, out sErrorMessage)) { return isInValid; }
                if (isInValid = !IsDriveReady(path, out sErrorMessage)) { return isInValid; }
                if (isInValid = !IsDriveTypeFixedOrRemovable(path, out sErrorMessage)) { return isInValid; }
            }

            catch (Exception e)
            {
                isInValid = true;
                // An exception from any check becomes a failure whose message wraps the exception
                // text.
                sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_42"), e.Message);

            }
            if (isInValid)
            {
                ErrorAndTraceHandler.LogError(path + " - " + sErrorMessage);
            }
            return isInValid;

        }
    }
}
