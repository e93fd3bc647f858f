/*
 * Keeps an in-memory list of Junction entries in step with the registry. Each entry is stored
 * under HKLM as a subkey named by its integer key, holding Source and Target values; the base path
 * depends on Utility.IsRunningIn64BitMode. maxCount tracks the highest key seen, so the
 * two-argument AddJunction can hand out the next free number. Calling LoadJunctionsFromRegistry
 * before adding automatic keys lets maxCount reflect stored keys. For example, stored keys 3 and 7
 * make the next automatic key 8.
 */
#region Usings
using System;
using Microsoft.Win32;
using System.Collections;
#endregion

namespace DIHelper
{
	public class Junctions
	{
		/// <summary>
		/// Holds Junction objects, loaded from the registry or added through AddJunction.
		/// </summary>
		ArrayList junctions;
		/// <summary>
		/// Highest key seen so far; it is 0 until keys are loaded or added.
		/// </summary>
		int maxCount;

		public Junctions()
		{
			maxCount = 0;
			junctions = new ArrayList();
		}

		/// <summary>
		/// Returns the list field itself, so changes the caller makes show up here but are not
		/// written to the registry.
		/// </summary>
		public ArrayList GetJunctions()
		{
			return junctions;
		}

		/// <summary>
		/// The caller supplies the key; maxCount is raised to it, so a later automatic key does not
		/// land on this one.
		/// </summary>
		public bool AddJunction(int k, string s, string t)
		{
			if (k > maxCount)
			{
				maxCount = k;
			}
			Junction newJunction = new Junction(k,s,t);	
			junctions.Add(newJunction);
			AddJunctionToRegistry(newJunction);
			ErrorAndTraceHandler.LogTrace("Create Junction key  = " + newJunction.Key);
			ErrorAndTraceHandler.LogTrace("Create Junction source = " + newJunction.Source);
			ErrorAndTraceHandler.LogTrace("Create Junction target = " + newJunction.Target);
			// Returns true whatever AddJunctionToRegistry reports.
			return true;
		}

		public bool AddJunction(string s, string t)
		{
            // Pre-increment gives the new entry a key one above the highest seen, e.g. 7 becomes
            // 8.
            maxCount++;
            Junction newJunction = new Junction(maxCount, s, t);
            junctions.Add(newJunction);
            AddJunctionToRegistry(newJunction);
			ErrorAndTraceHandler.LogTrace("Create Junction key  = " + newJunction.Key);
			ErrorAndTraceHandler.LogTrace("Create Junction source = " + newJunction.Source);
			ErrorAndTraceHandler.LogTrace("Create Junction target = " + newJunction.Target);
			return true;
		}

		public bool RemoveJunction(Junction j)
		{
			bool ret = false;
			if(j!=null)
			{
			
				// An entry matches only when key, source and target are all equal; only the first
				// match is removed.
				for(int i=0;i<junctions.Count;i++)
				{
					Junction c = (Junction)junctions[i];
				
					if(c.Key==j.Key && c.Source==j.Source && c.Target==j.Target)
					{
						junctions.RemoveAt(i);
						ret = true;
						break;
				
					}

				
				}
				// The registry is touched only when the list held a match. Once it is, the result
				// comes from the registry step, even though the list entry is already gone.
				if(ret ==true)
				{
					ret = RemoveJunctionFromRegistry(j);
				}
			}
			
		return ret;
		}

		public bool RemoveJunctionFromRegistry(Junction j)
		{
			bool ret = false;
			string strSubKey = string.Empty;
			
			if (Utility.IsRunningIn64BitMode())
			{
				strSubKey = "Software\\Wow6432Node\\Obvilix\\Data Igloo\\Junctions";
			}
			else
			{
				strSubKey = "Software\\Obvilix\\Data Igloo\\Junctions";
			}
			
			// OpenSubKey returns null when the subkey is absent; there is then nothing to delete and
			// false is returned.
			using(RegistryKey key = Registry.LocalMachine.OpenSubKey(strSubKey+"\\"+j.Key))
			{
				string sSource =null;
				string sTarget = null;
				if(key == null)
				{
					return ret;
				}
				foreach(string sValue in key.GetValueNames())
				{
					if(sValue == "Source")
					{
						sSource = key.GetValue(sValue).ToString();
					}
					if(sValue == "Target")
					{
						sTarget = key.GetValue(sValue).ToString();
					}
				}
				// A value missing from the subkey stays null, so it matches only if the junction's
				// own field is null.
				if(sSource == j.Source && sTarget == j.Target)
				{
					ErrorAndTraceHandler.LogTrace("Removing Junction with Key = " + j.Key);	
					Registry.LocalMachine.DeleteSubKey(strSubKey+ "\\" + j.Key);
					ret = true;
				}
			}
		
			return ret;

		}
		public bool AddJunctionToRegistry(Junction j)
		{
			bool ret = false;
			
			string strSubKey = string.Empty;
			
			if (Utility.IsRunningIn64BitMode())
			{
				strSubKey = "Software\\Wow6432Node\\Obvilix\\Data Igloo\\Junctions";
			}
			else
			{
				strSubKey = "Software\\Obvilix\\Data Igloo\\Junctions";
			}
			
			// CreateSubKey also opens an existing subkey, so re-adding a key overwrites its Source
			// and Target.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(strSubKey+"\\"+j.Key);
			if(key != null)
			{
				key.SetValue("Source",j.Source);
				key.SetValue("Target",j.Target);
				key.Close();
				ret = true;
			}
			else
			{
				ret = false;
			}
			
		return ret;
		}

		public bool LoadJunctionsFromRegistry()
		{
			bool ret = false;
			string strSubKey = string.Empty;

            if (Utility.IsRunningIn64BitMode())
            {
                strSubKey = "Software\\Wow6432Node\\Obvilix\\Data Igloo\\Junctions";
            }
            else
            {
                strSubKey = "Software\\Obvilix\\Data Igloo\\Junctions";
            }

			RegistryKey key = Registry.LocalMachine.OpenSubKey(strSubKey);
			if(key != null)
			{
				ret = true;
                foreach (string keyInKey in key.GetSubKeyNames())
                {
                    // A subkey name that is not a number leaves k at 0 after logging. The entry is
                    // still added with key 0 if both values are present.
                    int k = 0;
                    try
                    {
                        k = Convert.ToInt32(keyInKey);
                        if (k > maxCount)
                        {
                            maxCount = k;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorAndTraceHandler.LogTrace("Exception during conversion of Junction Key: " + ex.Message);
                    }
					RegistryKey regkey = key.OpenSubKey(keyInKey);
					try
					{
						string sSource =null;
						string sTarget = null;
						foreach(string sValue in regkey.GetValueNames())
						{
							if(sValue == "Source")
							{
								sSource = regkey.GetValue(sValue).ToString();
							}
							if(sValue == "Target")
							{
								sTarget = regkey.GetValue(sValue).ToString();
							}
						}
						// Subkeys lacking either value are skipped. Entries are appended to the
						// existing list, which is not cleared first.
						if(sSource != null && sTarget != null)
						{
							ErrorAndTraceHandler.LogTrace("Adding Junction with Key = " + k);
							Junction j = new Junction(k,sSource,sTarget);			
							junctions.Add(j);
						}
					}
					finally
					{
						if(regkey != null)
							regkey.Dispose();
					}
                }
				key.Close();
			}
			
			else
			{
				ret = false;
			}
			// True when the Junctions key was read, even if it held no junctions.
			return ret;

		}
		
	}
}
