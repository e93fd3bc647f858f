using System;
using System.IO;

namespace DIHelper
{
    /// <summary>
    /// Appends time-stamped lines to a trace log and an error log in the temp folder. Calls come
    /// from several threads, so the writes take turns.
    /// </summary>
    public class ErrorAndTraceHandler
    {
        private static readonly object m_oLock = new object();

        public static void LogTrace(string sTrace)
        {
            AppendLine("DIHelperTrace.log", sTrace);
        }

        public static void LogError(string sError)
        {
            AppendLine("DIHelperError.log", sError);
        }

        private static void AppendLine(string sFileName, string sText)
        {
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sText + Environment.NewLine;
            lock (m_oLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), sFileName), sLine);
            }
        }
    }
}
