using Obvilix.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace DIHelper
{
	public class Utility
	{
		public const int FO_DELETE = 3;
		public const int FOF_ALLOWUNDO = 0x40;
		public const int FOF_NOCONFIRMATION = 0x10;
		public const int FOF_SILENT = 0x04;

		/// <summary>
		/// Composite rights such as Modify, ReadAndExecute and FullControl are listed alongside
		/// their single bits, so one deny rule can be logged as several lines, one per key in this
		/// order.
		/// </summary>
		public static readonly Dictionary<FileSystemRights, string> AccessRightsAndMessageMap = new Dictionary<FileSystemRights, string>() {
			{ FileSystemRights.Modify, "Modify - " },
			{ FileSystemRights.ReadAndExecute, "ReadAndExecute - " },
			{ FileSystemRights.Read, "Read - " },
			{ FileSystemRights.Write, "Write - " },
			{ FileSystemRights.FullControl, "FullControl - " },
			{ FileSystemRights.ExecuteFile, "Traverse Folder/Execute File - " },
			{ FileSystemRights.ReadData, "List Folder/Read Data - " },
			{ FileSystemRights.ReadAttributes, "ReadAttributes - " },
			{ FileSystemRights.ReadExtendedAttributes, "Read Extended Attributes - " },
			{ FileSystemRights.WriteData, "Create Files/Write Data - " },
			{ FileSystemRights.AppendData, "Create Files/Append Data - " },
			{ FileSystemRights.WriteAttributes, "Write Attributes - " },
			{ FileSystemRights.WriteExtendedAttributes, "Write Extended Attributes - " },
			{ FileSystemRights.Delete, "Delete - " },
			{ FileSystemRights.ReadPermissions, "Read Permissions - " },
			{ FileSystemRights.ChangePermissions, "Change Permissions - " },
			{ FileSystemRights.TakeOwnership, "Take Ownership - " }
		};

		/// <summary>
		/// Check with shell32 whether current user has Admin rights or not
		/// </summary>
		/// <returns></returns>
		[System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "IsUserAnAdmin")]
		public static extern bool IsUserAnAdmin();

		public static bool SetFolderLocationInRegistry(string KeyName, string KeyValue)
		{
			bool bOutput = false;
			RegistryKey regProfileList = null;
			string sTrace = String.Format("Setting Key {0} with Key Value {1}", KeyName, KeyValue);
			ErrorAndTraceHandler.LogTrace(sTrace);
			try
			{
				// A null key means the ProfileList key is missing; the method then returns false
				// without writing.
				regProfileList = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList", true);
			}
			catch
			{
				return bOutput;
			}
			if (regProfileList != null)
			{
				try
				{
					// The value is always stored as REG_SZ, so environment variables in it are not
					// expanded by readers that do not expand them themselves.
					regProfileList.SetValue(KeyName, KeyValue, RegistryValueKind.String);
					bOutput = true;
				}
				catch
				{
					return bOutput;
				}
				finally
				{
					regProfileList.Close();
				}
			}
			return bOutput;
		}

		///<summary>
		///Check if Current OS is WinXp or Later.
		///</summary>
		public static bool IsWinXpLaterOS()
		{
			bool bOutput = false;
			OperatingSystem operatingSystem = Environment.OSVersion;
			switch (operatingSystem.Platform)
			{
				case PlatformID.Win32Windows:
					bOutput = false;
					break;
				case PlatformID.Win32NT:
					// Check if version is greater than or equal to 6.0. 
					// Obvilix Desktop and Enterprise Manager will only run on Vista and higher.
					if (operatingSystem.Version.Major >= 6)
					{
						// Major >= 6 also admits 10.x, so this is true for every NT release from
						// Vista on.
						bOutput = true;
					}
					break;
			} // End of switch.
			return bOutput;
		} // End of IsWinXpLaterOS.

		///<summary>
		///Check if Current OS is Windows 7.
		///</summary>
		public static bool IsWindows7()
		{
			bool bOutput = false;
			OperatingSystem operatingSystem = Environment.OSVersion;
			ErrorAndTraceHandler.LogTrace("GetOSType() =>> " + operatingSystem.Version.ToString());

			PlatformID platformID = operatingSystem.Platform;
			// Major >= 6 with Minor == 1 also matches a 10.1 version number, not only 6.1.
			if (platformID == PlatformID.Win32NT &&
				operatingSystem.Version.Major >= 6 &&
				operatingSystem.Version.Minor == 1)
			{
				bOutput = true;
			}
			return bOutput;
		}

		///<summary>
		///Check if Current OS is Windows 10.
		///</summary>
		public static bool IsWindows10Machine()
		{
			OperatingSystem operatingSystem = Environment.OSVersion;
			if (operatingSystem.Version.Major == 10 && operatingSystem.Version.Minor >= 0)
			{
				return true;
			}
			return false;
		}

		///<summary>
		///Checks if the machine uses version of Obvilix Drivers that are > 8.3.
		///</summary>
		public static bool DoesMachineHaveLatestDFDrivers()
		{
			string sysroot = System.Environment.SystemDirectory;
			string sPath = Path.Combine(sysroot, @"drivers\\FarSpace.sys");

			bool retVal = false;

			if (File.Exists(sPath))
			{
				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(sPath);

				// The minor part is compared to 33, so 8.33 and 9.0 pass, while 8.5 fails because
				// its minor part is 5.
				if (versionInfo.FileMajorPart > 8 || (versionInfo.FileMajorPart == 8 && versionInfo.FileMinorPart >= 33))
				{
					retVal = true;
				}

				string sTrace = "DoesMachineHaveLatestDFDrivers(). Version of FarSpace driver is: " + versionInfo.FileVersion;
				Trace.WriteLine(sTrace);
				ErrorAndTraceHandler.LogTrace(sTrace);
			}
			else
			{
				string sTrace = "DoesMachineHaveLatestDFDrivers(). Cannot find FarSpace driver at: " + sPath;
				Trace.WriteLine(sTrace);
				ErrorAndTraceHandler.LogTrace(sTrace);
			}

			return retVal;
		}


		private static bool m_bDetectedOsVer = false;
		private static bool bIsWindows8OnwardsMachine = false;

		///<summary>
		///Check if Current OS is Windows 8 Onwards.
		///</summary>
		public static bool IsWindows8OnwardsMachine()
		{
			// The result is cached for the life of the process, since the OS version cannot change
			// while it runs.
			if (m_bDetectedOsVer)
			{
				return bIsWindows8OnwardsMachine;
			}

			// Without a compatibility manifest, .NET Framework reports Windows 8.1 and 10 as 6.2,
			// so the 6.2+ branch still catches them when IsWindows10Machine returns false.
			OperatingSystem operatingSystem = Environment.OSVersion;
			ErrorAndTraceHandler.LogTrace("IsWindows8OnwardsMachine() OS Version =>> " + operatingSystem.Version.ToString());
			Trace.WriteLine("Detected OS Version is " + operatingSystem.Version.ToString());
			if (Utility.IsWindows10Machine())
			{
				bIsWindows8OnwardsMachine = true;
			}
			else if ((operatingSystem.Version.Major == 6) && (operatingSystem.Version.Minor >= 2))
			{
				bIsWindows8OnwardsMachine = true;
			}
			m_bDetectedOsVer = true;
			return bIsWindows8OnwardsMachine;
		}

		///<summary>
		///Check if Current OS is 64 bit OS.
		///</summary>
		public static bool Is64BitOS()
		{
			bool bOutput = false;
			// Only AMD64 and IA64 count as 64-bit; any other architecture returns false.
			if (NativeMethods.GetProcessorArchitecture() == ProcessorArchitecture.Amd64 || NativeMethods.GetProcessorArchitecture() == ProcessorArchitecture.IA64)
			{
				bOutput = true;
			}
			return bOutput;
		}

		///<summary>
		///Check if EM Console is 64 bit mode.
		///</summary>
		public static bool IsRunningIn64BitMode()
		{
			bool bOutput = false;
			// This reflects the process, not the OS. A 32-bit process on a 64-bit OS returns false
			// here and true from Is64BitOS.
			int nSize = IntPtr.Size;
			// 4 bytes for 32 bit, 8 bytes for 64 bit.
			if (8 == nSize)
			{
				bOutput = true;
			}
			return bOutput;
		}

		///<summary>
		///Get Install Path for Drive.
		///</summary>
		public static string GetFolderLocationFromRegistry(string KeyName)
		{
			Users userObj = new Users();
			string systemDrive = userObj.GetDefaultProfilesDirectory(); // HKLM location doesn't matter when all we need is the drive
			string sOutput = string.Empty;
			RegistryKey regProfileList = null;
			string sTrace = String.Format("Getting Key {0}", KeyName);
			ErrorAndTraceHandler.LogTrace(sTrace);
			try
			{
				// The key is opened writable, which needs admin rights. A SecurityException lands
				// in the catch and returns an empty string.
				regProfileList = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList", true);
			}
			catch
			{
				ErrorAndTraceHandler.LogTrace("GetFolderLocationFromRegistry(). Failed to open key " + KeyName);
				return sOutput;
			}
			if (regProfileList != null)
			{
				try
				{
					// A value that is not set throws here and lands in the catch, and a missing key
					// leaves the empty string.
					sOutput = regProfileList.GetValue(KeyName).ToString();
					if (!string.IsNullOrEmpty(sOutput))
					{
						// Check if it contains any environment variables
						sOutput = Environment.ExpandEnvironmentVariables(sOutput);
					}
				}
				catch
				{
					ErrorAndTraceHandler.LogTrace("GetFolderLocationFromRegistry(). Failed to get value for key " + KeyName);
					return sOutput;
				}
				finally
				{
					regProfileList.Close();
				}
			}
			// A value with no backslash is treated as relative and combined with the default
			// profiles directory, e.g. "Data" becomes that directory plus "\Data".
			if (!sOutput.Contains(@"\"))
			{
				// This will happen for Windows 7 and later systems where the path is something like "TestSerDataLoc" instead of "C:\TestSerDataLoc"
				// In this case, we combine them to create corresponding physical path or else we will produce garbage results for the service and output path
				ErrorAndTraceHandler.LogTrace("GetFolderLocationFromRegistry(). Creating combined path");
				sOutput = Path.Combine(systemDrive, sOutput);
			}
			return sOutput;
		}

		/// <summary>
		/// Stops Service.
		/// </summary>
		/// <returns></returns>
		public static bool StopService(string serviceName, ref bool bIsRunning)
		{
			bool bOutput = true;
			// Constructing the controller does not touch the service. An unknown name throws on
			// the Status read inside the try and gives false.
			ServiceController ServiceControllerObj = new ServiceController(serviceName);
			try
			{
				// A service that is StartPending is also stopped. bIsRunning is only ever set to
				// true, so the caller must pass it in as false.
				if (ServiceControllerObj.Status.Equals(ServiceControllerStatus.Running) || ServiceControllerObj.Status.Equals(ServiceControllerStatus.StartPending))
				{
					ServiceControllerObj.Stop();
					// WaitForStatus has no timeout here, so this blocks until the service reports
					// Stopped.
					ServiceControllerObj.WaitForStatus(ServiceControllerStatus.Stopped);
					bIsRunning = true;
				}
			}
			catch (Exception ex)
			{
				ErrorAndTraceHandler.LogTrace("An Exception occured while stopping Obvilix Core Service. Exception : " + ex.Message);
				bOutput = false;
			}
			finally
			{
				ServiceControllerObj.Dispose();
			}
			return bOutput;
		} // End of StopService.

		/// <summary>
		/// Starts Service.
		/// </summary>
		/// <returns></returns>
		public static bool StartService(string serviceName)
		{
			bool bOutput = true;
			ServiceController ServiceControllerObj = new ServiceController(serviceName);
			try
			{
				// Running or StartPending services are left alone and still count as success.
				if (ServiceControllerObj.Status.Equals(ServiceControllerStatus.Stopped) || ServiceControllerObj.Status.Equals(ServiceControllerStatus.StopPending))
				{
					ServiceControllerObj.Start();
					// This blocks with no timeout until the service reports Running.
					ServiceControllerObj.WaitForStatus(ServiceControllerStatus.Running);
				}
			}
			catch (Exception ex)
			{
				ErrorAndTraceHandler.LogTrace("An Exception occured while starting Obvilix Core Service. Exception : " + ex.Message);
				bOutput = false;
			}
			finally
			{
				ServiceControllerObj.Dispose();
			}
			return bOutput;
		} // End of StartService.

		///<summary>
		///Check if Path Provided is Removable Device.
		///</summary>
		public static bool IsRemovableDevice(string path, out string sErrorMessage)
		{
			bool bOutput = false;
			sErrorMessage = "";

			// Ex- c:\
			DriveInfo drive = new DriveInfo(System.IO.Path.GetPathRoot(path));
			// A drive that is not ready, such as an empty card reader, is rejected with its own
			// message.
			if (drive.IsReady)
			{
				DriveType driveType = drive.DriveType;
				if (driveType == DriveType.Removable)
				{
					bOutput = true;
				}
				else
				{
					bOutput = false;
					sErrorMessage = LocalResourceManager.Instance().GetString("IDS_26");
				}
			}
			else
			{
				sErrorMessage = LocalResourceManager.Instance().GetString("IDS_24");
				bOutput = false;
			}

			if (!bOutput)
			{
				ErrorAndTraceHandler.LogTrace(path + " - " + sErrorMessage);
			}
			return bOutput;
		} // End of IsRemovableDevice.

		/// <summary>
		// Checks if Disk is Full for the Specified Drive
		/// </summary>
		public static bool IsOutOfDiskSpaceFilePresent(string path)
		{
			// The marker file sits at <path>\DataIgloo\RegistryData\OutofDiskSpace.txt; only its
			// presence matters.
			string sPath = Path.Combine(path, @"DataIgloo\RegistryData");
			sPath = Path.Combine(sPath, "OutofDiskSpace.txt");
			bool bRet = File.Exists(sPath);
			return bRet;
		} // End of IsOutOfDiskSpaceFilePresent.

		public static void LogFileAccessInformation(string path)
		{
			string notApplicableAccessControlString = "n/a";
			StringBuilder accessRulesLogger = new StringBuilder();
			try
			{
				FileSecurity fileSecurity = new FileSecurity(path, AccessControlSections.Access);
				// Both explicit and inherited rules are read, with identities resolved to
				// NTAccount names.
				AuthorizationRuleCollection accessRulesCollection = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));

				foreach (FileSystemAccessRule accessRule in accessRulesCollection)
				{
					// Only the first deny rule that applies to the current user or a group is
					// logged; the break below stops at it.
					if (AccessControlType.Deny == accessRule.AccessControlType && Validators.IsCurrentUserOrGroupConsiderable(accessRule))
					{
						foreach (FileSystemRights currentRight in AccessRightsAndMessageMap.Keys)
						{
							// A right counts only when all its bits are in the rule. A deny of
							// Write alone marks Write as denied but leaves Modify and FullControl
							// as n/a.
							bool hasRight = (accessRule.FileSystemRights & currentRight) == currentRight;
							string accessRight = String.Format("{0}{1}",
								AccessRightsAndMessageMap[currentRight],
								hasRight
									? accessRule.AccessControlType.ToString()
									: notApplicableAccessControlString);

							accessRulesLogger.Append(accessRight);
							accessRulesLogger.Append(Environment.NewLine);
						}
						break;
					}
				}
			}
			catch (Exception ex)
			{
				ErrorAndTraceHandler.LogError(String.Format("{0} - {1}", path, LocalResourceManager.Instance().GetString("IDS_176")));
				string sTrace = String.Format(
					"Exception in LogFileAccessInformation().{0}Type: {1}{0}Details: {2}",
					Environment.NewLine,
					ex.GetType().Name,
					ex.Message);
				ErrorAndTraceHandler.LogTrace(sTrace);
			}

			// Nothing is written to the error log when no applicable deny rule was found,
			// including after an exception.
			if (accessRulesLogger.Length > 0)
			{
				ErrorAndTraceHandler.LogError(
					String.Format(
						LocalResourceManager.Instance().GetString("IDS_194"),
						path,
						Environment.NewLine,
						accessRulesLogger.ToString()));
			}
		}

		///<summary>
		///Check if Specified Path Exists.
		///</summary>
		public static bool DirectoryExists(string path, out string sErrorMessage)
		{
			// Check if directory exists or not
			sErrorMessage = "";
			// False also covers a path the caller cannot access or one that is malformed, not only
			// a missing one.
			bool bOutput = Directory.Exists(path);
			if (!bOutput)
			{
				sErrorMessage = String.Format(LocalResourceManager.Instance().GetString("IDS_27"), path, Environment.NewLine);
				ErrorAndTraceHandler.LogTrace(path + " - " + sErrorMessage);
			}
			return bOutput;
		} // End of DirectoryExists.

		///<summary>
		///Check if Current User Is Administrator or Not.
		///</summary>
		public static bool IsAdministratorGroup()
		{
			bool bOutput = false;
			try
			{
				// The policy must be set before reading Thread.CurrentPrincipal. Without it the
				// principal is not a WindowsPrincipal and the cast fails, which ends in false. The
				// policy applies to the whole AppDomain.
				System.AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
				WindowsPrincipal currentPrincipal = (WindowsPrincipal)System.Threading.Thread.CurrentPrincipal;
				bOutput = currentPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch
			{
				bOutput = false;
			}
			return bOutput;
		} // End of IsAdministratorGroup.

		///<summary>
		///Check if Current OS is Supported Version.
		///</summary>
		public static bool IsOperatingSystemSupported()
		{
			bool bOutput = false;
			int iMajor = Environment.OSVersion.Version.Major;
			int iMinor = Environment.OSVersion.Version.Minor;
			ErrorAndTraceHandler.LogTrace("OS Version : " + Environment.OSVersion.VersionString);
			ErrorAndTraceHandler.LogTrace("OS Service Pack : " + Environment.OSVersion.ServicePack);
			// Accepted versions are 5.1 and above within 5.x, 6.0 to 6.3, and any 10.x. 5.0,
			// anything below 5, 6.4 and up, and 11 are rejected.
			if (iMajor < 5)
			{
				bOutput = false;
			}
			else if (iMajor == 5 && iMinor == 0)
			{
				bOutput = false;
			}
			else if (iMajor == 5 && iMinor >= 1)
			{
				bOutput = true;
			}
			else if (iMajor == 6 && iMinor == 0)
			{
				bOutput = true;
			}
			else if (iMajor == 6 && iMinor == 1)
			{
				bOutput = true;
			}
			else if (iMajor == 6 && iMinor == 2)
			{
				bOutput = true;
			}
			else if (iMajor == 6 && iMinor == 3)
			{
				bOutput = true;
			}
			else if (iMajor == 10 && iMinor >= 0) // Check for Windows 10
			{
				bOutput = true;
			}
			else
			{
				bOutput = false;
			}
			ErrorAndTraceHandler.LogTrace("OS supported : " + bOutput.ToString());
			return bOutput;
		} // End of IsOperatingSystemSupported.

		/// <summary>
		// Check if Enterprise Manager Evaluation Version Expired or Not.
		/// </summary>
		public static bool IsEvaluationLicenseExpired()
		{
			bool bOutput = false;
			DateTime ExpiryDate = new DateTime(2010, 03, 31, 23, 59, 59);
			DateTime currDate = DateTime.Now;
			_ = currDate.CompareTo(ExpiryDate);
			return bOutput;
		} // End of IsEvaluationLicenseExpired.

		/// <summary>
		/// Check if Specified Path Is Valid Path or Not.
		/// </summary>
		public static bool IsValidPath(string path, out string sErrorMessage)
		{
			// true means the path was rejected; sErrorMessage then says why.
			bool bOutput = false;
			sErrorMessage = "";
			string sDirectoryName = "";
			if (!bOutput)
			{
				try
				{
					System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
					foreach (DriveInfo drive in drives)
					{
						//Check for ZipDrive/Custom drive/Read-only drive etc. Ex-U:\/E:\/P:\
						if (drive.Name == path)
						{
							sErrorMessage = LocalResourceManager.Instance().GetString("IDS_30");
							bOutput = true;
							break;
						}
					}

					if (!bOutput)
					{
						//Check for \ \\ \\Servername\Sharename
						string sInput = path + "\\";
						sDirectoryName = System.IO.Path.GetDirectoryName(sInput);
						// 247 keeps the directory below the 248-character directory limit of .NET
						// Framework.
						if (string.IsNullOrEmpty(sDirectoryName) || sDirectoryName.Length >= 247)
						{
							sErrorMessage = LocalResourceManager.Instance().GetString("IDS_41");
							bOutput = true;
						}
					}
				}
				catch
				{
					// Invalid path
					sErrorMessage = LocalResourceManager.Instance().GetString("IDS_41");
					bOutput = true;
				}
			}

			if (bOutput)
			{
				ErrorAndTraceHandler.LogTrace(path + " - " + sErrorMessage);
			}
			return bOutput;
		} // End of IsValidPath.
	}
}
