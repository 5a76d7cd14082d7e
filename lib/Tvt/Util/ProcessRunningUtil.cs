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
            Process[] processes = GetProcesses(processName);
            foreach (Process p in processes)
            {
                p.Dispose();
            }
            return processes.Length > 0;
        }

        /// <summary>
        /// The running processes of an image name (with or without ".exe").
        /// </summary>
        internal static Process[] GetProcesses(string imageName)
        {
            return Process.GetProcessesByName(imageName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(imageName) : imageName);
        }
    }
}
