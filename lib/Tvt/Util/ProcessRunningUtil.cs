using System;
using System.Diagnostics;
using System.IO;

namespace Tvt.Util
{
    /// <summary>
    /// Process queries.
    /// </summary>
    public static class ProcessRunningUtil
    {
        /// <summary>
        /// True when a process of that name (with or without ".exe") is running.
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return false;
            }
            string name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(processName) : processName;
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process p in processes)
            {
                p.Dispose();
            }
            return processes.Length > 0;
        }
    }
}
