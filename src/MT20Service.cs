#region Usings
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;
#endregion

namespace DIHelper
{

	/// <summary>
	/// This class is responsible for Start-Service, Stop-Service and Set-Service 
	/// </summary>
	public class MT20Service 
	{
		/// <summary>
		/// These values match the Win32 service start types for automatic and manual start.
		/// </summary>
		public static uint m_uAutoStart = 2;
		public static uint m_uManualStart = 3;
		
		/// <summary>
		/// This function checks if the MT20 Service is running. Returns TRUE if the service is in running state.
		/// Return FALSE if the service is NOT running
		/// </summary>
		/// <returns></returns>
		static public bool IsServiceStarted()
		{
			bool bRes = false;
			ErrorAndTraceHandler.LogTrace("Inside IsServiceStarted()");
			try
			{
				using (ServiceController serviceController = new ServiceController("DataIglooService"))
				{
					if (serviceController.Status == ServiceControllerStatus.Running)
					{
						bRes = true;
					}
				}
			}
			catch (Exception e)
			{
				// This text reports a start failure although the method only queries status; it
				// also runs when the service does not exist.
				ErrorAndTraceHandler.LogError("Failed to start DataIgloo Service.");
				ErrorAndTraceHandler.LogTrace("Failed to start DataIgloo Service. Details: " + e.Message);
			}

			return bRes;
		}
		
		/// <summary>
		/// This function helps start the MT20 Service. Displays a message after starting
		/// the service. bSupressMessageBox suppresses the success message.
		/// </summary>
		/// <param name="bSupressMessageBox"></param>
		/// <returns></returns>
		static public bool StartService(bool bSupressMessageBox)
		{		
			bool bRes = false;
			ErrorAndTraceHandler.LogTrace("Inside StartService()");
			string strMessage = string.Empty;
			try
			{
				using (ServiceController serviceController = new ServiceController("DataIglooService"))
				{
					// Start throws for a service that already runs, so it is asked only of one
					// that does not.
					if (serviceController.Status != ServiceControllerStatus.Running)
					{
						serviceController.Start();
					}
					double timeoutMilliseconds = 30000;
					TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
					// Throws System.ServiceProcess.TimeoutException after 30 seconds, which lands in
					// the catch and shows the failure box.
					serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
				}
				// Rechecks through a new controller, since the status of serviceController is read only at
				// WaitForStatus.
				if (IsServiceStarted() == true)
				{
					if(!bSupressMessageBox)
					{
						strMessage = string.Format(
							LocalResourceManager.Instance().GetString("IDS_83"));
						MessageBox.Show(strMessage,"Obvilix Data Igloo Standard",
							MessageBoxButtons.OK,
							MessageBoxIcon.Information);
					}
					bRes = true;
				}
			}
			catch (Exception e)
			{
				ErrorAndTraceHandler.LogError("Failed to start DataIgloo Service.");
				ErrorAndTraceHandler.LogTrace("Failed to start DataIgloo Service. Details: " + e.Message);
			}			
			if (bRes == false)
			{
				strMessage = string.Format(
					LocalResourceManager.Instance().GetString("IDS_82"), 
					"StartService()", Marshal.GetLastWin32Error());
				ErrorAndTraceHandler.LogError(strMessage);
				
				strMessage = string.Format(
					LocalResourceManager.Instance().GetString("IDS_84"));
				
				MessageBox.Show(strMessage,"Obvilix Data Igloo Standard",
					MessageBoxButtons.OK,
					MessageBoxIcon.Stop);
			}
			return bRes;		
		}
		
		/// <summary>
		/// This function helps to stop the MT20 Service.
		/// </summary>
		/// <returns></returns>
		static public bool StopService()
		{
			bool bRes=false;
			ErrorAndTraceHandler.LogTrace("Inside StopService()");
            try
            {
                using (ServiceController serviceController = new ServiceController("DataIglooService"))
                {
                    // Stop throws when the service is already stopped, so this returns false in
                    // that case.
                    serviceController.Stop();
                    double timeoutMilliseconds = 30000;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                bRes= true;
            }
            catch (Exception e)
            {
                ErrorAndTraceHandler.LogError("Failed to stop DataIgloo Service.");
                ErrorAndTraceHandler.LogTrace("Failed to stop DataIgloo Service. Details: " + e.Message);
            }

            return bRes;
		}

		/// <summary>
		/// This function helps to set the service startup type to manual or automatic.
		/// </summary>
		/// <param name="uStartUpType">m_uAutoStart sets the startup type to automatic;
		/// any other value sets it to manual</param>
		/// <returns></returns>
		static public bool SetServiceStartUpType (uint uStartUpType)
		{
			bool bRes = false;
			ErrorAndTraceHandler.LogTrace("Inside SetServiceStartUpType()");
			try
			{					
				ManagementPath objManagementPath = new ManagementPath();
				objManagementPath.Server = Environment.MachineName;
				objManagementPath.NamespacePath = "root\\CIMV2";
                // WMI path for the service by name on the local machine.
                objManagementPath.RelativePath = "Win32_service.Name='DataIglooService'";
				
				ManagementObject managementObject = new ManagementObject (objManagementPath);
				
				// Any value other than m_uAutoStart, including unknown ones, selects manual start.
				object[] param = {"Manual"};
				if(uStartUpType == m_uAutoStart)
				{
					param = new object[] {"Automatic"};
				}
				
				// ChangeStartMode returns a uint status code where 0 means success; other codes
				// are logged with the start-failure text.
				UInt32 result = (UInt32)(managementObject.InvokeMethod("ChangeStartMode", param));
				bRes = (result == 0); //Success
				
				if (bRes == false)
				{
					ErrorAndTraceHandler.LogTrace("Failed to start DataIgloo Service. Result code : " + result.ToString());
				}
				
			}
			catch (Exception e)
			{
				ErrorAndTraceHandler.LogError("Failed to start DataIgloo Service.");
				ErrorAndTraceHandler.LogTrace("Failed to start DataIgloo Service. Details: " + e.Message);
			}
			return bRes;
		}
	}
}
