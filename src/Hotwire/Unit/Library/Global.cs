using System;
using System.IO;

namespace Hotwire.Unit.Library
{
    public class Global
    {
        /// <summary>
        /// The log file, relative to the current folder. FormMain sets it at start.
        /// </summary>
        public static string LogFileName;
        private static object _LogLock = new object();

        /// <summary>
        /// The UI and the worker thread both log, so each line is written under a lock.
        /// </summary>
        public static void LogMessage(string message)
        {
            lock (_LogLock)
            {
                File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        public static void LogException(string where, Exception Ex)
        {
            LogMessage("EXCEPTION in " + where + ": " + Ex.ToString());
        }
    }
}
