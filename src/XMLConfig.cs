using System;
using System.IO;
using System.Xml;

namespace DIHelper
{
    /// <summary>
    /// Reads the settings file DIHelperConfig.xml that ships beside the DLL.
    /// </summary>
    public class XMLConfig
    {
        /// <summary>
        /// Returns the folder that holds the users' default profiles, e.g. "C:\Users".
        /// </summary>
        public static string GetDefaultUserPath()
        {
            string sFolder = Path.GetDirectoryName(new Uri(typeof(XMLConfig).Assembly.CodeBase).LocalPath);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(sFolder, "DIHelperConfig.xml"));
            string sDefaultUserPath = doc.SelectSingleNode("/DIHelperConfig/DefaultUserPath").InnerText;
            ErrorAndTraceHandler.LogTrace("Default user path = " + sDefaultUserPath);
            return sDefaultUserPath;
        }
    }
}
