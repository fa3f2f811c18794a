using System;
using System.Diagnostics;
using System.IO;

namespace ObbeZa
{
    /// <summary>
    /// The file-transfer log: one file a run under App.dataPath, named
    /// RPCFTlogfile_{process}_{ddMMyyyyHHmmss}.txt (RPCFTPrinterlogfile_ for remote printing),
    /// the form that ClearOlderFTLogs reads to delete logs older than a week.
    /// </summary>
    public static class RPCFTLog
    {
        private static readonly object _lock = new object();
        private static readonly string startStamp = DateTime.Now.ToString("ddMMyyyyHHmmss");

        private static string LogFilePath()
        {
            string prefix = App.ViewerModule == ModuleType.Printer ? "RPCFTPrinterlogfile_" : "RPCFTlogfile_";
            return App.dataPath + prefix + Process.GetCurrentProcess().Id + "_" + startStamp + ".txt";
        }

        public static void WriteLogFile(string message)
        {
            try
            {
                lock (_lock)
                {
                    string path = LogFilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff") + " [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Web-socket text as it came from the broker or the host.</summary>
        public static void WriteLogFileWSstring(string message)
        {
            WriteLogFile("WS : " + message);
        }
    }
}
