/*
 * Holds a public error message for a scan result.
 */
using System.Drawing.Printing;
using System.Management;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace DIHelper
{
    public class ScanResultInfo
    {
        #region Public Fields
        public string ErrorMsg;
        #endregion Public Fields

        #region Constructor
        public ScanResultInfo()
        {
            // The message starts empty, not null.
            this.ErrorMsg = string.Empty;
        }

        #endregion
    }
}
